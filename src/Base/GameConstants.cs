/*
 * Holds game limits and code ranges shared across the plugin as static readonly ushort values,
 * plus a table of vehicle colours. Static fields are initialised in textual order, which matters
 * for any value defined from another field.
 */
using System;

namespace OverShootGeneralPlugin.Base
{
    static class GameConstants
    {
        public static readonly UInt16 INITIAL_VEHICLE = 0;
        public static readonly UInt16 FINAL_VEHICLE = 10;
        public static readonly UInt16 FINAL_VEHICLE_FOR_NPC = 1;

        public static readonly UInt16 MIN_PLAYERS_PER_RACE = 2;
        public static readonly UInt16 MAX_PLAYERS_PER_RACE = 6;
        public static readonly UInt16 MAX_NPC_PER_RACE = 5;

        public static readonly UInt16 ID_OFFSET_AI_PLAYER = 32767;

        public static readonly UInt16 TOTAL_OF_SOUNDTRACKS = 18;
        public static readonly UInt16 TOTAL_OF_LEVELS = 9;
        public static readonly UInt16 TOTAL_OF_RACES = 14;

        public static readonly UInt16 LAST_CHARACTER_CODE = 18;
        public static readonly UInt16 LAST_CHARACTER_CODE_FOR_NPC = 6;
        /// <summary>
        /// The weapon pickers pass this to Random.Next as the exclusive upper bound, so they only
        /// produce codes 0 to 4.
        /// </summary>
        public static readonly UInt16 LAST_WEAPON_CODE = 5;
        /// <summary>
        /// Gets the value 1 from FINAL_VEHICLE_FOR_NPC only because that field is declared earlier;
        /// moved above it, this field would read 0.
        /// </summary>
        public static readonly UInt16 LAST_VEHICLE_CODE = FINAL_VEHICLE_FOR_NPC;

        /// <summary>
        /// Twelve 0xRRGGBB entries; readonly fixes only the array reference, so elements can still
        /// be overwritten at run time.
        /// </summary>
        public static readonly int[] AVAIABLE_VEHICLE_COLORS = new int[12] {
            0xffe300, //Yellow
            0xff0000, //Red
            0x00ff00, //Green
            0x0000ff, //Blue
            0x767676,
            0x000000, //Black
            0x00d5ff,
            0x7d3400,
            0xe000c2,
            0xff8900, //Orange Bright
            0x7700d4,
            0xffffff //White
        };
    }
}
