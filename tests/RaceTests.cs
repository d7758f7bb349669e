/*
 * Drives races through test clients on the shared server: creating, casual matching, inviting,
 * joining, leaving, countdowns, capacity, readiness, finishing, repeating and power-up relay.
 * Tests built on Players wrap the clients in try/finally so their connections close even when an
 * expectation fails. Each test moves one race through its states in order, using a race id taken
 * from the CREATERACE reply or from StartRace. Before returning, each test leaves or finishes its
 * race, or disposes its clients, so the shared race manager is not left holding it.
 */
using System.Collections.Generic;
using System.Linq;
using DarkRift;
using Xunit;
using static OverShootGeneralPlugin.GameEvents.GameTags;

namespace OverShootGeneralPlugin.Tests
{
    [Collection("server")]
    public class RaceTests
    {
        private readonly ServerFixture fixture;

        public RaceTests(ServerFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Connects and identifies one client per name, in order, so players[0] is identified first
        /// and is the one that later creates races.
        /// </summary>
        private TestClient[] Players(params string[] names)
        {
            return names.Select(n => new TestClient(fixture).Identify(n)).ToArray();
        }

        private static void DisposeAll(IEnumerable<TestClient> players)
        {
            foreach (TestClient player in players)
            {
                player.Dispose();
            }
        }

        [Fact]
        public void CreateRaceAnswersCreateMasterAndMasterHost()
        {
            using (TestClient a = new TestClient(fixture).Identify("creator"))
            {
                // The first ushort after a's id becomes the race's LevelId, as the final assertion
                // checks with 1.
                a.Send(PlayerTags.CREATERACE, a.ID, (ushort)1, (ushort)2);
                // Reply fields in order: creator id, race id, a value below 6, then two flags.
                // Both flags are false for a plain create; a casual create sets the first, and a
                // repeat sets the second.
                DarkRiftReader created = a.Expect(PlayerTags.CREATERACE);
                Assert.Equal(a.ID, created.ReadUInt16());
                ushort race = created.ReadUInt16();
                Assert.True(created.ReadUInt16() < 6);
                Assert.False(created.ReadBoolean());
                Assert.False(created.ReadBoolean());
                // Creating also makes a the master and names it as master host.
                a.Expect(PlayerTags.MASTER, r => r.ReadUInt16() == a.ID && r.ReadBoolean());
                a.Expect(PlayerTags.UPDATE_MASTER_HOST, r => r.ReadUInt16() == a.ID && r.ReadString() == "creator");
                Assert.Equal(1, RaceManager.Instance().LocateRace(race).LevelId);
                a.Send(PlayerTags.LEAVERACE, a.ID, race);
            }
        }

        [Fact]
        public void CasualRaceIsCreatedWithTheFirstAsMasterAndJoinedByTheNext()
        {
            using (TestClient a = new TestClient(fixture).Identify("casual-one"))
            using (TestClient b = new TestClient(fixture).Identify("casual-two"))
            {
                a.Send(PlayerTags.CASUALRACE, a.ID, (ushort)1, (ushort)2);
                // The reader that Expect returns starts at the first field again, so a's id,
                // already checked by the predicate, is read and dropped before the race id. The
                // first flag is true for a casual race.
                DarkRiftReader created = a.Expect(PlayerTags.CREATERACE, r => r.ReadUInt16() == a.ID);
                created.ReadUInt16();
                ushort race = created.ReadUInt16();
                created.ReadUInt16();
                Assert.True(created.ReadBoolean());
                a.Expect(PlayerTags.MASTER, r => r.ReadUInt16() == a.ID);

                // A second casual request with the same two values joins the open casual race
                // instead of creating one. Both players get JOINRACE for b, and b gets no MASTER.
                b.Send(PlayerTags.CASUALRACE, b.ID, (ushort)1, (ushort)2);
                b.Expect(PlayerTags.JOINRACE, r => r.ReadUInt16() == b.ID && r.ReadUInt16() == race);
                a.Expect(PlayerTags.JOINRACE, r => r.ReadUInt16() == b.ID && r.ReadUInt16() == race);
                b.ExpectNone(PlayerTags.MASTER);
                b.Send(PlayerTags.LEAVERACE, b.ID, race);
                a.Send(PlayerTags.LEAVERACE, a.ID, race);
                a.Expect(PlayerTags.LEAVERACE, r => r.ReadUInt16() == a.ID);
            }
        }

        [Fact]
        public void InviteSendsTheInvitationToTheInvitee()
        {
            using (TestClient a = new TestClient(fixture).Identify("host"))
            using (TestClient b = new TestClient(fixture).Identify("guest"))
            {
                ushort race = a.CreateRace();
                // INVITERACE carries the invitee id, the race and the inviter's prefixed id, and
                // the invitee receives all three unchanged.
                a.Send(PlayerTags.INVITERACE, b.ID, race, "pf-host");
                b.Expect(PlayerTags.INVITERACE, r => r.ReadUInt16() == b.ID && r.ReadUInt16() == race && r.ReadString() == "pf-host");
                a.Send(PlayerTags.LEAVERACE, a.ID, race);
            }
        }

        [Fact]
        public void JoinTellsTheRaceAndTheFriends()
        {
            using (TestClient a = new TestClient(fixture).Identify("owner"))
            using (TestClient b = new TestClient(fixture).Identify("joiner"))
            {
                ushort race = a.CreateRace();
                // On join, a gets the join and b's playing status true, and b gets a JOINRACE
                // naming a.
                b.Send(PlayerTags.JOINRACE, b.ID, race);
                a.Expect(PlayerTags.JOINRACE, r => r.ReadUInt16() == b.ID && r.ReadUInt16() == race);
                a.Expect(PlayerTags.PLAYING_STATUS, r => r.ReadUInt16() == b.ID && r.ReadBoolean());
                b.Expect(PlayerTags.JOINRACE, r => r.ReadUInt16() == a.ID && r.ReadUInt16() == race);
                Assert.True(RaceManager.Instance().LocateRace(race).IsPlayerInRace(b.ID));
                b.Send(PlayerTags.LEAVERACE, b.ID, race);
                a.Send(PlayerTags.LEAVERACE, a.ID, race);
            }
        }

        [Fact]
        public void LeaveTellsTheRaceAndHandsOnTheMaster()
        {
            using (TestClient a = new TestClient(fixture).Identify("first-master"))
            using (TestClient b = new TestClient(fixture).Identify("stays"))
            {
                ushort race = a.CreateRace();
                b.JoinRace(race);
                // The race id sent is 0, yet the reply names the real race, so the leave applies
                // to the race a is in. Both players get the notice with true, and b, the only one
                // left, becomes master.
                a.Send(PlayerTags.LEAVERACE, a.ID, (ushort)0);
                foreach (TestClient x in new[] { a, b })
                {
                    x.Expect(PlayerTags.LEAVERACE, r => r.ReadUInt16() == a.ID && r.ReadUInt16() == race && r.ReadBoolean());
                }
                b.Expect(PlayerTags.MASTER, r => r.ReadUInt16() == b.ID && r.ReadBoolean());
                b.Expect(PlayerTags.UPDATE_MASTER_HOST, r => r.ReadUInt16() == b.ID && r.ReadString() == "stays");
                b.Send(PlayerTags.LEAVERACE, b.ID, race);
            }
        }

        [Fact]
        public void TheLastToLeaveFinishesTheRaceAndLeavingAfterTheStartIsRefused()
        {
            using (TestClient a = new TestClient(fixture).Identify("alone"))
            {
                ushort race = a.CreateRace();
                a.Send(PlayerTags.LEAVERACE, a.ID, race);
                a.Expect(PlayerTags.LEAVERACE, r => r.ReadUInt16() == a.ID);
                TestClient.AssertRaceGone(race);
            }
            TestClient[] players = Players("runner-a", "runner-b");
            try
            {
                // Once the race has started, a leave is refused. players[0] gets the notice with
                // false and the reason text, and players[1] stays in the race.
                ushort race = TestClient.StartRace(players);
                players[1].Send(PlayerTags.LEAVERACE, players[1].ID, race);
                players[0].Expect(PlayerTags.LEAVERACE, r => r.ReadUInt16() == players[1].ID && r.ReadUInt16() == race
                    && !r.ReadBoolean() && r.ReadString() == "The race was already started");
                Assert.True(RaceManager.Instance().LocateRace(race).IsPlayerInRace(players[1].ID));
            }
            finally
            {
                DisposeAll(players);
            }
        }

        [Fact]
        public void StartCountdownIsSentToTheRacePlayers()
        {
            using (TestClient a = new TestClient(fixture).Identify("counter"))
            using (TestClient b = new TestClient(fixture).Identify("waiter"))
            {
                ushort race = a.CreateRace();
                b.JoinRace(race);
                // The countdown carries the race and a length of 10. Each player receives it with
                // its own id first and the flag false; the repeat test below gets true with 15.
                a.Send(MatchTags.STARTRACECOUNTDOWN, a.ID, race, 10f);
                foreach (TestClient x in new[] { a, b })
                {
                    x.Expect(MatchTags.STARTRACECOUNTDOWN, r => r.ReadUInt16() == x.ID && r.ReadUInt16() == race && r.ReadSingle() == 10f && !r.ReadBoolean());
                }
                a.Send(MatchTags.CANCELRACECOUNTDOWN, a.ID, race);
                b.Send(PlayerTags.LEAVERACE, b.ID, race);
                a.Send(PlayerTags.LEAVERACE, a.ID, race);
            }
        }

        [Fact]
        public void CancelCountdownIsSentToTheRacePlayers()
        {
            using (TestClient a = new TestClient(fixture).Identify("canceller"))
            using (TestClient b = new TestClient(fixture).Identify("cancelled"))
            {
                ushort race = a.CreateRace();
                b.JoinRace(race);
                a.Send(MatchTags.STARTRACECOUNTDOWN, a.ID, race, 10f);
                a.Send(MatchTags.CANCELRACECOUNTDOWN, a.ID, race);
                foreach (TestClient x in new[] { a, b })
                {
                    x.Expect(MatchTags.CANCELRACECOUNTDOWN, r => r.ReadUInt16() == x.ID && r.ReadUInt16() == race);
                }
                b.Send(PlayerTags.LEAVERACE, b.ID, race);
                a.Send(PlayerTags.LEAVERACE, a.ID, race);
            }
        }

        [Fact]
        public void ErrorPathsSendCallouts()
        {
            // Seven players: the master, five who fill the race to six, and one left outside for
            // the full and started cases.
            TestClient[] players = Players("full-1", "full-2", "full-3", "full-4", "full-5", "full-6", "full-7");
            try
            {
                TestClient master = players[0];
                ushort race = master.CreateRace();
                // Starting the countdown with only the master in the race is refused with a
                // callout, whose fields are checked as given.
                master.Send(MatchTags.STARTRACECOUNTDOWN, master.ID, race, 10f);
                master.ExpectCallout("START_RACE", "NOT_ENOUGHT_PLAYERS", true, "2", 2);

                foreach (TestClient player in players.Skip(1).Take(5))
                {
                    player.JoinRace(race);
                }
                // With six players in the race, an invite to the seventh produces a callout on the
                // invitee and no invitation.
                master.Send(PlayerTags.INVITERACE, players[6].ID, race, "pf-full-1");
                players[6].ExpectCallout("INVITE_RACE", "RACE_IS_FULL", true, "", 0);
                players[6].ExpectNone(PlayerTags.INVITERACE);

                foreach (TestClient player in players.Take(6))
                {
                    // Each of the six sends ready, with true only for the master. Once all are
                    // ready the master gets STARTRACEIMMEDIATE, and a join after that is refused
                    // with a callout.
                    player.Send(PlayerTags.READY_TO_START_RACE, player.ID, race, player == master);
                }
                master.Expect(MatchTags.STARTRACEIMMEDIATE);
                players[6].Send(PlayerTags.JOINRACE, players[6].ID, race);
                players[6].ExpectCallout("JOIN_RACE", "JOIN_RACE_STARTED", true, "", 0);
            }
            finally
            {
                DisposeAll(players);
            }
        }

        [Fact]
        public void TheSixthPlayerFillsTheRaceAndItsMasterIsTold()
        {
            TestClient[] players = Players("fill-1", "fill-2", "fill-3", "fill-4", "fill-5", "fill-6");
            try
            {
                ushort race = players[0].CreateRace();
                foreach (TestClient player in players.Skip(1).Take(4))
                {
                    player.JoinRace(race);
                }
                // Five players are not enough: no RACE_IS_FULL arrives within 1200, and the sixth
                // join sends it to the master with its id and the race.
                players[0].ExpectNone(MatchTags.RACE_IS_FULL, timeout: 1200);
                players[5].JoinRace(race);
                players[0].Expect(MatchTags.RACE_IS_FULL, r => r.ReadUInt16() == players[0].ID && r.ReadUInt16() == race);
                Assert.True(RaceManager.Instance().LocateRace(race).IsFull());
            }
            finally
            {
                DisposeAll(players);
            }
        }

        [Fact]
        public void ReadyPlayersStartTheRaceWithAiUpToSix()
        {
            TestClient[] players = Players("ready-1", "ready-2");
            try
            {
                ushort race = players[0].CreateRace();
                players[1].JoinRace(race);
                // The master is ready and players[1] is told. With one of two ready, the race must
                // not start within 1200; players[1]'s ready then starts it.
                players[0].Send(PlayerTags.READY_TO_START_RACE, players[0].ID, race, true);
                players[1].Expect(PlayerTags.READY_TO_START_RACE, r => r.ReadUInt16() == players[0].ID && r.ReadUInt16() == race);
                players[0].ExpectNone(MatchTags.STARTRACEIMMEDIATE, timeout: 1200);
                players[1].Send(PlayerTags.READY_TO_START_RACE, players[1].ID, race, false);

                // Start payload in order: master id, race, three skipped values, then 2 and 4,
                // matching the two player entries and four AI entries read below. Each entry holds
                // id, position, character, vehicle, two more ushorts and three floats. The AI
                // entries, here the last four, add a byte, a ushort and a string, and their ids
                // must be above 32767.
                DarkRiftReader start = players[0].Expect(MatchTags.STARTRACEIMMEDIATE);
                Assert.Equal(players[0].ID, start.ReadUInt16());
                Assert.Equal(race, start.ReadUInt16());
                start.ReadUInt16();
                start.ReadUInt16();
                start.ReadUInt16();
                Assert.Equal(2, start.ReadUInt16());
                Assert.Equal(4, start.ReadUInt16());
                List<ushort> positions = new List<ushort>();
                List<ushort> ids = new List<ushort>();
                for (int i = 0; i < 6; i++)
                {
                    ids.Add(start.ReadUInt16());
                    positions.Add(start.ReadUInt16());
                    ushort character = start.ReadUInt16();
                    ushort vehicle = start.ReadUInt16();
                    start.ReadUInt16();
                    start.ReadUInt16();
                    start.ReadSingle(); start.ReadSingle(); start.ReadSingle();
                    if (i < 2)
                    {
                        Assert.Equal(4, character);
                        Assert.Equal(5, vehicle);
                    }
                    else
                    {
                        Assert.True(ids[i] > 32767);
                        start.ReadByte();
                        start.ReadUInt16();
                        start.ReadString();
                    }
                }
                // The two player entries may come in either order, so both sides are sorted. All
                // six positions must be distinct and lie within 0 to 5.
                Assert.Equal(new[] { players[0].ID, players[1].ID }.OrderBy(x => x), ids.Take(2).OrderBy(x => x));
                Assert.Equal(6, positions.Distinct().Count());
                Assert.All(positions, p => Assert.InRange(p, 0, 5));
                players[1].Expect(MatchTags.STARTRACEIMMEDIATE, r => r.ReadUInt16() == players[1].ID);
                players[1].Expect(PlayerTags.UPDATE_MASTER_HOST, r => r.ReadUInt16() == players[1].ID && r.ReadString() == "ready-1");
            }
            finally
            {
                DisposeAll(players);
            }
        }

        [Fact]
        public void RaceIsReadyWhenEveryPlayerIsReadyInTheRace()
        {
            TestClient[] players = Players("loaded-1", "loaded-2");
            try
            {
                ushort race = TestClient.StartRace(players);
                // RACE_IS_READY waits for every player in the race: one ready player of two
                // produces nothing, and the second sends it to both.
                players[0].Send(RaceTags.PLAYER_IS_READY, players[0].ID, race);
                players[0].ExpectNone(RaceTags.RACE_IS_READY);
                players[1].Send(RaceTags.PLAYER_IS_READY, players[1].ID, race);
                foreach (TestClient x in players)
                {
                    x.Expect(RaceTags.RACE_IS_READY, r => r.ReadUInt16() == x.ID && r.ReadUInt16() == race);
                }
            }
            finally
            {
                DisposeAll(players);
            }
        }

        [Fact]
        public void FinishRaceListsThePlacesThatColocationGave()
        {
            TestClient[] players = Players("placed-1", "placed-2");
            try
            {
                ushort race = TestClient.StartRace(players);
                // The race's first AI player is placed with the two humans, so the finish order
                // includes an AI id.
                ushort ai = RaceManager.Instance().LocateRace(race).GetAiPlayers()[0].PlayerId;
                // Colocation gives players[0] place 3, players[1] place 1 and the AI place 2, with
                // the flag true for the AI. The finish list follows these places: players[1], ai,
                // players[0].
                players[0].Send(PlayerTags.PLAYER_COLOCATION, players[0].ID, (ushort)3, race, false);
                players[0].Send(PlayerTags.PLAYER_COLOCATION, players[1].ID, (ushort)1, race, false);
                players[0].Send(PlayerTags.PLAYER_COLOCATION, ai, (ushort)2, race, true);

                // The first finisher starts a finish countdown of 30000 for both players. The last
                // finisher ends the race, which sends FINISH_RACE and playing status false and
                // removes the race.
                players[0].Send(RaceTags.PLAYER_FINISHED, players[0].ID, race, false);
                foreach (TestClient x in players)
                {
                    x.Expect(RaceTags.FINISH_COUNTDOWN, r => r.ReadUInt16() == x.ID && r.ReadUInt16() == race && r.ReadUInt16() == 30000);
                }
                players[1].Send(RaceTags.PLAYER_FINISHED, players[1].ID, race, false);
                foreach (TestClient x in players)
                {
                    x.Expect(RaceTags.FINISH_RACE, r => r.ReadUInt16() == x.ID && r.ReadUInt16() == race
                        && r.ReadUInt16() == players[1].ID && r.ReadUInt16() == ai && r.ReadUInt16() == players[0].ID);
                    x.Expect(PlayerTags.PLAYING_STATUS, r => r.ReadUInt16() == x.ID && !r.ReadBoolean());
                }
                TestClient.AssertRaceGone(race);
            }
            finally
            {
                DisposeAll(players);
            }
        }

        /// <summary>
        /// Starts a race, has each player report a normal finish and waits until each gets
        /// FINISH_RACE, leaving a finished race that can be repeated.
        /// </summary>
        private ushort FinishedRace(TestClient[] players)
        {
            ushort race = TestClient.StartRace(players);
            foreach (TestClient player in players)
            {
                player.Send(RaceTags.PLAYER_FINISHED, player.ID, race, false);
            }
            foreach (TestClient player in players)
            {
                player.Expect(RaceTags.FINISH_RACE);
            }
            return race;
        }

        [Fact]
        public void RepeatBringsThePreviousRaceBackAndCountsDownTheFullDelayEachTime()
        {
            TestClient[] players = Players("again-1", "again-2");
            try
            {
                // Two rounds show that a repeated race can itself be finished and repeated, and
                // that each round counts down the full 15 again.
                for (int round = 0; round < 2; round++)
                {
                    ushort race = FinishedRace(players);
                    // Repeat keeps the race id. The requester gets CREATERACE for the same race
                    // with the last flag true, and the other player gets REPEATRACE naming the
                    // requester. The other player answers with its own REPEATRACE to join, and the
                    // countdown then starts at 15 with the flag true for both.
                    players[0].Send(PlayerTags.REPEATRACE, players[0].ID, race, (ushort)1, (ushort)2);
                    players[0].Expect(PlayerTags.CREATERACE, r => r.ReadUInt16() == players[0].ID && r.ReadUInt16() == race && r.ReadUInt16() < 6 && !r.ReadBoolean() && r.ReadBoolean());
                    players[1].Expect(PlayerTags.REPEATRACE, r => r.ReadUInt16() == players[0].ID && r.ReadUInt16() == race);
                    players[1].Send(PlayerTags.REPEATRACE, players[1].ID, race, (ushort)1, (ushort)2);
                    players[0].Expect(PlayerTags.JOINRACE, r => r.ReadUInt16() == players[1].ID && r.ReadUInt16() == race);
                    foreach (TestClient x in players)
                    {
                        x.Expect(MatchTags.STARTRACECOUNTDOWN, r => r.ReadUInt16() == x.ID && r.ReadUInt16() == race && r.ReadSingle() == 15f && r.ReadBoolean());
                    }
                    // Cancelling and both players leaving clear the race before the next round
                    // starts a new one.
                    players[0].Send(MatchTags.CANCELRACECOUNTDOWN, players[0].ID, race);
                    players[0].Expect(MatchTags.CANCELRACECOUNTDOWN);
                    foreach (TestClient x in players)
                    {
                        x.Send(PlayerTags.LEAVERACE, x.ID, race);
                    }
                    TestClient.AssertRaceGone(race);
                }
            }
            finally
            {
                DisposeAll(players);
            }
        }

        [Fact]
        public void AFinisherWhoGaveUpDoesNotHoldBackTheFinishCountdown()
        {
            TestClient[] players = Players("quitter", "finisher", "straggler");
            try
            {
                ushort race = TestClient.StartRace(players);
                // players[0] finishes with the flag true, and Sync keeps that ahead of
                // players[1]'s normal finish. The finish countdown must still reach all three
                // players.
                players[0].Send(RaceTags.PLAYER_FINISHED, players[0].ID, race, true);
                players[0].Sync();
                players[1].Send(RaceTags.PLAYER_FINISHED, players[1].ID, race, false);
                foreach (TestClient x in players)
                {
                    x.Expect(RaceTags.FINISH_COUNTDOWN, r => r.ReadUInt16() == x.ID && r.ReadUInt16() == race);
                }
            }
            finally
            {
                DisposeAll(players);
            }
        }

        [Fact]
        public void RepeatingARaceThatIsStillRunningFails()
        {
            TestClient[] players = Players("running-1", "running-2");
            using (TestClient late = new TestClient(fixture).Identify("late"))
            {
                try
                {
                    ushort race = TestClient.StartRace(players);
                    // late is not in the race, which is running and not finished, so its repeat
                    // request gets REPEATRACEFAIL with its id and the race.
                    late.Send(PlayerTags.REPEATRACE, late.ID, race, (ushort)1, (ushort)2);
                    late.Expect(PlayerTags.REPEATRACEFAIL, r => r.ReadUInt16() == late.ID && r.ReadUInt16() == race);
                }
                finally
                {
                    DisposeAll(players);
                }
            }
        }

        [Fact]
        public void RepeatDenyWithTooFewLeftEndsTheRace()
        {
            TestClient[] players = Players("deny-1", "deny-2");
            try
            {
                ushort race = FinishedRace(players);
                players[0].Send(PlayerTags.REPEATRACE, players[0].ID, race, (ushort)1, (ushort)2);
                players[1].Expect(PlayerTags.REPEATRACE);
                // After the deny, both players get REPEATRACEDENY with their own id and the race,
                // the requester gets FINISH_RACE, and the race is removed.
                players[1].Send(PlayerTags.REPEATRACEDENY, players[1].ID);
                players[0].Expect(PlayerTags.REPEATRACEDENY, r => r.ReadUInt16() == players[0].ID && r.ReadUInt16() == race);
                players[1].Expect(PlayerTags.REPEATRACEDENY, r => r.ReadUInt16() == players[1].ID && r.ReadUInt16() == race);
                players[0].Expect(RaceTags.FINISH_RACE, r => r.ReadUInt16() == players[0].ID && r.ReadUInt16() == race);
                TestClient.AssertRaceGone(race);
            }
            finally
            {
                DisposeAll(players);
            }
        }

        [Fact]
        public void PowerUpsAreNotRelayedBeforeTheStart()
        {
            using (TestClient a = new TestClient(fixture).Identify("early-a"))
            using (TestClient b = new TestClient(fixture).Identify("early-b"))
            {
                ushort race = a.CreateRace();
                b.JoinRace(race);
                // The race has two players but has not started, so create, destroy and weapon
                // destroy messages must not reach b or come back to a.
                a.Send(RaceTags.POWERUP_CREATE, a.ID, race, (ushort)1, (ushort)1, 0f, 0f, 0f);
                a.Send(RaceTags.POWERUP_DESTROY, a.ID, race, (ushort)1);
                a.Send(RaceTags.WEAPON_DESTROY, a.ID, race, (ushort)1);
                foreach (ushort tag in new[] { RaceTags.POWERUP_CREATE, RaceTags.POWERUP_DESTROY, RaceTags.WEAPON_DESTROY })
                {
                    b.ExpectNone(tag);
                    // a is checked with timeout 0 because b's wait on the same tag has already
                    // given the server time to send anything.
                    a.ExpectNone(tag, timeout: 0);
                }
                b.Send(PlayerTags.LEAVERACE, b.ID, race);
                a.Send(PlayerTags.LEAVERACE, a.ID, race);
            }
        }
    }
}
