/*
 * Has no fields of its own. Serialize and Deserialize only hand off to the base, so the message
 * holds just the base part.
 */
using DarkRift;
using OverShootGeneralPlugin.Base;

namespace OverShootGeneralPlugin.GameEvents
{
    public class PlayerDisconnectedEvent : NetworkObject
    {
        public PlayerDisconnectedEvent() : base() { }
        public PlayerDisconnectedEvent(ushort ID) : base(ID)
        {
            this.ID = ID;
        }

        public override void Deserialize(DeserializeEvent e)
        {
            base.Deserialize(e);
        }

        public override void Serialize(SerializeEvent e)
        {
            base.Serialize(e);
        }
    }
}
