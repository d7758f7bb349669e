/*
 * Checks which clients receive each in-race message the server relays. In each test one client
 * sends one or more tagged messages, and the test asserts which of the four clients get a message
 * whose fields match a predicate and that the rest get none. Each test gets four newly identified
 * clients and a race of three from the constructor, and disposes of them afterwards. ServerFixture
 * is shared through the xUnit collection named server. Payloads go to Send as a list of values,
 * and the predicates read the fields back in the same order from a DarkRiftReader.
 */
using System;
using System.Linq;
using DarkRift;
using OverShootGeneralPlugin.GameEvents;
using OverShootGeneralPlugin.Utils;
using Xunit;
using static OverShootGeneralPlugin.GameEvents.GameTags;

namespace OverShootGeneralPlugin.Tests
{
    /// <summary>
    /// Relays inside a started race of three (the first is the master), watched by a fourth player
    /// in the lobby.
    /// </summary>
    [Collection("server")]
    public class InRaceTests : IDisposable
    {
        /// <summary>
        /// Kept so a test can connect extra clients besides the four, as the update test does.
        /// </summary>
        private readonly ServerFixture fixture;
        private readonly TestClient master;
        private readonly TestClient second;
        private readonly TestClient third;
        private readonly TestClient outsider;
        private readonly ushort race;

        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with four newly
        /// identified clients and a race of its own, with master, second and third in it and
        /// outsider left out.
        /// </summary>
        public InRaceTests(ServerFixture fixture)
        {
            this.fixture = fixture;
            master = new TestClient(fixture).Identify("racer-master");
            second = new TestClient(fixture).Identify("racer-second");
            third = new TestClient(fixture).Identify("racer-third");
            outsider = new TestClient(fixture).Identify("lobby-watcher");
            // The returned race ID is the field that most payloads below carry right after the
            // sender's ID.
            race = TestClient.StartRace(master, second, third);
        }

        /// <summary>
        /// xUnit calls this after each test, which closes all four clients before the next test
        /// connects its own.
        /// </summary>
        public void Dispose()
        {
            foreach (TestClient client in new[] { master, second, third, outsider })
            {
                client.Dispose();
            }
        }

        /// <summary>
        /// Passes only when exactly the given receivers among the four fixed clients get the
        /// message: each receiver must get a match and every other fixed client must get none.
        /// Clients made inside a test are not checked here.
        /// </summary>
        private void ExpectOnlyAt(ushort tag, Func<DarkRiftReader, bool> match, params TestClient[] receivers)
        {
            foreach (TestClient client in receivers)
            {
                client.Expect(tag, match);
            }
            foreach (TestClient client in new[] { master, second, third, outsider }.Except(receivers))
            {
                client.ExpectNone(tag, match);
            }
        }

        [Fact]
        public void UpdateIsRelayedToTheOtherRacePlayers()
        {
            second.Send(PlayerTags.UPDATE, second.ID, race, false, "state");
            // The predicate reads the fields in the order they were sent, and && stops at the
            // first mismatch. So this checks that ID, race, false and "state" reach master and
            // third unchanged, and reach neither second nor outsider.
            ExpectOnlyAt(PlayerTags.UPDATE, r => r.ReadUInt16() == second.ID && r.ReadUInt16() == race && !r.ReadBoolean() && r.ReadString() == "state", master, third);

            // Outside a race, a master update goes only to the lobby player it names.
            using (TestClient named = new TestClient(fixture).Identify("update-named"))
            using (TestClient bystander = new TestClient(fixture).Identify("update-bystander"))
            {
                outsider.Send(PlayerTags.UPDATE, named.ID, (ushort)0, true, "lobby");
                named.Expect(PlayerTags.UPDATE, r => r.ReadUInt16() == named.ID);
                bystander.ExpectNone(PlayerTags.UPDATE);
            }
        }

        [Fact]
        public void InputGoesToTheMasterAndInputAndPingBackToTheNamedPlayer()
        {
            second.Send(PlayerTags.PLAYER_INPUT, second.ID, race, "input");
            // Input from a racer reaches only the master. The two answers below go from the master
            // only to the player whose ID they carry: second for input and third for ping.
            ExpectOnlyAt(PlayerTags.PLAYER_INPUT, r => r.ReadUInt16() == second.ID && r.ReadUInt16() == race && r.ReadString() == "input", master);
            master.Send(PlayerTags.PLAYER_INPUT_BACK, second.ID, race, "back");
            ExpectOnlyAt(PlayerTags.PLAYER_INPUT_BACK, r => r.ReadUInt16() == second.ID && r.ReadUInt16() == race && r.ReadString() == "back", second);
            master.Send(PlayerTags.PLAYER_PING_BACK, third.ID, race, "ping");
            ExpectOnlyAt(PlayerTags.PLAYER_PING_BACK, r => r.ReadUInt16() == third.ID && r.ReadUInt16() == race && r.ReadString() == "ping", third);
        }

        [Fact]
        public void VehicleEventsAreRebuiltForTheOthersAndHittenGoesToTheMaster()
        {
            object[] shoot = { (ushort)7, (ushort)8, (byte)9, 1f, 2f, 3f, 4f, 5f, 6f };
            // Sent as ID, six floats, event code, then the shoot values. The predicate expects ID,
            // event code, six floats, then the shoot values, so the relay must move the event code
            // ahead of the floats.
            second.Send(PlayerTags.PLAYER_EVENT, new object[] { second.ID, 10f, 11f, 12f, 13f, 14f, 15f, RaceEvents.VehicleEvents.SHOOT }.Concat(shoot).ToArray());
            // Each shoot value is read back by its own runtime type, so (ushort)7, (ushort)8,
            // (byte)9 and the six floats must arrive with those widths and in that order.
            Func<DarkRiftReader, bool> shootMatch = r => r.ReadUInt16() == second.ID && r.ReadUInt16() == RaceEvents.VehicleEvents.SHOOT
                && new[] { 10f, 11f, 12f, 13f, 14f, 15f }.All(v => r.ReadSingle() == v)
                && shoot.All(v => SerializeUtils.ReadArgument(r, v.GetType()).Equals(v));
            ExpectOnlyAt(PlayerTags.PLAYER_EVENT, shootMatch, master, third);

            third.Send(PlayerTags.PLAYER_EVENT, third.ID, 0f, 0f, 0f, 0f, 0f, 0f, RaceEvents.VehicleEvents.HITTEN, (byte)1, (ushort)2, (ushort)3, (ushort)4, 5f, (byte)6, 7f);
            // HITTEN goes only to the master. The check stops after the ID and the event code, so
            // the rest of the payload is not compared.
            ExpectOnlyAt(PlayerTags.PLAYER_EVENT, r => r.ReadUInt16() == third.ID && r.ReadUInt16() == RaceEvents.VehicleEvents.HITTEN, master);
        }

        [Fact]
        public void NarrationArgumentsAreRelayedInOrder()
        {
            foreach (ushort narration in RaceEvents.NARRATION_EVENT_ARGS.Keys)
            {
                Type[] types = RaceEvents.NARRATION_EVENT_ARGS[narration];
                // Each bool argument is true, and every other one is the ushort
                // narration*10+index. For example, narration 3 taking a ushort and then a bool
                // gives 30 and true.
                object[] arguments = types.Select((t, i) => t == typeof(bool) ? (object)true : (ushort)(narration * 10 + i)).ToArray();
                second.Send(RaceTags.PLAY_NARRATION, new object[] { second.ID, narration }.Concat(arguments).ToArray());
                ExpectOnlyAt(RaceTags.PLAY_NARRATION, r => r.ReadUInt16() == second.ID && r.ReadUInt16() == narration
                    && arguments.All(a => SerializeUtils.ReadArgument(r, a.GetType()).Equals(a)), master, third);
            }
        }

        [Fact]
        public void SpeakingIsRelayedToTheOtherRacePlayers()
        {
            third.Send(PlayerTags.PLAYER_SPEAKING, third.ID, "words");
            ExpectOnlyAt(PlayerTags.PLAYER_SPEAKING, r => r.ReadUInt16() == third.ID && r.ReadString() == "words", master, second);

            // Outside a race, the friends hear it, those in a race too.
            outsider.Send(PlayerTags.PLAYER_SPEAKING, outsider.ID, "lobby");
            // ExpectOnlyAt leaves out only outsider here, so all three racers must hear it and
            // outsider must not get its own message back.
            ExpectOnlyAt(PlayerTags.PLAYER_SPEAKING, r => r.ReadUInt16() == outsider.ID, master, second, third);
        }

        [Fact]
        public void PowerUpsAndWeaponsAreRelayedInAStartedRace()
        {
            second.Send(RaceTags.POWERUP_CREATE, second.ID, race, (ushort)4, (ushort)2, 1f, 2f, 3f);
            // Unlike the other relays here, POWERUP_CREATE also comes back to second, the sender.
            ExpectOnlyAt(RaceTags.POWERUP_CREATE, r => r.ReadUInt16() == second.ID && r.ReadUInt16() == race && r.ReadUInt16() == 4, master, second, third);
            second.Send(RaceTags.POWERUP_DESTROY, second.ID, race, (ushort)4);
            ExpectOnlyAt(RaceTags.POWERUP_DESTROY, r => r.ReadUInt16() == second.ID && r.ReadUInt16() == race, master, third);
            second.Send(RaceTags.WEAPON_DESTROY, second.ID, race, (ushort)5);
            ExpectOnlyAt(RaceTags.WEAPON_DESTROY, r => r.ReadUInt16() == second.ID && r.ReadUInt16() == race, master, third);
        }

        [Fact]
        public void DroneAndItemMessagesAreRelayedToTheOthers()
        {
            // Six tags share one payload shape (sender ID, race and a string), and each goes to
            // master and third.
            foreach (ushort tag in new[] { RaceTags.DRONE_INSTANTIATE, RaceTags.DRONE_DESTROY, RaceTags.DRONE_MOVE, RaceTags.DRONE_DROP_ITEM, RaceTags.POWER_UP_REMOVE, RaceTags.TRACK_ITEM_DESTROY })
            {
                second.Send(tag, second.ID, race, "item");
                ExpectOnlyAt(tag, r => r.ReadUInt16() == second.ID && r.ReadUInt16() == race && r.ReadString() == "item", master, third);
            }
        }

        [Fact]
        public void PowerUpCollectedReachesOnlyTheNamedPlayer()
        {
            // The third field names the recipient, so only third receives the message and neither
            // the master nor the sender does.
            second.Send(RaceTags.POWER_UP_COLLECTED, second.ID, race, third.ID);
            ExpectOnlyAt(RaceTags.POWER_UP_COLLECTED, r => r.ReadUInt16() == second.ID && r.ReadUInt16() == race && r.ReadUInt16() == third.ID, third);
        }
    }
}
