/*
 * Sends a race id and a UserHost string after the base fields, written and read in that order.
 */
using DarkRift;
using OverShootGeneralPlugin.Base;

namespace OverShootGeneralPlugin.GameEvents
{
    public class InvitationToRace : NetworkObject
    {
        public ushort RaceId { get; set; }
        public string UserHost { get; set; }

        public InvitationToRace() : base() { }
        public InvitationToRace(ushort ID, ushort raceId, string userHost) : base(ID)
        {
            this.ID = ID;
            this.RaceId = raceId;
            this.UserHost = userHost;
        }

        public override void Deserialize(DeserializeEvent e)
        {
            base.Deserialize(e);
            this.RaceId = e.Reader.ReadUInt16();
            // The string comes after the 16-bit race id, so the id has to be read first to reach
            // it.
            this.UserHost = e.Reader.ReadString();
        }

        public override void Serialize(SerializeEvent e)
        {
            base.Serialize(e);
            e.Writer.Write(this.RaceId);
            e.Writer.Write(this.UserHost);
        }
    }
}
