// Stand-in for the DarkRift 2 server (namespace DarkRift.Server), the game's server that loads
// the plug-ins: only what src/ calls, plus opening the server and loading a plug-in. Clients
// connect over loopback TCP and speak the framing of Frames.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace DarkRift.Server
{
    /// <summary>
    /// The host's interface: Initialize once after the plug-ins are loaded, then Update on every
    /// tick while isInitialized is true.
    /// </summary>
    public interface IPluginRunner
    {
        void Initialize();
        bool isInitialized();
        void Update();
    }

    public class Logger
    {
        private readonly string name;

        public Logger(string name)
        {
            this.name = name;
        }

        private void Log(string level, string message, Exception exception)
        {
            Console.WriteLine("[{0}] {1} {2}: {3}{4}", DateTime.Now.ToString("HH:mm:ss.fff"), level, name, message,
                exception == null ? "" : " " + exception.Message);
        }

        public void Info(string message, Exception exception = null) { Log("Info", message, exception); }
        public void Warning(string message, Exception exception = null) { Log("Warning", message, exception); }
        public void Error(string message, Exception exception = null) { Log("Error", message, exception); }
    }

    public class PluginLoadData
    {
        public string Name { get; }
        public IClientManager ClientManager { get; }
        public Logger Logger { get; }

        public PluginLoadData(string name, IClientManager clientManager)
        {
            Name = name;
            ClientManager = clientManager;
            Logger = new Logger(name);
        }
    }

    public abstract class Plugin
    {
        public abstract Version Version { get; }
        public abstract bool ThreadSafe { get; }
        public IClientManager ClientManager { get; }
        public Logger Logger { get; }

        protected Plugin(PluginLoadData pluginLoadData)
        {
            ClientManager = pluginLoadData.ClientManager;
            Logger = pluginLoadData.Logger;
        }
    }

    public class ClientConnectedEventArgs : EventArgs
    {
        public IClient Client { get; }

        public ClientConnectedEventArgs(IClient client)
        {
            Client = client;
        }
    }

    public class ClientDisconnectedEventArgs : EventArgs
    {
        public IClient Client { get; }

        public ClientDisconnectedEventArgs(IClient client)
        {
            Client = client;
        }
    }

    public class MessageReceivedEventArgs : EventArgs
    {
        private readonly IMessageBuffer buffer;
        public IClient Client { get; }

        public MessageReceivedEventArgs(IClient client, Message message)
        {
            Client = client;
            buffer = message.ToBuffer();
        }

        /// <summary>
        /// A new Message on each call, so every plug-in may dispose the one it gets.
        /// </summary>
        public Message GetMessage()
        {
            return Message.Create(buffer, false);
        }
    }

    public interface IClientManager
    {
        event EventHandler<ClientConnectedEventArgs> ClientConnected;
        event EventHandler<ClientDisconnectedEventArgs> ClientDisconnected;
    }

    public interface IClient
    {
        ushort ID { get; }
        ConnectionState ConnectionState { get; }
        event EventHandler<MessageReceivedEventArgs> MessageReceived;
        bool SendMessage(Message message, SendMode sendMode);
        bool Disconnect();
    }

    /// <summary>
    /// One connected client: its messages are read on a thread of its own, in order.
    /// </summary>
    internal class Client : IClient
    {
        private readonly TcpClient tcp;
        private readonly NetworkStream stream;
        private readonly DarkRiftServer server;
        private int disconnected;

        public ushort ID { get; }
        public ConnectionState ConnectionState => disconnected == 0 ? ConnectionState.Connected : ConnectionState.Disconnected;
        public event EventHandler<MessageReceivedEventArgs> MessageReceived;

        internal Client(ushort id, TcpClient tcp, DarkRiftServer server)
        {
            ID = id;
            this.tcp = tcp;
            this.server = server;
            stream = tcp.GetStream();
        }

        internal void ReadLoop()
        {
            Frames.ReadAll(stream, message => MessageReceived?.Invoke(this, new MessageReceivedEventArgs(this, message)));
            Disconnect();
        }

        public bool SendMessage(Message message, SendMode sendMode)
        {
            return disconnected == 0 && Frames.TryWrite(stream, message);
        }

        public bool Disconnect()
        {
            if (Interlocked.Exchange(ref disconnected, 1) != 0)
            {
                return false;
            }
            tcp.Close();
            server.RaiseDisconnected(this);
            return true;
        }
    }

    /// <summary>
    /// Opens a TCP listener, loads plug-ins and hands each connecting client the next ushort ID.
    /// ClientConnected reaches every plug-in before the client's first message is read.
    /// </summary>
    public class DarkRiftServer : IClientManager
    {
        private readonly TcpListener listener;
        private ushort nextId;

        public List<Plugin> Plugins { get; } = new List<Plugin>();
        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;
        public event EventHandler<ClientConnectedEventArgs> ClientConnected;
        public event EventHandler<ClientDisconnectedEventArgs> ClientDisconnected;

        public DarkRiftServer(IPAddress address, int port)
        {
            listener = new TcpListener(address, port);
            listener.Start();
        }

        public T LoadPlugin<T>() where T : Plugin
        {
            T plugin = (T)Activator.CreateInstance(typeof(T), new PluginLoadData(typeof(T).Name, this));
            Plugins.Add(plugin);
            return plugin;
        }

        public void Start()
        {
            new Thread(AcceptLoop) { IsBackground = true, Name = "DarkRift accept" }.Start();
        }

        private void AcceptLoop()
        {
            while (true)
            {
                TcpClient tcp = listener.AcceptTcpClient();
                tcp.NoDelay = true;
                Client client = new Client(++nextId, tcp, this);
                Raise(() => ClientConnected?.Invoke(this, new ClientConnectedEventArgs(client)));
                new Thread(client.ReadLoop) { IsBackground = true, Name = "DarkRift client " + client.ID }.Start();
            }
        }

        internal void RaiseDisconnected(Client client)
        {
            Raise(() => ClientDisconnected?.Invoke(this, new ClientDisconnectedEventArgs(client)));
        }

        /// <summary>
        /// A plug-in's exception is logged; it neither stops the server nor reaches the client.
        /// </summary>
        private static void Raise(Action raise)
        {
            try
            {
                raise();
            }
            catch (Exception ex)
            {
                Console.WriteLine("A plug-in failed handling a client event: " + ex.Message);
            }
        }
    }
}
