/*
 * Drives the lobby side of the server through connected test clients: connecting, identifying,
 * heartbeats and pings, chat, muting, voice relay, friend updates, server lists and disconnection.
 * Most tests open clients in using blocks, send tagged messages and check each reply by reading
 * its fields in order inside a predicate, or check that no such message arrives. All clients share
 * one server and its player and race managers through the collection fixture. For that reason,
 * most tests that create a race leave it at the end, and checks on server state come after a Sync.
 */
using System.Linq;
using DarkRift;
using Xunit;
using static OverShootGeneralPlugin.GameEvents.GameTags;

namespace OverShootGeneralPlugin.Tests
{
    [Collection("server")]
    public class LobbyTests
    {
        private readonly ServerFixture fixture;

        public LobbyTests(ServerFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void StartInitializesRaceManagerWithTheCheckIpAddress()
        {
            Assert.True(RaceManager.Instance().isInitialized());
            Assert.Equal("127.0.0.1", RaceManager.Instance().GetIPAddress());
        }

        [Fact]
        public void ConnectGivesTheClientItsIdAndTheServerStartTime()
        {
            using (TestClient a = new TestClient(fixture))
            using (TestClient b = new TestClient(fixture))
            {
                Assert.NotEqual(a.ID, b.ID);
                Assert.Equal(a.StartTime, b.StartTime);
                // Start time is in Unix seconds and must fall within the last 600, so the server
                // started at most ten minutes before this check; both clients must see the same
                // value.
                Assert.InRange((long)a.StartTime, System.DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 600, System.DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            }
        }

        [Fact]
        public void IdentifyEchoesAndMakesIdentifiedPlayersFriends()
        {
            // The expected "pf-ana" and "pf-bob" show that the one-argument Identify uses "pf-"
            // plus the name as the prefixed id.
            using (TestClient a = new TestClient(fixture).Identify("ana"))
            using (TestClient b = new TestClient(fixture))
            {
                // b identifies only after a has. Each then receives the other's IDENTIFY with id,
                // prefixed id and name, which is how the friendship shows up on the wire.
                b.Identify("bob");
                b.Expect(PlayerTags.IDENTIFY, r => r.ReadUInt16() == a.ID && r.ReadString() == "pf-ana" && r.ReadString() == "ana");
                a.Expect(PlayerTags.IDENTIFY, r => r.ReadUInt16() == b.ID && r.ReadString() == "pf-bob" && r.ReadString() == "bob");
            }
        }

        [Fact]
        public void AMessageBeforeIdentifyDisconnectsTheClient()
        {
            // The client has connected but not identified, so its first message is expected to end
            // the connection.
            using (TestClient a = new TestClient(fixture))
            {
                a.Send(PlayerTags.HEARTHBEAT);
                Assert.True(a.WaitDisconnected());
            }
        }
        [Fact]
        public void SecondConnectionWithTheSamePlayfabIdTakesTheOldOnesPlaceAndRaceSlot()
        {
            // Both clients identify with the same prefixed id, so the second identify takes over
            // the first player's place, including its slot in the race a created.
            using (TestClient a = new TestClient(fixture).Identify("anna", "pf-same"))
            using (TestClient again = new TestClient(fixture))
            {
                ushort race = a.CreateRace();
                again.Identify("anna", "pf-same");
                Assert.True(RaceManager.Instance().LocateRace(race).InRace(PlayerManager.Instance().LocatePlayer(again.ID).Client));
                // The displaced first connection is cut off as soon as it sends anything.
                a.Send(PlayerTags.HEARTHBEAT);
                Assert.True(a.WaitDisconnected());
                // again now holds the race slot, so again is the one that leaves to remove the
                // race.
                again.Send(PlayerTags.LEAVERACE, again.ID, race);
            }
        }

        [Fact]
        public void HeartbeatAndPingsAreEchoed()
        {
            using (TestClient a = new TestClient(fixture).Identify("hearty"))
            {
                a.Send(PlayerTags.HEARTHBEAT);
                a.Expect(PlayerTags.HEARTHBEAT);
                a.Send(PlayerTags.PING, a.ID, (ushort)1);
                a.Expect(PlayerTags.PING, r => r.ReadUInt16() == a.ID && r.ReadUInt16() == 1);
                a.Send(PlayerTags.PING_RACE, a.ID, (ushort)0);
                a.Expect(PlayerTags.PING_RACE, r => r.ReadUInt16() == a.ID && r.ReadUInt16() == 0);
            }
        }

        [Fact]
        public void ChatOnChannelZeroReachesEveryConnectedPlayer()
        {
            using (TestClient a = new TestClient(fixture).Identify("talker"))
            using (TestClient b = new TestClient(fixture).Identify("listener"))
            {
                // Channel 0 with an empty target name goes to every connected player, the sender
                // included, with all five fields unchanged.
                a.Send(PlayerTags.CHAT_TEXT_MESSAGE, a.ID, (byte)0, "", "talker", "hello all");
                foreach (TestClient c in new[] { a, b })
                {
                    c.Expect(PlayerTags.CHAT_TEXT_MESSAGE, r => r.ReadUInt16() == a.ID && r.ReadByte() == 0 && r.ReadString() == "" && r.ReadString() == "talker" && r.ReadString() == "hello all");
                }
            }
        }

        [Fact]
        public void PrivateChatReachesTheTwoNamedPlayersAndNobodyElse()
        {
            using (TestClient a = new TestClient(fixture).Identify("whisperer"))
            using (TestClient b = new TestClient(fixture).Identify("confidant"))
            using (TestClient c = new TestClient(fixture).Identify("outsider"))
            {
                // Channel 2 names "confidant" as target and "whisperer" as sender, and both named
                // players get the message while c gets none. The last test in this class shows
                // that the sender's copy follows the name field, not the sending connection.
                a.Send(PlayerTags.CHAT_TEXT_MESSAGE, a.ID, (byte)2, "confidant", "whisperer", "psst");
                a.Expect(PlayerTags.CHAT_TEXT_MESSAGE);
                b.Expect(PlayerTags.CHAT_TEXT_MESSAGE, r => r.ReadUInt16() == a.ID && r.ReadByte() == 2 && r.ReadString() == "confidant");
                c.ExpectNone(PlayerTags.CHAT_TEXT_MESSAGE);
            }
        }

        [Fact]
        public void MuteIsAnsweredWithTheMuteStatus()
        {
            using (TestClient a = new TestClient(fixture).Identify("muter"))
            using (TestClient b = new TestClient(fixture).Identify("noisy"))
            {
                a.Send(PlayerTags.PLAYER_MUTE_STATUS, a.ID, b.ID, true);
                a.Expect(PlayerTags.PLAYER_MUTE_STATUS, r => r.ReadUInt16() == a.ID && r.ReadUInt16() == b.ID && r.ReadBoolean());
            }
        }

        [Fact]
        public void VoiceFollowsMuteAndVoiceMode()
        {
            using (TestClient a = new TestClient(fixture).Identify("singer"))
            using (TestClient b = new TestClient(fixture).Identify("hearer"))
            {
                // Steps through voice filtering. Voice reaches b in the lobby, stops while b mutes
                // a and returns after the unmute. It stops again under voice mode 3, and under
                // mode 1 it reaches b only once both players are in the same race.
                a.Send(VoicePlugin.VoiceServerPlugin.VOICE_DATA, "lobby");
                b.Expect(VoicePlugin.VoiceServerPlugin.VOICE_DATA, r => r.ReadString() == "lobby");

                b.Send(PlayerTags.PLAYER_MUTE_STATUS, b.ID, a.ID, true);
                b.Expect(PlayerTags.PLAYER_MUTE_STATUS);
                a.Send(VoicePlugin.VoiceServerPlugin.VOICE_DATA, "muted");
                b.ExpectNone(VoicePlugin.VoiceServerPlugin.VOICE_DATA);
                b.Send(PlayerTags.PLAYER_MUTE_STATUS, b.ID, a.ID, false);
                b.Expect(PlayerTags.PLAYER_MUTE_STATUS);
                a.Send(VoicePlugin.VoiceServerPlugin.VOICE_DATA, "unmuted");
                b.Expect(VoicePlugin.VoiceServerPlugin.VOICE_DATA, r => r.ReadString() == "unmuted");

                b.Send(PlayerTags.PLAYER_VOICE_MODE, b.ID, (ushort)3);
                // Sync sits between the mode change and a's packet, so b's expectation is checked
                // against the new mode.
                b.Sync();
                a.Send(VoicePlugin.VoiceServerPlugin.VOICE_DATA, "mode muted");
                b.ExpectNone(VoicePlugin.VoiceServerPlugin.VOICE_DATA);

                b.Send(PlayerTags.PLAYER_VOICE_MODE, b.ID, (ushort)1);
                b.Sync();
                a.Send(VoicePlugin.VoiceServerPlugin.VOICE_DATA, "other races");
                b.ExpectNone(VoicePlugin.VoiceServerPlugin.VOICE_DATA);
                ushort race = a.CreateRace();
                b.JoinRace(race);
                a.Send(VoicePlugin.VoiceServerPlugin.VOICE_DATA, "same race");
                b.Expect(VoicePlugin.VoiceServerPlugin.VOICE_DATA, r => r.ReadString() == "same race");
                // b leaves first, and a's own LEAVERACE reply confirms that the race was left
                // before the clients are disposed.
                b.Send(PlayerTags.LEAVERACE, b.ID, race);
                a.Send(PlayerTags.LEAVERACE, a.ID, race);
                a.Expect(PlayerTags.LEAVERACE, r => r.ReadUInt16() == a.ID);
            }
        }

        [Fact]
        public void FriendsListSendsTheMutualFriendsIdentifyAgain()
        {
            using (TestClient a = new TestClient(fixture).Identify("asker"))
            using (TestClient b = new TestClient(fixture).Identify("friend"))
            {
                // This match consumes the IDENTIFY sent when b identified, so the next expectation
                // can only match the one sent in reply to FRIENDS_LIST.
                a.Expect(PlayerTags.IDENTIFY, r => r.ReadUInt16() == b.ID);
                a.Send(PlayerTags.FRIENDS_LIST, a.ID);
                a.Expect(PlayerTags.IDENTIFY, r => r.ReadUInt16() == b.ID && r.ReadString() == "pf-friend");
            }
        }

        [Fact]
        public void FriendsRefreshGivesOneListOrOneResponsePerFriend()
        {
            using (TestClient a = new TestClient(fixture).Identify("refresher"))
            using (TestClient b = new TestClient(fixture).Identify("friend-one"))
            using (TestClient c = new TestClient(fixture).Identify("friend-two"))
            {
                // Friends are read straight from the server's player object. The order of this
                // array is the order the list reply must follow.
                ushort[] friends = PlayerManager.Instance().LocatePlayer(a.ID).GetFriends().Select(f => f.ID).ToArray();
                Assert.Contains(b.ID, friends);
                Assert.Contains(c.ID, friends);

                // With true, the server sends one PLAYER_UPDATE_LIST: a's id, the friend count,
                // then each friend id. All reads the ids in turn, so for friends {5, 7} it reads 5
                // then 7 and fails at the first mismatch.
                a.Send(MatchTags.PLAYER_UPDATE_REQUEST, a.ID, true);
                a.Expect(MatchTags.PLAYER_UPDATE_LIST, r => r.ReadUInt16() == a.ID && r.ReadUInt16() == friends.Length
                    && friends.All(f => r.ReadUInt16() == f));
                a.ExpectNone(MatchTags.PLAYER_UPDATE_RESPONSE);

                // With false, the server sends one PLAYER_UPDATE_RESPONSE per friend, each
                // carrying that friend's id, and no list.
                a.Send(MatchTags.PLAYER_UPDATE_REQUEST, a.ID, false);
                foreach (ushort friend in friends)
                {
                    a.Expect(MatchTags.PLAYER_UPDATE_RESPONSE, r => r.ReadUInt16() == friend);
                }
                a.ExpectNone(MatchTags.PLAYER_UPDATE_LIST);
            }
        }

        [Fact]
        public void ServerListIsStoredOnThePlayer()
        {
            using (TestClient a = new TestClient(fixture).Identify("pinger"))
            {
                // Two entries follow a's id, for server ids 1 and 2. Both must be stored on the
                // player, and server 2 must be chosen as best. Sync lets the server handle the
                // message before its state is read directly.
                a.Send(PlayerTags.PLAYER_SERVER_LIST, a.ID, (byte)2, (byte)1, true, (ushort)40, (byte)2, true, (ushort)20);
                a.Sync();
                GameObjects.RemoteNetworkPlayer player = PlayerManager.Instance().LocatePlayer(a.ID);
                Assert.Equal(new byte[] { 1, 2 }, player.GetServers().Select(s => s.ServerID).OrderBy(id => id));
                Assert.Equal(2, player.GetBestServer().ServerID);
            }
        }

        [Fact]
        public void DisconnectTellsTheFriends()
        {
            using (TestClient a = new TestClient(fixture).Identify("stayer"))
            using (TestClient b = new TestClient(fixture).Identify("leaver"))
            {
                // Disposing b drops its connection, and a, as b's friend, must be told b's id.
                b.Dispose();
                a.Expect(PlayerTags.DISCONNECT, r => r.ReadUInt16() == b.ID);
            }
        }

        [Fact]
        public void DisconnectInARaceHandsOnTheMasterOrFinishesTheRace()
        {
            using (TestClient a = new TestClient(fixture).Identify("master"))
            using (TestClient b = new TestClient(fixture).Identify("next"))
            using (TestClient c = new TestClient(fixture).Identify("third"))
            {
                ushort race = a.CreateRace();
                b.JoinRace(race);
                c.JoinRace(race);
                // The successor is the first player other than a in the race's player collection,
                // so the test reads that order from the server instead of assuming b.
                ushort next = RaceManager.Instance().LocateRace(race).GetPlayers().Values.First(p => p.ID != a.ID).ID;
                TestClient nextMaster = next == b.ID ? b : c;
                a.Dispose();
                // The successor alone gets MASTER with true, and each remaining player gets
                // UPDATE_MASTER_HOST with its own id and the new master's name.
                nextMaster.Expect(PlayerTags.MASTER, r => r.ReadUInt16() == next && r.ReadBoolean());
                foreach (TestClient x in new[] { b, c })
                {
                    x.Expect(PlayerTags.UPDATE_MASTER_HOST, r => r.ReadUInt16() == x.ID && r.ReadString() == (next == b.ID ? "next" : "third"));
                }

                TestClient other = nextMaster == b ? c : b;
                // With only the master left, it gets LEAVE_RACE_IMMEDIATE and the race is removed.
                // The wait for this reply is raised to 12000.
                other.Dispose();
                nextMaster.Expect(PlayerTags.LEAVE_RACE_IMMEDIATE, r => r.ReadUInt16() == next && r.ReadUInt16() == race, 12000);
                TestClient.AssertRaceGone(race);
            }
        }

        [Fact]
        public void ForceDisconnectionIsIgnoredOnAnIndividualServer()
        {
            using (TestClient a = new TestClient(fixture).Identify("forced"))
            {
                // The player asks for its own forced disconnection, and its connection must stay
                // open.
                a.Send(PlayerTags.FORCE_DISCONNECTION, a.ID);
                a.Sync();
                Assert.True(a.Connected);
            }
        }

        [Fact]
        public void ASecondPlayerWithTheSameNameIsToldApart()
        {
            using (TestClient a = new TestClient(fixture).Identify("twin"))
            using (TestClient b = new TestClient(fixture))
            {
                // Identifies b by hand with a name that is already taken. The echo renames b to
                // "twin_1".
                b.Send(PlayerTags.IDENTIFY, b.ID, "pf-twin-2", "twin", (ushort)3, (ushort)4, (ushort)5, (ushort)1, (ushort)2, 0.5f, 0.25f, 1f, (ushort)0);
                b.Expect(PlayerTags.IDENTIFY, r => r.ReadUInt16() == b.ID && r.ReadString() == "pf-twin-2" && r.ReadString() == "twin_1");
                b.Sync();
                // Private chat to "twin_1" reaches b. The sender name "nobody" matches no one, so
                // a, unlike in the private chat test above, gets no copy.
                a.Send(PlayerTags.CHAT_TEXT_MESSAGE, a.ID, (byte)2, "twin_1", "nobody", "which twin");
                b.Expect(PlayerTags.CHAT_TEXT_MESSAGE, r => r.ReadUInt16() == a.ID && r.ReadByte() == 2 && r.ReadString() == "twin_1");
                a.ExpectNone(PlayerTags.CHAT_TEXT_MESSAGE);
            }
        }
    }
}
