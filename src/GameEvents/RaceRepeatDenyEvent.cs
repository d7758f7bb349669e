/*
 * Sends a single race id after the base fields. Serialize writes it and Deserialize reads it at
 * the same position.
 */
using DarkRift;
using OverShootGeneralPlugin.Base;

namespace OverShootGeneralPlugin.GameEvents
{
    public class RaceRepeatDenyEvent : NetworkObject
    {
        public ushort RaceId { get; set; }

        public RaceRepeatDenyEvent() : base() { }
        public RaceRepeatDenyEvent(ushort ID, ushort raceId) : base(ID)
        {
            this.ID = ID;
            this.RaceId = raceId;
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
        }
    }
}
