using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using DarkRift;
using DarkRift.Client;
using OverShootGeneralPlugin.Utils;
using Xunit;
using static OverShootGeneralPlugin.GameEvents.GameTags;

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
            using (DarkRiftReader reader = Expect(PlayerTags.CONNECT))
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
            Send(PlayerTags.IDENTIFY, ID, playfabId ?? "pf-" + name, name, (ushort)3, (ushort)4, (ushort)5, (ushort)1, (ushort)2, 0.5f, 0.25f, 1f, (ushort)0);
            Expect(PlayerTags.IDENTIFY, r => r.ReadUInt16() == ID);
            Sync();
            return this;
        }

        /// <summary>
        /// Returns once the server has handled everything this client sent before: its messages
        /// are handled in order, and HEARTHBEAT is echoed.
        /// </summary>
        public void Sync()
        {
            Send(PlayerTags.HEARTHBEAT);
            Expect(PlayerTags.HEARTHBEAT);
        }

        /// <summary>
        /// Sends a message whose body is the values, written as SerializeUtils writes them.
        /// </summary>
        public void Send(ushort tag, params object[] values)
        {
            using (Message message = Message.Create(tag, new Body(w =>
            {
                foreach (object value in values)
                {
                    SerializeUtils.WriteArgument(w, value);
                }
            })))
            {
                client.SendMessage(message, SendMode.Reliable);
            }
        }

        /// <summary>
        /// Creates a race (level 1, track 2) with this player as master and returns its id.
        /// </summary>
        public ushort CreateRace()
        {
            Send(PlayerTags.CREATERACE, ID, (ushort)1, (ushort)2);
            DarkRiftReader reader = Expect(PlayerTags.CREATERACE);
            reader.ReadUInt16();
            return reader.ReadUInt16();
        }

        public void JoinRace(ushort race)
        {
            Send(PlayerTags.JOINRACE, ID, race);
            Expect(PlayerTags.PLAYING_STATUS, r => r.ReadUInt16() == ID);
        }

        /// <summary>
        /// Puts the players into a race of the first one and starts it through READY_TO_START_RACE;
        /// returns the race id once every player has STARTRACEIMMEDIATE.
        /// </summary>
        public static ushort StartRace(params TestClient[] players)
        {
            ushort race = players[0].CreateRace();
            foreach (TestClient player in players.Skip(1))
            {
                player.JoinRace(race);
            }
            foreach (TestClient player in players)
            {
                player.Send(PlayerTags.READY_TO_START_RACE, player.ID, race, player == players[0]);
            }
            foreach (TestClient player in players)
            {
                player.Expect(MatchTags.STARTRACEIMMEDIATE, r => r.ReadUInt16() == player.ID && r.ReadUInt16() == race);
            }
            return race;
        }

        public static void AssertRaceGone(ushort race)
        {
            Assert.True(SpinWait.SpinUntil(() => !RaceManager.Instance().RaceExists(race), 1000), "race " + race + " still exists");
        }

        /// <summary>
        /// Waits for a MSG_CALLOUT and checks all its fields.
        /// </summary>
        public void ExpectCallout(string title, string message, bool useCode, string parameters, ushort style)
        {
            Expect(MessageTags.MSG_CALLOUT, r => r.ReadUInt16() == ID && r.ReadString() == title && r.ReadString() == message
                && r.ReadUInt16() == style && r.ReadBoolean() == useCode && r.ReadString() == parameters);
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
