using System;
using DarkRift.Server;
using Xunit;

namespace OverShootGeneralPlugin.Tests
{
    /// <summary>
    /// One server for all tests, wired as host/ wires it, with the check-IP stand-in as its proxy:
    /// the managers are singletons.
    /// </summary>
    public class ServerFixture
    {
        public DarkRiftServer Server { get; }

        public ServerFixture()
        {
            Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + CheckIp.CheckIpServer.Start(0));
            Server = OverShootHost.Program.Start(0);
        }
    }

    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }
}
