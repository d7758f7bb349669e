/*
 * Sends a narration event code followed by any number of arguments of mixed types. Each argument
 * is written in order by SerializeUtils.WriteArgument.
 */
using OverShootGeneralPlugin.Base;
using OverShootGeneralPlugin.Utils;
using System;
using System.Collections.Generic;
using DarkRift;

namespace OverShootGeneralPlugin.GameEvents
{
    public class NarrationEvent : NetworkObject
    {
        public ushort Event { get; set; }
        /// <summary>
        /// Filled from the constructor's params array in the order given. With the parameterless
        /// constructor it stays empty.
        /// </summary>
        private List<Object> Arguments = new List<object>();

        public NarrationEvent() : base() { }
        public NarrationEvent(ushort ID, ushort eventType, params object[] arguments) : base(ID)
        {
            this.Event = eventType;
            foreach (object o in arguments)
                Arguments.Add(o);
        }

        public override void Deserialize(DeserializeEvent e)
        {
            base.Deserialize(e);
            this.Event = e.Reader.ReadUInt16();
        }

        public override void Serialize(SerializeEvent e)
        {
            base.Serialize(e);
            e.Writer.Write(this.Event);
            // No argument count is written, so the values follow the event code back to back, in
            // the order they were passed to the constructor.
            foreach(object o in Arguments)
                SerializeUtils.WriteArgument(e.Writer, o);
        }
    }
}
