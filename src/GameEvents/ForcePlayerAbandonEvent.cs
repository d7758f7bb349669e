/*
 * Has no fields of its own. Serialize and Deserialize only hand off to the base, so the message
 * consists of whatever the base writes.
 */
using DarkRift;
using OverShootGeneralPlugin.Base;

namespace OverShootGeneralPlugin.GameEvents
{
    public class ForcePlayerAbandonEvent : NetworkObject
    {
        public ForcePlayerAbandonEvent() : base() { }
        public ForcePlayerAbandonEvent(ushort ID) : base(ID)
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
