/*
 * Reports time elapsed since the type captured its UTC start time, as float seconds or as whole
 * milliseconds.
 */
using System;

namespace OverShootGeneralPlugin.Utils
{
    public sealed class TimeUtils
    {
        private TimeUtils()
        {
        }

        private static DateTimeOffset startTime = DateTimeOffset.UtcNow;

        private const float MILLISECONDS_DIVISOR = 1000F;

        public static float NowInMillisecondsAsFloat()
        {
            // Divides by 1000, so the result is in seconds: 1500 ms elapsed returns 1.5.
            return Convert.ToSingle((DateTimeOffset.UtcNow - startTime).TotalMilliseconds / MILLISECONDS_DIVISOR);
        }

        public static long NowInMillisecondsAsInt()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - startTime.ToUnixTimeMilliseconds();
        }
    }
}
