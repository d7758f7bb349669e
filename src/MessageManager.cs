/*
 * Sends callout messages to individual players over DarkRift. Constructing the manager stores it
 * as the shared instance that Instance() returns, so Instance() gives null before any
 * construction. Each send looks up the player's client through PlayerManager and, if one is found,
 * sends a single reliable MSG_CALLOUT message carrying a CalloutMessage.
 */
using System;
using DarkRift;
using DarkRift.Server;
using OverShootGeneralPlugin.Base;
using OverShootGeneralPlugin.GameEvents;
using static OverShootGeneralPlugin.GameEvents.GameTags;
using OverShootGeneralPlugin.GameObjects;
using OverShootGeneralPlugin.Notification;

namespace OverShootGeneralPlugin
{
    public class MessageManager : ManagerBase
    {
        /// <summary>
        /// Holds the most recently constructed manager; a later construction replaces it.
        /// </summary>
        private static MessageManager instance;
        public override Version Version => new Version(1, 0, 0);
        public override bool ThreadSafe => true;

        public MessageManager(PluginLoadData pluginLoadData) : base(pluginLoadData)
        {
            instance = this;
        }

        public static MessageManager Instance()
        {
            return instance;
        }

        public void SendCalloutMessage(RemoteNetworkPlayer player, string title, string message, ushort style = MessageStyles.Default)
        {
            IClient client = PlayerManager.Instance().LocatePlayer(player);
            // If the lookup finds no client, nothing is sent and no error is raised.
            if (client != null)
            {
                using (DarkRiftWriter writer = DarkRiftWriter.Create())
                {
                    // The player's own ID goes into the callout; this overload always sends
                    // useCode false and empty parameters.
                    using (Message msg = Message.Create(MessageTags.MSG_CALLOUT, new CalloutMessage(player.ID, title, message, false, "", style)))
                    {
                        client.SendMessage(msg, SendMode.Reliable);
                    }
                }
            }
        }

        /// <summary>
        /// Same send path, but useCode and parameters reach the CalloutMessage as given.
        /// </summary>
        public void SendCalloutMessage(RemoteNetworkPlayer player, string title, string message, bool useCode, string parameters = "", ushort style = MessageStyles.Default)
        {
            IClient client = PlayerManager.Instance().LocatePlayer(player);
            if (client != null)
            {
                using (DarkRiftWriter writer = DarkRiftWriter.Create())
                {
                    using (Message msg = Message.Create(MessageTags.MSG_CALLOUT, new CalloutMessage(player.ID, title, message, useCode, parameters, style)))
                    {
                        client.SendMessage(msg, SendMode.Reliable);
                    }
                }
            }
        }
    }
}
