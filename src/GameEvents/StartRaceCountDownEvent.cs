/*
 * Starts a race countdown. It sends the race id, the delay before the start and a Repeated flag
 * after the base fields, in that order.
 */
using DarkRift;
using OverShootGeneralPlugin.Base;

namespace OverShootGeneralPlugin.GameEvents
{
    public class StartRaceCountDownEvent : NetworkObject
    {
        public ushort RaceId { get; set; }
        /// <summary>
        /// Unlike the 16-bit values in the other race messages, the delay is a float, written as
        /// four bytes by Write(float) and read back with ReadSingle.
        /// </summary>
        public float Delay { get; set; }
        public bool Repeated { get; set; }

        public StartRaceCountDownEvent() : base() { }
        public StartRaceCountDownEvent(ushort ID, ushort raceId, float delayToStart, bool repeated) : base(ID)
        {
            this.ID = ID;
            this.RaceId = raceId;
            this.Delay = delayToStart;
            this.Repeated = repeated;
        }

        public override void Deserialize(DeserializeEvent e)
        {
            base.Deserialize(e);
            this.RaceId = e.Reader.ReadUInt16();
            // Reading the delay with anything other than ReadSingle would shift the Repeated read
            // that follows it.
            this.Delay = e.Reader.ReadSingle();
            this.Repeated = e.Reader.ReadBoolean();
        }

        public override void Serialize(SerializeEvent e)
        {
            base.Serialize(e);
            e.Writer.Write(this.RaceId);
            e.Writer.Write(this.Delay);
            e.Writer.Write(this.Repeated);
        }
    }
}
