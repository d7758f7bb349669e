/*
 * Sends a single MasterName string after the base fields. Serialize writes it and Deserialize
 * reads it at the same position.
 */
using DarkRift;
using OverShootGeneralPlugin.Base;

namespace OverShootGeneralPlugin.GameEvents
{
    public class MasterHostEvent : NetworkObject
    {
        public string MasterName { get; set; }

        public MasterHostEvent() : base() { }
        public MasterHostEvent(ushort ID, string masterName) : base(ID)
        {
            this.ID = ID;
            this.MasterName = masterName;
        }

        public override void Deserialize(DeserializeEvent e)
        {
            base.Deserialize(e);
            this.MasterName = e.Reader.ReadString();
        }

        public override void Serialize(SerializeEvent e)
        {
            base.Serialize(e);
            e.Writer.Write(this.MasterName);
        }
    }
}
