/*
 * Sends a ranking position as one 16-bit value after the base fields, read back at the same
 * position.
 */
using OverShootGeneralPlugin.Base;
using OverShootGeneralPlugin.Utils;
using DarkRift;

namespace OverShootGeneralPlugin.GameEvents
{
    public class PlayerRankingPositionEvent : NetworkObject
    {
        public ushort RankingPosition { get; set; }

        public PlayerRankingPositionEvent() : base() { }
        /// <summary>
        /// The ID is passed only to the base constructor and is not assigned again here.
        /// </summary>
        public PlayerRankingPositionEvent(ushort ID, ushort rankingPosition) : base(ID) {
            RankingPosition = rankingPosition;
        }

        public override void Deserialize(DeserializeEvent e)
        {
            base.Deserialize(e);
            this.RankingPosition = e.Reader.ReadUInt16();
        }

        public override void Serialize(SerializeEvent e)
        {
            base.Serialize(e);
            e.Writer.Write(this.RankingPosition);
        }
    }
}
