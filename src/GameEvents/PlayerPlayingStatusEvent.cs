/*
 * Sends a single Status boolean after the base fields. Serialize is declared before Deserialize,
 * but both handle the base part first and then Status.
 */
using DarkRift;
using OverShootGeneralPlugin.Base;

namespace OverShootGeneralPlugin.GameEvents
{
    public class PlayerPlayingStatusEvent : NetworkObject
    {
        public bool Status { get; set; }

        public PlayerPlayingStatusEvent() : base() { }
        public PlayerPlayingStatusEvent(ushort ID, bool status) : base(ID)
        {
            this.ID = ID;
            this.Status = status;
        }

        public override void Serialize(SerializeEvent e)
        {
            base.Serialize(e);
            e.Writer.Write(this.Status);
        }

        public override void Deserialize(DeserializeEvent e)
        {
            base.Deserialize(e);
            this.Status = e.Reader.ReadBoolean();
        }
    }
}
