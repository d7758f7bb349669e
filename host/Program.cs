/*
 * Builds a loopback DarkRift server with four plug-ins, initializes every plug-in that is an
 * IPluginRunner, and drives their Update calls from one background thread. Start returns once that
 * thread runs, so Main must block; tests call Start(0) to get a free port.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading;
using DarkRift.Server;
using OverShootGeneralPlugin;
using VoicePlugin;

namespace OverShootHost
{
    /// <summary>
    /// The start: does the DarkRift server's part and no more. It opens the stand-in server on
    /// 127.0.0.1, loads the plug-ins, calls Initialize on each IPluginRunner, then Update every
    /// 100 ms while isInitialized is true, and runs until stopped.
    /// </summary>
    public static class Program
    {
        public const int DEFAULT_PORT = 4296;
        private const int UPDATE_INTERVAL = 100;

        public static DarkRiftServer Start(int port)
        {
            // The listener starts in this constructor, so with port 0 server.Port already reports
            // the chosen port.
            DarkRiftServer server = new DarkRiftServer(IPAddress.Loopback, port);
            server.LoadPlugin<RaceManager>();
            server.LoadPlugin<PlayerManager>();
            server.LoadPlugin<MessageManager>();
            server.LoadPlugin<VoiceServerPlugin>();
            Console.WriteLine("Plug-ins loaded: {0}", string.Join(", ", server.Plugins.Select(p => p.GetType().Name)));
            server.Start();
            Console.WriteLine("Server listening on 127.0.0.1:{0}", server.Port);

            IPluginRunner[] runners = server.Plugins.OfType<IPluginRunner>().ToArray();
            foreach (IPluginRunner runner in runners)
            {
                // Runs on the caller's thread, in load order, before any Update.
                runner.Initialize();
                Console.WriteLine("{0} initialized: {1}", runner.GetType().Name, runner.isInitialized());
            }
            new Thread(() =>
            {
                while (true)
                {
                    // isInitialized is asked again on each tick, so a runner that reports false is
                    // skipped until it reports true.
                    foreach (IPluginRunner runner in runners.Where(r => r.isInitialized()))
                    {
                        runner.Update();
                    }
                    Thread.Sleep(UPDATE_INTERVAL);
                }
            }) { IsBackground = true, Name = "Plug-in update" }.Start();
            return server;
        }

        public static void Main(string[] args)
        {
            // With no argument the port is 4296; a non-numeric argument makes int.Parse throw.
            Start(args.Length > 0 ? int.Parse(args[0]) : DEFAULT_PORT);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
