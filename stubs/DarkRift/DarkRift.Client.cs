// Stand-in for the DarkRift 2 client (namespace DarkRift.Client): only what src/ names, plus the
// events its handlers are written for and Disconnect. It speaks the server's loopback framing.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace DarkRift.Client
{
    /// <summary>
    /// Offers only GetMessage here; DarkRift's event args also expose the message's Tag and
    /// SendMode.
    /// </summary>
    public class MessageReceivedEventArgs : EventArgs
    {
        private readonly Message message;

        public MessageReceivedEventArgs(Message message)
        {
            this.message = message;
        }

        public Message GetMessage()
        {
            return message;
        }
    }

    /// <summary>
    /// Carries nothing here, whereas DarkRift's reports whether the disconnect was local and the
    /// socket error behind it.
    /// </summary>
    public class DisconnectedEventArgs : EventArgs
    {
    }

    public class DarkRiftClient
    {
        private TcpClient tcp;
        private NetworkStream stream;

        public ConnectionState ConnectionState { get; private set; } = ConnectionState.Disconnected;
        public event EventHandler<MessageReceivedEventArgs> MessageReceived;
        public event EventHandler<DisconnectedEventArgs> Disconnected;

        /// <summary>
        /// The UDP port and noDelay are accepted and ignored; everything goes over TCP.
        /// </summary>
        public void Connect(IPAddress ip, int tcpPort, int udpPort, bool noDelay)
        {
            ConnectionState = ConnectionState.Connecting;
            try
            {
                tcp = new TcpClient();
                tcp.NoDelay = true;
                tcp.Connect(ip, tcpPort);
                stream = tcp.GetStream();
                ConnectionState = ConnectionState.Connected;
            }
            catch (Exception)
            {
                ConnectionState = ConnectionState.Disconnected;
                throw;
            }
            new Thread(ReadLoop) { IsBackground = true, Name = "DarkRift client reader" }.Start();
        }

        private void ReadLoop()
        {
            Frames.ReadAll(stream, message => MessageReceived?.Invoke(this, new MessageReceivedEventArgs(message)));
            Disconnect();
        }

        public bool SendMessage(Message message, SendMode sendMode)
        {
            return ConnectionState == ConnectionState.Connected && Frames.TryWrite(stream, message);
        }

        public void Disconnect()
        {
            lock (this)
            {
                if (ConnectionState == ConnectionState.Disconnected)
                {
                    return;
                }
                ConnectionState = ConnectionState.Disconnected;
            }
            tcp.Close();
            Disconnected?.Invoke(this, new DisconnectedEventArgs());
        }
    }
}
