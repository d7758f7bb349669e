/*
 * Holds the settings for creating a race and sends them as a network message. Serialize writes
 * them after the base fields in the order RaceId, StartPosition, Casual, Repeated. Deserialize
 * reads them back in exactly that order, so any field added to one method has to go into the other
 * at the same position.
 */
using DarkRift;
using OverShootGeneralPlugin.Base;

namespace OverShootGeneralPlugin.GameEvents
{
    public class CreateRaceEvent : NetworkObject
    {
        public ushort RaceId { get; set; }
        public ushort StartPosition { get; set; }
        public bool Casual { get; set; }
        public bool Repeated { get; set; }

        public CreateRaceEvent() : base() { }
        public CreateRaceEvent(ushort ID, ushort raceId,ushort startPosition, bool casual, bool repeated) : base(ID)
        {
            this.ID = ID;
            this.RaceId = raceId;
            this.StartPosition = startPosition;
            this.Casual = casual;
            this.Repeated = repeated;
        }

        public override void Deserialize(DeserializeEvent e)
        {
            // The base part is read first because Serialize writes it before any of this class's
            // fields.
            base.Deserialize(e);
            this.RaceId = e.Reader.ReadUInt16();
            this.StartPosition = e.Reader.ReadUInt16();
            this.Casual = e.Reader.ReadBoolean();
            this.Repeated = e.Reader.ReadBoolean();
        }

        public override void Serialize(SerializeEvent e)
        {
            base.Serialize(e);
            e.Writer.Write(this.RaceId);
            e.Writer.Write(this.StartPosition);
            e.Writer.Write(this.Casual);
            e.Writer.Write(this.Repeated);
        }
    }
}
