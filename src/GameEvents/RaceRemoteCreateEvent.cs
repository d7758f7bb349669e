/*
 * Describes a race to be created on the remote side: the race id as the base ID, then LevelId,
 * TrackId, SongId and the Casual flag. Serialize and Deserialize use the same order, three 16-bit
 * values followed by one boolean.
 */
using DarkRift;
using OverShootGeneralPlugin.Base;

namespace OverShootGeneralPlugin.GameEvents
{
    public class RaceRemoteCreateEvent : NetworkObject
    {
        public ushort LevelId { get; set; }
        public ushort TrackId { get; set; }
        public ushort SongId { get; set; }
        public bool Casual { get; set; }

        public RaceRemoteCreateEvent() : base() { }
        public RaceRemoteCreateEvent(ushort raceId, ushort levelId, ushort trackId, ushort songId, bool casual) : base(raceId)
        {
            this.ID = raceId;
            this.LevelId = levelId;
            this.TrackId = trackId;
            this.SongId = songId;
            this.Casual = casual;
        }

        public override void Deserialize(DeserializeEvent e)
        {
            base.Deserialize(e);
            // These three reads must stay in the order Level, Track, Song. All three are ushorts,
            // so a swap would go unnoticed at runtime.
            this.LevelId = e.Reader.ReadUInt16();
            this.TrackId = e.Reader.ReadUInt16();
            this.SongId = e.Reader.ReadUInt16();
            this.Casual = e.Reader.ReadBoolean();
        }

        public override void Serialize(SerializeEvent e)
        {
            base.Serialize(e);
            e.Writer.Write(this.LevelId);
            e.Writer.Write(this.TrackId);
            e.Writer.Write(this.SongId);
            e.Writer.Write(this.Casual);
        }
    }
}
