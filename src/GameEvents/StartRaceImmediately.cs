/*
 * Builds the payload that starts a race: the race, level, track and song IDs, then the player and
 * AI configurations. Callers construct it, register each configuration and then serialize it.
 * Serialize writes both list counts before either list, so a reader knows how many of each follow.
 * NumberOfPlayers and NumberOfAiPlayers are not written; the counts come from the registered
 * lists.
 */
using DarkRift;
using OverShootGeneralPlugin.Base;
using OverShootGeneralPlugin.GameEvents.Objects;
using System;
using System.Collections.Generic;

namespace OverShootGeneralPlugin.GameEvents
{
    public class StartRaceImmediately : NetworkObject
    {
        public UInt16 RaceId
        {
            get;
            set;
        }
        public UInt16 LevelId
        {
            get;
            set;
        }
        public UInt16 TrackId
        {
            get;
            set;
        }
        public UInt16 SongId
        {
            get;
            set;
        }
        public UInt16 NumberOfPlayers
        {
            get;
            set;
        }
        public UInt16 NumberOfAiPlayers
        {
            get;
            set;
        }
        private List<PlayerConfigure> PlayerConfiguration = new List<PlayerConfigure>();
        private List<AiPlayerConfigure> AiConfiguration = new List<AiPlayerConfigure>();

        public StartRaceImmediately()
        {

        }
        public StartRaceImmediately(UInt16 ID, UInt16 raceId, UInt16 level, UInt16 track, UInt16 song) : base(ID)
        {
            this.ID = ID;
            this.RaceId = raceId;
            this.LevelId = level;
            this.TrackId = track;
            this.SongId = song;
        }

        /// <summary>
        /// There is no duplicate check, so registering the same configuration twice writes it
        /// twice.
        /// </summary>
        public void RegisterPlayerConfiguration(PlayerConfigure config)
        {
            PlayerConfiguration.Add(config);
        }

        public void RegisterAiPlayerConfiguration(AiPlayerConfigure ai)
        {
            AiConfiguration.Add(ai);
        }

        public override void Deserialize(DeserializeEvent e)
        {
            base.Deserialize(e);
        }

        public override void Serialize(SerializeEvent e)
        {
            base.Serialize(e);
            e.Writer.Write(RaceId);
            e.Writer.Write(LevelId);
            e.Writer.Write(TrackId);
            e.Writer.Write(SongId);

            e.Writer.Write((UInt16) PlayerConfiguration.Count);
            e.Writer.Write((UInt16) AiConfiguration.Count);

            // For example, two players and three AI entries write the counts 2 and then 3,
            // followed by two PlayerConfigure blocks and then three AiPlayerConfigure blocks, each
            // in registration order.
            foreach (PlayerConfigure pc in PlayerConfiguration)
            {
                e.Writer.Write(pc);
            }

            foreach (AiPlayerConfigure apc in AiConfiguration)
            {
                e.Writer.Write(apc);
            }
        }
    }
}
