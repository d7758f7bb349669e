/*
 * Network message that carries the ID of a race whose countdown is being cancelled. Serialize
 * writes RaceId after the base NetworkObject fields, and Deserialize reads them back in that same
 * order, so both methods must change together.
 */
using DarkRift;
using OverShootGeneralPlugin.Base;

namespace OverShootGeneralPlugin.GameEvents
{
    public class CancelRaceCountDownEvent : NetworkObject
    {
        public ushort RaceId { get; set; }


        public CancelRaceCountDownEvent() { }

        public CancelRaceCountDownEvent(ushort ID, ushort raceId) : base(ID)
        {
            this.ID = ID;
            this.RaceId = raceId;
        }

        public override void Deserialize(DeserializeEvent e)
        {
            base.Deserialize(e);
            RaceId = e.Reader.ReadUInt16();
        }

        public override void Serialize(SerializeEvent e)
        {
            base.Serialize(e);
            e.Writer.Write(RaceId);
        }
    }
}
