/*
 * Style codes as const ushorts; const values are copied into callers at compile time.
 */
using System;

namespace OverShootGeneralPlugin
{
    internal static class MessageStyles
    {
        public const UInt16 Default = 0;
        public const UInt16 Alert = 1;
        public const UInt16 Error = 2;
        public const UInt16 Sucess = 3;
    }
}
