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
                Assert.InRange((long)a.StartTime, System.DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 600, System.DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            }
        }

        [Fact]
        public void IdentifyEchoesAndMakesIdentifiedPlayersFriends()
        {
            using (TestClient a = new TestClient(fixture).Identify("ana"))
            using (TestClient b = new TestClient(fixture))
            {
                b.Identify("bob");
                b.Expect(PlayerTags.IDENTIFY, r => r.ReadUInt16() == a.ID && r.ReadString() == "pf-ana" && r.ReadString() == "ana");
                a.Expect(PlayerTags.IDENTIFY, r => r.ReadUInt16() == b.ID && r.ReadString() == "pf-bob" && r.ReadString() == "bob");
            }
        }

        [Fact]
        public void AMessageBeforeIdentifyDisconnectsTheClient()
        {
            using (TestClient a = new TestClient(fixture))
            {
                a.Send(PlayerTags.HEARTHBEAT, w => { });
                Assert.True(a.WaitDisconnected());
            }
        }
    }
}
