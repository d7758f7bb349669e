/*
 * Sends a race id, a result flag and a message string after the base fields. Deserialize reads
 * them in the same order that Serialize writes them.
 */
using DarkRift;
using OverShootGeneralPlugin.Base;

namespace OverShootGeneralPlugin.GameEvents
{
    public class LeaveRaceEvent : NetworkObject
    {
        public ushort RaceId { get; set; }
        public bool Result { get; set; }
        public string Message { get; set; }

        public LeaveRaceEvent() : base() { }
        /// <summary>
        /// Message defaults to an empty string when the caller passes none, so Serialize always has
        /// a string value to write from this constructor.
        /// </summary>
        public LeaveRaceEvent(ushort ID, ushort raceId, bool result, string message = "") : base(ID)
        {
            this.ID = ID;
            this.RaceId = raceId;
            this.Result = result;
            this.Message = message;
        }

        public override void Deserialize(DeserializeEvent e)
        {
            base.Deserialize(e);
            this.RaceId = e.Reader.ReadUInt16();
            this.Result = e.Reader.ReadBoolean();
            this.Message = e.Reader.ReadString();
        }

        public override void Serialize(SerializeEvent e)
        {
            base.Serialize(e);
            e.Writer.Write(this.RaceId);
            e.Writer.Write(this.Result);
            e.Writer.Write(this.Message);
        }
    }
}
