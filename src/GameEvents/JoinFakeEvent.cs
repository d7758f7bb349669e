/*
 * Sends a race id, a character number and a FakeName string after the base fields. Serialize and
 * Deserialize use the same order: two 16-bit values, then the string.
 */
using DarkRift;
using OverShootGeneralPlugin.Base;

namespace OverShootGeneralPlugin.GameEvents
{
    public class JoinFakeEvent : NetworkObject
    {
        public ushort RaceId { get; set; }
        public ushort Character { get; set; }
        public string FakeName { get; set; }

        public JoinFakeEvent() : base() { }
        public JoinFakeEvent(ushort ID, ushort raceId, ushort character, string fakeName) : base(ID)
        {
            this.ID = ID;
            this.RaceId = raceId;
            this.Character = character;
            this.FakeName = fakeName;
        }

        public override void Deserialize(DeserializeEvent e)
        {
            base.Deserialize(e);
            // The order RaceId, Character, FakeName must match Serialize exactly. Swapping the two
            // ushort reads would silently swap the values, because both have the same size.
            this.RaceId = e.Reader.ReadUInt16();
            this.Character = e.Reader.ReadUInt16();
            this.FakeName = e.Reader.ReadString();
        }

        public override void Serialize(SerializeEvent e)
        {
            base.Serialize(e);
            e.Writer.Write(this.RaceId);
            e.Writer.Write(this.Character);
            e.Writer.Write(this.FakeName);
        }
    }

}
