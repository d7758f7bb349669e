/*
 * Sends a race id and a countdown delay, both unsigned 16-bit values. They are written after the
 * base fields and read back in the same order.
 */
using DarkRift;
using OverShootGeneralPlugin.Base;

namespace OverShootGeneralPlugin.GameEvents
{
    public class FinishRaceCountDownEvent : NetworkObject
    {
        public ushort RaceId { get; set; }
        public ushort CountDownDelay { get; set; }

        public FinishRaceCountDownEvent() : base() { }
        public FinishRaceCountDownEvent(ushort ID, ushort raceId, ushort delay) : base(ID)
        {
            this.ID = ID;
            this.RaceId = raceId;
            this.CountDownDelay = delay;
        }

        public override void Deserialize(DeserializeEvent e)
        {
            // The base fields come first here, matching the order in which Serialize writes them.
            base.Deserialize(e);
            this.RaceId = e.Reader.ReadUInt16();
            this.CountDownDelay = e.Reader.ReadUInt16();
        }

        public override void Serialize(SerializeEvent e)
        {
            base.Serialize(e);
            e.Writer.Write(this.RaceId);
            e.Writer.Write(this.CountDownDelay);
        }
    }
}
