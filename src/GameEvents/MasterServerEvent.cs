/*
 * Sends a single IsMaster boolean after the base fields. Serialize writes it and Deserialize reads
 * it at the same position.
 */
using DarkRift;
using OverShootGeneralPlugin.Base;

namespace OverShootGeneralPlugin.GameEvents
{
    public class MasterServerEvent : NetworkObject
    {
        public bool IsMaster { get; set; }

        public MasterServerEvent() : base() { }

        public MasterServerEvent(ushort ID, bool master) : base(ID)
        {
            this.ID = ID;
            this.IsMaster = master;
        }

        public override void Deserialize(DeserializeEvent e)
        {
            base.Deserialize(e);
            this.IsMaster = e.Reader.ReadBoolean();
        }

        public override void Serialize(SerializeEvent e)
        {
            base.Serialize(e);
            e.Writer.Write(this.IsMaster);
        }
    }

    
}
