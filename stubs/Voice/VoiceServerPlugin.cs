// Stand-in for the voice chat server beside the game plug-ins (Dissonance's DarkRift 2 peer and
// the VoicePlugin server plug-in): a DarkRift plug-in loaded after PlayerManager that relays each
// voice message (tag 1000) from a client to every other connected client for which the check
// set through SetCheckShouldSendData answers true.
using System;
using System.Collections.Generic;
using System.Linq;
using DarkRift;
using DarkRift.Server;

namespace Dissonance.Integrations.DarkRift2
{
    public class DarkRift2Peer
    {
        public IClient Client { get; }

        public DarkRift2Peer(IClient client)
        {
            Client = client;
        }
    }
}

namespace VoicePlugin
{
    using Dissonance.Integrations.DarkRift2;

    public class VoiceServerPlugin : Plugin
    {
        public const ushort VOICE_DATA = 1000;

        private static Action onCreate;
        private static VoiceServerPlugin instance;
        private readonly Dictionary<IClient, DarkRift2Peer> peers = new Dictionary<IClient, DarkRift2Peer>();
        private Func<object, object, bool> checkShouldSendData = (sender, receiver) => true;

        public override Version Version => new Version(1, 0, 0);
        public override bool ThreadSafe => true;

        public VoiceServerPlugin(PluginLoadData pluginLoadData) : base(pluginLoadData)
        {
            ClientManager.ClientConnected += OnClientConnected;
            ClientManager.ClientDisconnected += OnClientDisconnected;
            instance = this;
            onCreate?.Invoke();
        }

        public static void SetOnCreate(Action action)
        {
            onCreate = action;
        }

        public static VoiceServerPlugin Instance()
        {
            return instance;
        }

        public void SetCheckShouldSendData(Func<object, object, bool> check)
        {
            checkShouldSendData = check;
        }

        private void OnClientConnected(object sender, ClientConnectedEventArgs e)
        {
            lock (peers)
            {
                peers[e.Client] = new DarkRift2Peer(e.Client);
            }
            e.Client.MessageReceived += OnMessageReceived;
        }

        private void OnClientDisconnected(object sender, ClientDisconnectedEventArgs e)
        {
            lock (peers)
            {
                peers.Remove(e.Client);
            }
        }

        private void OnMessageReceived(object sender, MessageReceivedEventArgs e)
        {
            using (Message message = e.GetMessage())
            {
                if (message.Tag != VOICE_DATA)
                {
                    return;
                }
                DarkRift2Peer from;
                DarkRift2Peer[] others;
                lock (peers)
                {
                    if (!peers.TryGetValue(e.Client, out from))
                    {
                        return;
                    }
                    others = peers.Values.Where(p => p != from).ToArray();
                }
                foreach (DarkRift2Peer to in others)
                {
                    if (checkShouldSendData(from, to))
                    {
                        to.Client.SendMessage(message, SendMode.Unreliable);
                    }
                }
            }
        }
    }
}
