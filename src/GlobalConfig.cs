using System;

namespace OverShootGeneralPlugin
{
    public sealed class GlobalConfig
    {
        public static bool IsLinux
        {
            get
            {
                // 4 is PlatformID.Unix, 6 is MacOSX, and 128 is the Unix value older Mono runtimes
                // report.
                int platform = (int)Environment.OSVersion.Platform;
                return platform == 4 || platform == 6 || platform == 128;
            }
        }

        public readonly static bool CHEAT_DETECTION = true;

    }
}
