/*
 * Sends a race id after the base fields. Result and Message can be set on the object, but
 * Serialize and Deserialize handle only RaceId, so those two values never go over the wire.
 */
using DarkRift;
using OverShootGeneralPlugin.Base;

namespace OverShootGeneralPlugin.GameEvents
{
    public class ForcedLeaveRaceEvent : NetworkObject
    {
        public ushort RaceId { get; set; }
        public bool Result { get; set; }
        public string Message { get; set; }

        public ForcedLeaveRaceEvent() : base() { }
        public ForcedLeaveRaceEvent(ushort ID, ushort raceId) : base(ID)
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
