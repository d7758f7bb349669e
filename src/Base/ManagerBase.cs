/*
 * Dispatches incoming DarkRift messages to handlers looked up by message tag. Each client that
 * connects gets its MessageReceived event hooked to a dispatcher. Subclasses fill the tag table
 * through RegisterReceiveEvent, and client-side or injected messages reach the same lookup through
 * the Consume methods. Unknown tags are ignored, and handler exceptions are logged rather than
 * propagated.
 */
using DarkRift;
using DarkRift.Server;
using OverShootGeneralPlugin.GameEvents.Objects;
using OverShootGeneralPlugin.Utils;
using System;
using System.Collections.Generic;

namespace OverShootGeneralPlugin.Base
{
    public abstract class ManagerBase : Plugin
    {
        /// <summary>
        /// Holds one handler per tag, because Dictionary.Add throws ArgumentException when the same
        /// tag is registered a second time.
        /// </summary>
        private Dictionary<ushort, Action<IClient, Message>> receiveEvents = new Dictionary<ushort, Action<IClient, Message>>();

        public ManagerBase(PluginLoadData pluginLoadData) : base(pluginLoadData)
        {
            ClientManager.ClientConnected += ClientConnected;
        }

        /// <summary>
        /// Adds the same per-client wiring to another client manager. Subscribing twice to one
        /// manager hooks MessageReceived twice for each client, so each handler would run twice.
        /// </summary>
        public void RegisterBaseClientConnected(IClientManager manager)
        {
            manager.ClientConnected += ClientConnected;
        }

        private void ClientConnected(object sender, ClientConnectedEventArgs e)
        {
            e.Client.MessageReceived += MessageReceiveEvent;
        }

        private void MessageReceiveEvent(object sender, MessageReceivedEventArgs e)
        {
            // The message is disposed once the handler returns, so handlers must read it
            // synchronously and must not keep it.
            using (Message message = e.GetMessage())
            {
                ExecuteReceiveEvent(message.Tag, e.Client, message);
            }
        }

        private void ExecuteReceiveEvent(UInt16 keyTag, IClient client, Message message)
        {
            try
            {
                // A tag with no registered handler falls through without any effect.
                if (receiveEvents.ContainsKey(keyTag))
                {
                    Action<IClient, Message> receiveAction = receiveEvents[keyTag];
                    receiveAction.Invoke(client, message);
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, not the stack trace.
                if(Logger!=null)
                {
                    Logger.Error("==============================================================");
                    Logger.Error("Error trying to execute a received event");
                    Logger.Error(ex.Message);
                    Logger.Error("==============================================================");
                }
            }
        }

        public void RegisterReceiveEvent(UInt16 eventTag, Action<IClient, Message> method)
        {
            receiveEvents.Add(eventTag, method);
        }

        public void UnRegisterReceiveEvent(UInt16 eventTag)
        {
            // Removing a tag that was never registered does nothing.
            receiveEvents.Remove(eventTag);
        }

        public void ConsumeReceiveMessage(object sender, DarkRift.Client.MessageReceivedEventArgs e)
        {
            try
            {

                using (Message message = e.GetMessage())
                {
                    // sender as IClient yields null when the sender is not an IClient, so handlers
                    // reached this way may receive a null client.
                    ExecuteReceiveEvent(message.Tag, sender as IClient, message);
                }
            }
            catch (Exception ex)
            {
                if (Logger != null)
                {
                    Logger.Error("==============================================================");
                    Logger.Error("Error trying to execute a received message");
                    Logger.Error(ex.Message);
                    Logger.Error("==============================================================");
                }
            }
        }

        /// <summary>
        /// Runs the handler for an already built message under an explicit tag, which need not
        /// match message.Tag. The message is not disposed here, so the caller keeps ownership.
        /// </summary>
        public void ConsumeInjectedMessage(UInt16 keyTag, IClient client, Message message)
        {
            try
            {
                if (receiveEvents.ContainsKey(keyTag))
                {
                    Action<IClient, Message> receiveAction = receiveEvents[keyTag];
                    receiveAction.Invoke(client, message);
                }
            }
            catch (Exception ex)
            {
                if (Logger != null)
                {
                    Logger.Error("==============================================================");
                    Logger.Error("Error trying to execute a received message");
                    Logger.Error(ex.Message);
                    Logger.Error("==============================================================");
                }
            }
        }
    }
}
