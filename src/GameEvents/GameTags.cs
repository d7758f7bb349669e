/*
 * Defines the ushort message tags that ManagerBase dispatches on, grouped into nested classes by
 * numeric range: player 0–42, match 100–143, race 200–280, message 300, PlayFab 400–404 and
 * cryptographic 501–502. A handler table holds one action per tag, so every value must stay unique
 * across all groups that reach the same manager. The fields are static readonly rather than const,
 * so they are read at run time and cannot be used as switch case labels. The nested classes have
 * public constructors, but every member is static.
 */
namespace OverShootGeneralPlugin.GameEvents
{
    static class GameTags
    {
        /// <summary>
        /// Player tags run from 0 to 42 without gaps, so the next free value is 43. Renumbering an
        /// existing tag would break any peer that still sends the old number.
        /// </summary>
        public sealed class PlayerTags
        {
            public PlayerTags() { }

            /// <summary>
            /// Zero is a real tag here, so a default-initialised ushort tag matches HEARTHBEAT.
            /// </summary>
            public static readonly ushort HEARTHBEAT = 0;
            public static readonly ushort CONNECT = 1;
            public static readonly ushort DISCONNECT = 2;
            public static readonly ushort PING = 3;
            public static readonly ushort PING_RACE = 4;
            public static readonly ushort UPDATE = 5;
            public static readonly ushort PLAYER_INPUT = 6;

            public static readonly ushort MASTER = 7;
            public static readonly ushort IDENTIFY = 8;

            public static readonly ushort CREATERACE = 9;
            public static readonly ushort DESTROYRACE = 10;
            public static readonly ushort CASUALRACE = 11;
            public static readonly ushort INVITERACE = 12;

            public static readonly ushort JOINRACE = 13;
            public static readonly ushort JOINCASUAL = 14;
            public static readonly ushort LEAVERACE = 15;
            public static readonly ushort REPEATRACE = 16;
            public static readonly ushort REPEATRACEDENY = 17;
            public static readonly ushort REPEATRACEFAIL = 18;
            public static readonly ushort PLAYER_EVENT = 19;
            public static readonly ushort PLAYER_SPEAKING = 20;

            public static readonly ushort FRIENDS_REQUEST = 21;
            public static readonly ushort FRIENDS_LIST = 22;
            public static readonly ushort PENDING_FRIEND = 23;
            public static readonly ushort UNFRIEND = 24;

            public static readonly ushort READY_TO_START_RACE = 25;
            public static readonly ushort PLAYING_STATUS = 26;

            public static readonly ushort PLAYER_NOT_FRIEND = 27;
            public static readonly ushort PLAYER_VOICE_MODE = 28;

            public static readonly ushort PLAYER_MUTE_STATUS = 29;
            public static readonly ushort PLAYER_COLOCATION = 30;
            public static readonly ushort LEAVE_RACE_IMMEDIATE = 31;

            public static readonly ushort PLAYER_SERVER_LIST = 32;
            public static readonly ushort UPDATE_MASTER_HOST = 33;

            public static readonly ushort CHAT_TEXT_MESSAGE = 34;

            public static readonly ushort FORCE_DISCONNECTION = 35;
            public static readonly ushort PLAYER_INPUT_BACK = 36;

            public static readonly ushort FORCE_TO_ABANDON = 37;

            public static readonly ushort JOIN_FAKE = 38;
            public static readonly ushort REMOVE_FAKE = 39;
            public static readonly ushort READY_FAKE = 40;

            public static readonly ushort LEAVE_MULTIPLAYER = 41;
            public static readonly ushort PLAYER_PING_BACK = 42;
        }

        /// <summary>
        /// Match tags occupy 100–103, 121–124 and 141–143, leaving 104–120 and 125–140 free inside
        /// this range.
        /// </summary>
        public sealed class MatchTags
        {
            public MatchTags() { }

            public static readonly ushort STARTRACECOUNTDOWN = 100;
            public static readonly ushort STARTRACEIMMEDIATE = 101;
            public static readonly ushort CANCELRACECOUNTDOWN = 102;
            public static readonly ushort RACE_IS_FULL = 103;

            public static readonly ushort REMOTE_RACE_JOIN = 121;
            public static readonly ushort REMOTE_RACE_JOINED = 122;
            public static readonly ushort REMOTE_RACE_BALANCE = 123;
            public static readonly ushort REMOTE_RACE_FINISHED = 124;

            public static readonly ushort PLAYER_UPDATE_REQUEST = 141;
            public static readonly ushort PLAYER_UPDATE_RESPONSE = 142;
            public static readonly ushort PLAYER_UPDATE_LIST = 143;
        }

        /// <summary>
        /// Race tags sit in sub-blocks: 200–208, 250–253, 260–263, 270–271 and the single tag 280.
        /// New race tags should take a free value between 200 and 299 without touching existing
        /// ones.
        /// </summary>
        public sealed class RaceTags
        {
            public RaceTags() { }
            
            public static readonly ushort POWERUP_CREATE = 200;
            public static readonly ushort POWERUP_DESTROY = 201;
            public static readonly ushort WEAPON_DESTROY = 202;

            public static readonly ushort PLAYER_IS_READY = 203;
            public static readonly ushort PLAYER_FINISHED = 204;
            public static readonly ushort RACE_IS_READY = 205;

            public static readonly ushort PLAY_NARRATION = 206;
            public static readonly ushort FINISH_COUNTDOWN = 207;
            public static readonly ushort FINISH_RACE = 208;

            public static readonly ushort CREATE_REMOTE_RACE = 250;
            public static readonly ushort REMOTE_RACE_CREATED = 251;
            public static readonly ushort FINISH_REMOTE_RACE = 252;
            public static readonly ushort PLAYER_RACE_CONNECT = 253;

            public static readonly ushort DRONE_INSTANTIATE = 260;
            public static readonly ushort DRONE_DESTROY = 261;
            public static readonly ushort DRONE_MOVE = 262;
            public static readonly ushort DRONE_DROP_ITEM = 263;

            public static readonly ushort POWER_UP_REMOVE = 270;
            public static readonly ushort POWER_UP_COLLECTED = 271;

            public static readonly ushort TRACK_ITEM_DESTROY = 280;
        }

        /// <summary>
        /// A single tag, 300, which sits between the race range and the PlayFab range.
        /// </summary>
        public sealed class MessageTags
        {
            public MessageTags() { }

            public static readonly ushort MSG_CALLOUT = 300;
        }

        /// <summary>
        /// PlayFab tags 400–404 are contiguous; the next free value is 405.
        /// </summary>
        public sealed class PlayfabTags
        {
            public PlayfabTags() { }

            public static readonly ushort FIND_PLAYER = 400;
            public static readonly ushort FIND_PLAYER_RESULT = 401;
            public static readonly ushort FRIENDSHIP_REQUEST = 402;
            public static readonly ushort FRIENDSHIP_CONFIRMATION = 403;
            public static readonly ushort FRIENDSHIP_DENY = 404;
        }

        /// <summary>
        /// This block starts at 501, so 500 is currently unused.
        /// </summary>
        public sealed class CryptographicTags
        {
            public CryptographicTags() { }

            public static readonly ushort INITIALIZE_ENCRYPTION = 501;
            public static readonly ushort ENCRYPTED_MESSAGE = 502;
        }
    }
}
