using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using DarkRift;
using DarkRift.Client;
using Xunit;

namespace OverShootGeneralPlugin.Tests
{
    /// <summary>
    /// A message body written by the test.
    /// </summary>
    public class Body : IDarkRiftSerializable
    {
        private readonly Action<DarkRiftWriter> write;

        public Body(Action<DarkRiftWriter> write)
        {
            this.write = write;
        }

        public void Serialize(SerializeEvent e) { write(e.Writer); }
        public void Deserialize(DeserializeEvent e) { }
    }

    /// <summary>
    /// A game client on loopback that keeps what it receives until a test takes it.
    /// </summary>
    public sealed class TestClient : IDisposable
    {
        private readonly DarkRiftClient client = new DarkRiftClient();
        private readonly List<Message> received = new List<Message>();

        public ushort ID { get; }
        public ulong StartTime { get; }
        public bool Connected => client.ConnectionState == ConnectionState.Connected;

        public TestClient(ServerFixture fixture)
        {
            client.MessageReceived += (sender, e) =>
            {
                lock (received)
                {
                    received.Add(e.GetMessage());
                    Monitor.PulseAll(received);
                }
            };
            client.Connect(IPAddress.Loopback, fixture.Server.Port, fixture.Server.Port, true);
            using (DarkRiftReader reader = Expect(GameEvents.GameTags.PlayerTags.CONNECT))
            {
                ID = reader.ReadUInt16();
                StartTime = reader.ReadUInt64();
            }
        }

        /// <summary>
        /// Identifies with a name, a playfabId of its own (or the one given) and a fixed loadout.
        /// </summary>
        public TestClient Identify(string name, string playfabId = null)
        {
            Send(GameEvents.GameTags.PlayerTags.IDENTIFY, w =>
            {
                w.Write(ID); w.Write(playfabId ?? "pf-" + name); w.Write(name);
                w.Write((ushort)3); w.Write((ushort)4); w.Write((ushort)5); w.Write((ushort)1); w.Write((ushort)2);
                w.Write(0.5f); w.Write(0.25f); w.Write(1f); w.Write((ushort)0);
            });
            Expect(GameEvents.GameTags.PlayerTags.IDENTIFY, r => r.ReadUInt16() == ID);
            return this;
        }

        public void Send(ushort tag, Action<DarkRiftWriter> write)
        {
            using (Message message = Message.Create(tag, new Body(write)))
            {
                client.SendMessage(message, SendMode.Reliable);
            }
        }

        private static bool Matches(Message message, Func<DarkRiftReader, bool> match)
        {
            try
            {
                return match == null || match(message.GetReader());
            }
            catch (System.IO.EndOfStreamException)
            {
                return false;
            }
        }

        private Message Take(ushort tag, Func<DarkRiftReader, bool> match, int timeout)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeout);
            lock (received)
            {
                while (true)
                {
                    Message found = received.FirstOrDefault(m => m.Tag == tag && Matches(m, match));
                    if (found != null)
                    {
                        received.Remove(found);
                        return found;
                    }
                    TimeSpan left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero || !Monitor.Wait(received, left))
                    {
                        if (DateTime.UtcNow >= end)
                        {
                            return null;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Waits for the first message with the tag (and that the match accepts) and returns a
        /// reader of its body.
        /// </summary>
        public DarkRiftReader Expect(ushort tag, Func<DarkRiftReader, bool> match = null, int timeout = 3000)
        {
            Message message = Take(tag, match, timeout);
            Assert.True(message != null, "expected a message with tag " + tag);
            return message.GetReader();
        }

        public void ExpectNone(ushort tag, Func<DarkRiftReader, bool> match = null, int timeout = 300)
        {
            Assert.True(Take(tag, match, timeout) == null, "unexpected message with tag " + tag);
        }

        /// <summary>
        /// Waits until the server has closed the connection.
        /// </summary>
        public bool WaitDisconnected(int timeout = 3000)
        {
            SpinWait.SpinUntil(() => !Connected, timeout);
            return !Connected;
        }

        public void Dispose()
        {
            client.Disconnect();
        }
    }
}
