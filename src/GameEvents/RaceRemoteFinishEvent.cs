/*
 * Has no fields of its own. The race id is passed only as the base ID, and both methods hand off
 * to the base unchanged.
 */
using DarkRift;
using OverShootGeneralPlugin.Base;

namespace OverShootGeneralPlugin.GameEvents
{
    public class RaceRemoteFinishEvent : NetworkObject
    {
        public RaceRemoteFinishEvent() : base() { }
        public RaceRemoteFinishEvent(ushort raceId) : base(raceId)
        {
            this.ID = raceId;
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
