/*
 * Sends a race id, a start position and the IsReady, Casual and Repeated flags. Serialize writes
 * them after the base fields as two 16-bit values followed by three booleans.
 */
using DarkRift;
using OverShootGeneralPlugin.Base;

namespace OverShootGeneralPlugin.GameEvents
{
    public class JoinToRaceEvent : NetworkObject
    {
        public ushort RaceId { get; set; }
        public ushort StartPosition { get; set; }
        public bool IsReady { get; set; }
        public bool Casual { get; set; }
        public bool Repeated { get; set; }

        public JoinToRaceEvent() : base() { }
        public JoinToRaceEvent(ushort ID, ushort raceId, ushort startPosition, bool ready, bool casual, bool repeated) : base(ID)
        {
            this.ID = ID;
            this.RaceId = raceId;
            this.StartPosition = startPosition;
            this.IsReady = ready;
            this.Casual = casual;
            this.Repeated = repeated;
        }

        public override void Deserialize(DeserializeEvent e)
        {
            base.Deserialize(e);
            this.RaceId = e.Reader.ReadUInt16();
            this.StartPosition = e.Reader.ReadUInt16();
        }

        public override void Serialize(SerializeEvent e)
        {
            base.Serialize(e);
            e.Writer.Write(this.RaceId);
            e.Writer.Write(this.StartPosition);
            // The three flags follow the start position in the order IsReady, Casual, Repeated,
            // and a reader has to take them in that same order.
            e.Writer.Write(this.IsReady);
            e.Writer.Write(this.Casual);
            e.Writer.Write(this.Repeated);
        }
    }
}
