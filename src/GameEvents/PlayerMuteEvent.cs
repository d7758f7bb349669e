/*
 * Sends a friend id and a Muted flag after the base fields. Serialize and Deserialize use the same
 * order, the 16-bit id first and then the boolean.
 */
using OverShootGeneralPlugin.Base;
using OverShootGeneralPlugin.Utils;
using DarkRift;

namespace OverShootGeneralPlugin.GameEvents
{
    public class PlayerMuteEvent : NetworkObject
    {
        public ushort FriendId { get; set; }
        public bool Muted { get; set; }

        public PlayerMuteEvent() : base() { }
        public PlayerMuteEvent(ushort ID, ushort friendId, bool muted) : base(ID) {
            this.ID = ID;
            this.FriendId = friendId;
            this.Muted = muted;
        }

        public override void Deserialize(DeserializeEvent e)
        {
            base.Deserialize(e);
            // The id has to be read before the flag, matching the order in which Serialize writes
            // them.
            this.FriendId = e.Reader.ReadUInt16();
            this.Muted = e.Reader.ReadBoolean();
        }

        public override void Serialize(SerializeEvent e)
        {
            base.Serialize(e);
            e.Writer.Write(this.FriendId);
            e.Writer.Write(this.Muted);
        }
    }
}
