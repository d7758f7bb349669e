/*
 * Wire form of a player's match request made without a friend: the inherited identity fields plus
 * a race id and three flags. Serialize writes the base fields first, then RaceId, IsReady, Casual
 * and Repeated. Deserialize reads them back in exactly that order. Any new field must go at the
 * same position in both methods, or every later value is misread.
 */
using DarkRift;
using OverShootGeneralPlugin.Base;

namespace OverShootGeneralPlugin.GameObjects
{
    public class PlayerNoFriendMatchEvent : PlayerIdentifyEvent
    {
        public ushort RaceId { get; set; }

        public bool IsReady { get; set; }

        public bool Casual { get; set; }

        public bool Repeated { get; set; }


        public PlayerNoFriendMatchEvent() : base()
        {
        }

        public PlayerNoFriendMatchEvent(ushort ID, string playfabId, string name, ushort level, ushort character, ushort vehicle, ushort firstWeapon, ushort secondWeapon, ColorNetwork vehicleColor, ushort raceId, bool ready, bool casual, bool repeated) : base(ID, playfabId, name, level, character, vehicle, firstWeapon, secondWeapon, vehicleColor)
        {
            this.IsReady = ready;
            this.RaceId = raceId;
            this.Casual = casual;
            this.Repeated = repeated;
        }

        #region
        public override void Deserialize(DeserializeEvent e)
        {
            base.Deserialize(e);

            // A ushort and then three single booleans, mirroring Serialize after the base fields.
            RaceId = e.Reader.ReadUInt16();
            IsReady = e.Reader.ReadBoolean();
            Casual = e.Reader.ReadBoolean();
            Repeated = e.Reader.ReadBoolean();
        }

        public override void Serialize(SerializeEvent e)
        {
            base.Serialize(e);

            e.Writer.Write(RaceId);
            e.Writer.Write(IsReady);
            e.Writer.Write(Casual);
            e.Writer.Write(Repeated);
        }
        #endregion
    }
}
