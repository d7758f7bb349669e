/*
 * Sends a race id after the base fields. Serialize appends RaceId as one 16-bit value following
 * the base part.
 */
using DarkRift;
using OverShootGeneralPlugin.Base;

namespace OverShootGeneralPlugin.GameEvents
{
    public class RaceServerFinished : NetworkObject
    {
        public ushort RaceId { get; set; }

        public RaceServerFinished() : base() { }
        public RaceServerFinished(ushort ID, ushort raceId) : base(ID)
        {
            this.ID = ID;
            this.RaceId = raceId;
        }

        public override void Deserialize(DeserializeEvent e)
        {
            base.Deserialize(e);
        }

        public override void Serialize(SerializeEvent e)
        {
            base.Serialize(e);
            e.Writer.Write(this.RaceId);
        }
    }
}
