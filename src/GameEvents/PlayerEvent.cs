/*
 * Sends a player event made of the inherited ID, an event code, a position and a rotation,
 * followed by any extra arguments. The constructor copies its params arguments into a list.
 * Serialize then appends each argument through SerializeUtils.WriteArgument after the fixed
 * fields.
 */
using DarkRift;
using OverShootGeneralPlugin.Base;
using OverShootGeneralPlugin.Utils;
using System;
using System.Collections.Generic;

namespace OverShootGeneralPlugin.GameEvents
{
    public class PlayerEvent : NetworkObject
    {
        public UInt16 Event
        {
            get;
            set;
        }
        public Vector3Network Position
        {
            get;
            set;
        }
        public Vector3Network Rotation
        {
            get;
            set;
        }

        /// <summary>
        /// Filled only by the constructor; the parameterless constructor leaves it empty, so such
        /// events serialize no arguments.
        /// </summary>
        List<Object> Arguments = new List<object>();

        public PlayerEvent()
        {

        }
        public PlayerEvent(UInt16 ID, Vector3Network position, Vector3Network rotation, UInt16 eventType, params Object[] arguments) : base(ID)
        {
            this.Event = eventType;
            this.Position = position;
            this.Rotation = rotation;

            // Called with no extra arguments, params supplies an empty array and nothing is added;
            // an explicit null array would throw here.
            foreach(object arg in arguments)
                Arguments.Add(arg);
        }

        public override void Deserialize(DeserializeEvent e)
        {
            base.Deserialize(e);
            Event = e.Reader.ReadUInt16();
            Position = e.Reader.ReadSerializable<Vector3Network>();
            Rotation = e.Reader.ReadSerializable<Vector3Network>();
        }

        public override void Serialize(SerializeEvent e)
        {
            base.Serialize(e);
            e.Writer.Write(Event);
            e.Writer.Write(Position);
            e.Writer.Write(Rotation);

            foreach(object arg in Arguments)
                SerializeUtils.WriteArgument(e.Writer, arg);
        }
    }
}
