/*
 * Sends a race id after the base fields. The constructor's one argument serves as both the base ID
 * and RaceId, so the two hold the same value when this constructor is used.
 */
using DarkRift;
using OverShootGeneralPlugin.Base;

namespace OverShootGeneralPlugin.GameEvents
{
    public class RaceRemoteConfirmationEvent : NetworkObject
    {
        public ushort RaceId { get; set; }

        public RaceRemoteConfirmationEvent() : base() { }
        public RaceRemoteConfirmationEvent(ushort raceId) : base(raceId)
        {
            this.ID = raceId;
            this.RaceId = raceId;
        }

        public override void Deserialize(DeserializeEvent e)
        {
            base.Deserialize(e);
            this.RaceId = e.Reader.ReadUInt16();
        }

        public override void Serialize(SerializeEvent e)
        {
            base.Serialize(e);
            e.Writer.Write(this.RaceId);
        }
    }
}
