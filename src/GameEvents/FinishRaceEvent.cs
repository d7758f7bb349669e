/*
 * Sends a race id followed by a sequence of colocation values, which the constructor collects into
 * a private list.
 */
using System.Collections.Generic;
using DarkRift;
using OverShootGeneralPlugin.Base;

namespace OverShootGeneralPlugin.GameEvents
{
    public class FinishRaceEvent : NetworkObject
    {
        public ushort RaceId { get; set; }
        /// <summary>
        /// Only the argument constructor fills this list. With the parameterless constructor it
        /// stays empty.
        /// </summary>
        private List<ushort> Colocations = new List<ushort>();

        public FinishRaceEvent() : base() { }
        public FinishRaceEvent(ushort ID, ushort raceId, params ushort [] colocations) : base(ID)
        {
            this.ID = ID;
            this.RaceId = raceId;
            // The params array is copied value by value, so later changes to the caller's array do
            // not reach the message.
            foreach(ushort coloc in colocations)
                Colocations.Add(coloc);
        }

        public override void Deserialize(DeserializeEvent e)
        {
            base.Deserialize(e);
            this.RaceId = e.Reader.ReadUInt16();
        }

        public override void Serialize(SerializeEvent e)
        {
            base.Serialize(e);
            e.Writer.Write(this.RaceId);
            // No count is written before the values. A call with no colocations therefore writes
            // only the race id after the base part.
            foreach (ushort i in Colocations)
                e.Writer.Write(i);
        }
    }
}
