/*
 * Sends a StartTime value as an unsigned 64-bit integer after the base fields. Serialize writes it
 * and Deserialize reads it at the same position.
 */
using DarkRift;
using OverShootGeneralPlugin.Base;

namespace OverShootGeneralPlugin.GameEvents
{
    public class PlayerConnectEvent : NetworkObject
    {
        public ulong StartTime { get; set; }

        public PlayerConnectEvent() : base() { }
        public PlayerConnectEvent(ushort ID, ulong startTime) : base(ID)
        {
            this.ID = ID;
            this.StartTime = startTime;
        }

        public override void Deserialize(DeserializeEvent e)
        {
            base.Deserialize(e);
            StartTime = e.Reader.ReadUInt64();
        }

        public override void Serialize(SerializeEvent e)
        {
            base.Serialize(e);
            e.Writer.Write(StartTime);
        }
    }
}
