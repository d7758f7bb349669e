/*
 * Gives the race message handlers lookup tables keyed by event code. VEHICLE_EVENT_ARGS and
 * NARRATION_EVENT_ARGS map each code to the ordered list of argument types that event carries.
 * VEHICLE_EVENT_DESTINATION maps each vehicle code to whether the event goes to everyone or only
 * to the master. The codes live in the nested classes, and the argument type lists are kept apart
 * from the codes.
 */
using System;
using System.Collections.Generic;

namespace OverShootGeneralPlugin.GameEvents
{
    static class RaceEvents
    {
        /// <summary>
        /// Every vehicle code from 1 to 6 has an entry. Looking up any other code with the indexer
        /// throws KeyNotFoundException.
        /// </summary>
        public static readonly Dictionary<ushort, Type[]> VEHICLE_EVENT_ARGS = new Dictionary<ushort, Type[]>()
        {
            { VehicleEvents.EXPLODE, VehicleEventArguments.EXPLODE_ARGS },
            { VehicleEvents.RESPAWN, VehicleEventArguments.RESPAWN_ARGS },
            { VehicleEvents.SHOOT, VehicleEventArguments.SHOOT_ARGS },
            { VehicleEvents.FINISH, VehicleEventArguments.FINISH_ARGS },
            { VehicleEvents.GIVEUP, VehicleEventArguments.GIVEUP_ARGS },
            { VehicleEvents.HITTEN, VehicleEventArguments.HITTEN_ARGS },
        };

        /// <summary>
        /// Every vehicle event goes to everyone except HITTEN, which goes only to the master. Both
        /// tables use the same six keys.
        /// </summary>
        public static readonly Dictionary<ushort, TargetEvent > VEHICLE_EVENT_DESTINATION = new Dictionary<ushort, TargetEvent>()
        {
            { VehicleEvents.EXPLODE, TargetEvent.Everyone },
            { VehicleEvents.RESPAWN, TargetEvent.Everyone },
            { VehicleEvents.SHOOT, TargetEvent.Everyone },
            { VehicleEvents.FINISH, TargetEvent.Everyone },
            { VehicleEvents.GIVEUP, TargetEvent.Everyone },
            { VehicleEvents.HITTEN, TargetEvent.Master },
        };

        /// <summary>
        /// Narration codes 1 to 5 overlap the vehicle codes numerically. A value such as 3 means
        /// SHOOT in the vehicle tables but CHARACTER_EVENT_PHRASE here, so the two sets of tables
        /// must not be mixed.
        /// </summary>
        public static readonly Dictionary<ushort, Type[]> NARRATION_EVENT_ARGS = new Dictionary<ushort, Type[]>()
        {
            { NarrationEvents.CHARACTER, NarrationEventArguments.CHARACTER_ARGS},
            { NarrationEvents.CHARACTER_EVENT, NarrationEventArguments.CHARACTER_EVENT_ARGS},
            { NarrationEvents.CHARACTER_EVENT_PHRASE, NarrationEventArguments.CHARACTER_EVENT_PHRASE_ARGS},
            { NarrationEvents.EVENT, NarrationEventArguments.EVENT_ARGS},
            { NarrationEvents.EVENT_PHRASE, NarrationEventArguments.EVENT_PHRASE_ARGS},
        };

        /// <summary>
        /// The codes are static readonly fields rather than constants. They are set when this
        /// nested type is first used, which happens before the dictionary initializers above read
        /// them.
        /// </summary>
        public sealed class VehicleEvents
        {
            public static readonly ushort EXPLODE = 1;
            public static readonly ushort RESPAWN = 2;
            public static readonly ushort SHOOT = 3;
            public static readonly ushort FINISH = 4;
            public static readonly ushort GIVEUP = 5;
            public static readonly ushort HITTEN = 6;
        }

        public sealed class NarrationEvents
        {
            public static readonly ushort CHARACTER = 1;
            public static readonly ushort CHARACTER_EVENT = 2;
            public static readonly ushort CHARACTER_EVENT_PHRASE = 3;
            public static readonly ushort EVENT = 4;
            public static readonly ushort EVENT_PHRASE = 5;
        }

        public sealed class VehicleEventArguments
        {
            public static readonly Type[] EXPLODE_ARGS = new Type[] {};
            /// <summary>
            /// Six floats, with no other types.
            /// </summary>
            public static readonly Type[] RESPAWN_ARGS = new Type[] { typeof(float), typeof(float), typeof(float), typeof(float), typeof(float), typeof(float) };
            /// <summary>
            /// Two ushorts and a byte, followed by six floats: nine values in total.
            /// </summary>
            public static readonly Type[] SHOOT_ARGS = new Type[] { typeof(ushort), typeof(ushort), typeof(byte), typeof(float), typeof(float), typeof(float), typeof(float), typeof(float), typeof(float) };
            public static readonly Type[] FINISH_ARGS = new Type[] { };
            public static readonly Type[] GIVEUP_ARGS = new Type[] { };
            /// <summary>
            /// Seven values in this order: byte, three ushorts, float, byte, float.
            /// </summary>
            public static readonly Type[] HITTEN_ARGS = new Type[] { typeof(byte), typeof(ushort), typeof(ushort), typeof(ushort), typeof(float), typeof(byte), typeof(float) };
        }
        
        public sealed class NarrationEventArguments
        {
            /// <summary>
            /// Every narration argument list ends with a bool, and the ushorts before it differ
            /// only in how many there are, from one to three.
            /// </summary>
            public static readonly Type[] CHARACTER_ARGS = new Type[] { typeof(ushort), typeof(bool) };
            public static readonly Type[] CHARACTER_EVENT_ARGS = new Type[] { typeof(ushort), typeof(ushort), typeof(bool) };
            public static readonly Type[] CHARACTER_EVENT_PHRASE_ARGS = new Type[] { typeof(ushort), typeof(ushort), typeof(ushort), typeof(bool) };
            public static readonly Type[] EVENT_ARGS = new Type[] { typeof(ushort), typeof(bool) };
            public static readonly Type[] EVENT_PHRASE_ARGS = new Type[] { typeof(ushort), typeof(ushort), typeof(bool) };
        }

        /// <summary>
        /// Destination used by VEHICLE_EVENT_DESTINATION. Everyone is the default value, 0.
        /// </summary>
        public enum TargetEvent
        {
            Everyone,
            Master
        }
    }
}
