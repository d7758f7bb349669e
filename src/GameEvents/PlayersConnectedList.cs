/*
 * Sends a Count followed by the Friends ids after the base fields.
 */
using System;
using System.Linq;
using DarkRift;
using OverShootGeneralPlugin.Base;

namespace OverShootGeneralPlugin.GameEvents
{
    public class PlayersConnectedList : NetworkObject
    {
        public ushort Count { get; set; }
        public ushort[] Friends { get; set; }
        public PlayersConnectedList() : base() { }
        public PlayersConnectedList(ushort ID, ushort count, ushort[] friends) : base(ID)
        {
            this.ID = ID;
            this.Count = count;
            this.Friends = friends;
        }

        public override void Deserialize(DeserializeEvent e)
        {
            base.Deserialize(e);
        }

        public override void Serialize(SerializeEvent e)
        {
            base.Serialize(e);
            // Count is written exactly as given and is not derived from Friends.Length, so it only
            // describes the list if the caller keeps the two in agreement.
            e.Writer.Write(this.Count);
            // Writes each id with no extra prefix. A null Friends array makes this foreach throw
            // NullReferenceException.
            foreach (ushort f in this.Friends)
                e.Writer.Write(f);
        }
    }
}
