/*
 * Sends a player's join to a race on another server. The player id goes in the base part, followed
 * by RaceId as 16 bits, ServerId as one byte, and then the IsMaster and Forced booleans.
 */
using DarkRift;
using OverShootGeneralPlugin.Base;
using OverShootGeneralPlugin.Utils;

namespace OverShootGeneralPlugin.GameEvents
{
    /// <summary>
    /// The player id becomes the base ID. Deserialize reads the four fields in the order Serialize
    /// writes them.
    /// </summary>
    public class RaceRemoteJoinEvent : NetworkObject
    {
        public ushort PlayerId { get; set; }
        public ushort RaceId { get; set; }
        /// <summary>
        /// Written as one byte, so server ids range from 0 to 255.
        /// </summary>
        public byte ServerId { get; set; }
        public bool IsMaster { get; set; }
        public bool Forced { get; set; }

        public RaceRemoteJoinEvent() : base() { }
        /// <summary>
        /// forced defaults to false, so callers that leave it out send an ordinary join. The
        /// playerId is what goes to the base constructor.
        /// </summary>
        public RaceRemoteJoinEvent(ushort playerId, ushort raceId, byte serverId, bool isMaster, bool forced = false) : base(playerId)
        {
            this.ID = playerId;
            this.RaceId = raceId;
            this.ServerId = serverId;
            this.IsMaster = isMaster;
            this.Forced = forced;
        }

        public override void Deserialize(DeserializeEvent e)
        {
            // The base part is read first, then the fields in the order written by Serialize. The
            // two booleans, IsMaster and Forced, must not trade places.
            base.Deserialize(e);
            this.RaceId = e.Reader.ReadUInt16();
            this.ServerId = e.Reader.ReadByte();
            this.IsMaster = e.Reader.ReadBoolean();
            this.Forced = e.Reader.ReadBoolean();
        }

        public override void Serialize(SerializeEvent e)
        {
            base.Serialize(e);
            e.Writer.Write(this.RaceId);
            e.Writer.Write(this.ServerId);
            e.Writer.Write(this.IsMaster);
            e.Writer.Write(this.Forced);
        }
    }
}
