/*
 * Reports whether the host is Unix-like and holds a fixed cheat-detection switch.
 */
using System;

namespace OverShootGeneralPlugin
{
    public sealed class GlobalConfig
    {
        public static bool IsLinux
        {
            get
            {
                // 128 is the Unix value older Mono runtimes report.
                PlatformID platform = Environment.OSVersion.Platform;
                // macOS also counts, so IsLinux is true there too.
                return platform == PlatformID.Unix || platform == PlatformID.MacOSX || (int)platform == 128;
            }
        }

        public readonly static bool CHEAT_DETECTION = true;

    }
}
