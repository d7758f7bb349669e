/*
 * Drives the race server's side of remote races from a loopback client that never identifies, then
 * checks the effect on game clients and on the RaceManager and PlayerManager singletons. Each test
 * opens its clients in using blocks, so they disconnect when it ends, and it waits for the
 * server's replies with Expect. Because every test in the "server" collection shares one server,
 * tests that leave a race alive release it at the end.
 */
using System.Threading;
using OverShootGeneralPlugin.GameEvents;
using OverShootGeneralPlugin.GameObjects;
using OverShootGeneralPlugin.PlayFabElements;
using Xunit;
using static OverShootGeneralPlugin.GameEvents.GameTags;

namespace OverShootGeneralPlugin.Tests
{
    /// <summary>
    /// An unidentified loopback client plays the other race server's part.
    /// </summary>
    [Collection("server")]
    public class RemoteRaceTests
    {
        /// <summary>
        /// Shared by every class in the "server" collection, so races and players made here stay
        /// visible to the other tests.
        /// </summary>
        private readonly ServerFixture fixture;

        public RemoteRaceTests(ServerFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void RemoteCreateMakesAStartedRaceAndConfirmsIt()
        {
            using (TestClient server = new TestClient(fixture))
            {
                // Of the values, only the race id, the casual flag and the song id are checked
                // below.
                server.Send(RaceTags.CREATE_REMOTE_RACE, (ushort)5001, (ushort)1, (ushort)2, (ushort)3, true);
                // The reply carries the race id in both of its first two fields.
                server.Expect(RaceTags.REMOTE_RACE_CREATED, r => r.ReadUInt16() == 5001 && r.ReadUInt16() == 5001);
                RemoteNetworkRace race = RaceManager.Instance().LocateRace(5001);
                Assert.True(race.IsStarted());
                Assert.True(race.Casual);
                Assert.Equal(3, race.SongId);

                server.Send(RaceTags.REMOTE_RACE_CREATED, (ushort)5001);
                // The confirmation is handled asynchronously, so the flag is polled for up to one
                // second instead of being read once.
                Assert.True(SpinWait.SpinUntil(race.IsRemoteCreated, 1000));
            }
        }

        [Fact]
        public void RemoteFinishTellsTheRacePlayersAndDisconnectsThem()
        {
            using (TestClient server = new TestClient(fixture))
            using (TestClient a = new TestClient(fixture).Identify("remote-a"))
            using (TestClient b = new TestClient(fixture).Identify("remote-b"))
            {
                ushort race = a.CreateRace();
                b.JoinRace(race);
                server.Send(RaceTags.FINISH_REMOTE_RACE, race);
                foreach (TestClient x in new[] { a, b })
                {
                    // Each player's notice starts with its own id, then the race id.
                    x.Expect(MatchTags.REMOTE_RACE_FINISHED, r => r.ReadUInt16() == x.ID && r.ReadUInt16() == race);
                    Assert.True(x.WaitDisconnected());
                }
                TestClient.AssertRaceGone(race);
                // Both player records must be removed along with the race.
                Assert.False(PlayerManager.Instance().PlayerIdExists(a.ID) || PlayerManager.Instance().PlayerIdExists(b.ID));
                // Only the race's players are dropped, not the sender of the finish.
                Assert.True(server.Connected);
            }
        }

        [Fact]
        public void ForceConnectSendsTheJoinWhenTheRaceHasAServer()
        {
            using (TestClient server = new TestClient(fixture))
            using (TestClient a = new TestClient(fixture).Identify("forced-in"))
            {
                ushort race = a.CreateRace();
                RemoteNetworkRace remote = RaceManager.Instance().LocateRace(race);
                // This ServerID comes back as the ServerId byte of the join checked below.
                remote.SetRaceServer(new ServerSideAddressEntry { ServerID = 3 });
                server.Send(RaceTags.PLAYER_RACE_CONNECT, a.ID, race);
                RaceRemoteJoinEvent join = a.Expect(MatchTags.REMOTE_RACE_JOIN).ReadSerializable<RaceRemoteJoinEvent>();
                // Object arrays are compared item by item, so the cast to byte keeps the boxed
                // types equal.
                Assert.Equal(new object[] { a.ID, race, (byte)3, false, true }, new object[] { join.ID, join.RaceId, join.ServerId, join.IsMaster, join.Forced });
                // Clearing the server and leaving the race stops this race from lingering for
                // later tests.
                remote.ReleaseRaceServer();
                a.Send(PlayerTags.LEAVERACE, a.ID, race);
            }
        }

        [Fact]
        public void ForceConnectMakesAPlayerWhoIsNotInTheRaceAbandon()
        {
            using (TestClient server = new TestClient(fixture))
            using (TestClient a = new TestClient(fixture).Identify("in-race"))
            using (TestClient b = new TestClient(fixture).Identify("not-in-race"))
            {
                ushort race = a.CreateRace();
                server.Send(RaceTags.PLAYER_RACE_CONNECT, b.ID, race);
                // Only b, who never joined, gets the abandon order.
                b.Expect(PlayerTags.FORCE_TO_ABANDON, r => r.ReadUInt16() == b.ID);
                // a is in the race, so nothing arrives within the default 300 ms.
                a.ExpectNone(PlayerTags.FORCE_TO_ABANDON);
                a.Send(PlayerTags.LEAVERACE, a.ID, race);
            }
        }

        [Fact]
        public void WhenEveryRacePlayerHasJoinedTheRaceStarts()
        {
            using (TestClient a = new TestClient(fixture).Identify("joined-a"))
            using (TestClient b = new TestClient(fixture).Identify("joined-b"))
            {
                ushort race = a.CreateRace();
                b.JoinRace(race);
                a.Send(MatchTags.REMOTE_RACE_JOINED, a.ID, race, "pf-joined-a", "joined-a", true);
                // The third field of a's balance reply is 1; b's reply is not checked past the
                // race id.
                a.Expect(MatchTags.REMOTE_RACE_BALANCE, r => r.ReadUInt16() == a.ID && r.ReadUInt16() == race && r.ReadByte() == 1);
                // With only a joined, the race must not start; the wait is longer than the default
                // to make that clear.
                a.ExpectNone(MatchTags.STARTRACEIMMEDIATE, timeout: 1200);
                b.Send(MatchTags.REMOTE_RACE_JOINED, b.ID, race, "pf-joined-b", "joined-b", false);
                b.Expect(MatchTags.REMOTE_RACE_BALANCE, r => r.ReadUInt16() == b.ID && r.ReadUInt16() == race);
                // Once b has also joined, every player has joined and a is told to start.
                a.Expect(MatchTags.STARTRACEIMMEDIATE, r => r.ReadUInt16() == a.ID && r.ReadUInt16() == race);
            }
        }
    }
}
