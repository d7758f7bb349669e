/*
 * Sends a race id and a FakeName string after the base fields. Serialize and Deserialize use the
 * same order, so the id has to be read before the string.
 */
using DarkRift;
using OverShootGeneralPlugin.Base;

namespace OverShootGeneralPlugin.GameEvents
{
    public class RemoveFakeEvent : NetworkObject
    {
        public ushort RaceId { get; set; }
        public string FakeName { get; set; }

        public RemoveFakeEvent() : base() { }
        public RemoveFakeEvent(ushort ID, ushort raceId, string fakeName) : base(ID)
        {
            this.ID = ID;
            this.RaceId = raceId;
            this.FakeName = fakeName;
        }

        public override void Deserialize(DeserializeEvent e)
        {
            base.Deserialize(e);
            this.RaceId = e.Reader.ReadUInt16();
            this.FakeName = e.Reader.ReadString();
        }

        public override void Serialize(SerializeEvent e)
        {
            base.Serialize(e);
            e.Writer.Write(this.RaceId);
            e.Writer.Write(this.FakeName);
        }
    }

}
