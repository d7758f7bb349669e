/*
 * Packs a race's mode as the inherited ID followed by a ushort RaceId and a one-byte Mode, which
 * Serialize writes in that order.
 */
using DarkRift;
using OverShootGeneralPlugin.Base;
using System;

namespace OverShootGeneralPlugin.GameEvents
{
    public class RaceServerModeEvent : NetworkObject
    {
        public UInt16 RaceId
        {
            get;
            set;
        }
        public byte Mode
        {
            get;
            set;
        }

        public RaceServerModeEvent()
        {

        }
        public RaceServerModeEvent(UInt16 ID, UInt16 raceId, byte mode) : base(ID)
        {
            this.ID = ID;
            this.RaceId = raceId;
            this.Mode = mode;
        }


        public override void Deserialize(DeserializeEvent e)
        {
            base.Deserialize(e);

        }

        public override void Serialize(SerializeEvent e)
        {
            base.Serialize(e);
            e.Writer.Write(RaceId);
            // Mode is written as a single byte, so it carries values 0 to 255.
            e.Writer.Write(Mode);
        }
    }
}
