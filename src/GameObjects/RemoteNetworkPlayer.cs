/*
 * Holds the server's per-connection state for one player: identity and loadout, race flags, voice
 * and device settings, friend and mute lists, a snapshot of the last race, names of previous fake
 * players and a table of servers with response times. Serialize and Deserialize only call the
 * base, so none of these fields travel with this object. Friendship is kept in two separate
 * stores: player objects keyed by PlayfabId, and a list of ids. The IsFriend checks read only the
 * id list, while GetFriends reads only the object dictionary. Reset ends a race by clearing race
 * flags. It drops muted players who are no longer friends by id.
 */
using DarkRift;
using DarkRift.Server;
using OverShootGeneralPlugin.Base;
using OverShootGeneralPlugin.GameObjects.Enums;
using System;
using System.Collections.Generic;
using System.Linq;

namespace OverShootGeneralPlugin.GameObjects
{
    public class RemoteNetworkPlayer : NetworkTransform
    {

        #region Variables
            /// <summary>
            /// Stays null until assigned. AddFriend and RemoveFriend ignore a player whose id is
            /// null or empty.
            /// </summary>
            public String PlayfabId = null;
            public String PlayerName = null;
            
            /// <summary>
            /// Set only by the constructor that takes a client. It stays null after the
            /// parameterless one.
            /// </summary>
            public IClient Client = null;
            /// <summary>
            /// Player Level
            /// </summary>
            public ushort Level = 0;
            /// <summary>
            /// Character
            /// </summary>
            public ushort Character = 0;
            /// <summary>
            /// Vehicle being used by the player
            /// </summary>
            public ushort Vehicle = 0;
            /// <summary>
            /// Primary Weapon Id
            /// </summary>
            public ushort PrimaryWeapon = 0;
            /// <summary>
            /// Secondary Weapon Id
            /// </summary>
            public ushort SecondaryWeapon = 1;
            /// <summary>
            /// Vehicle Color
            /// </summary>
            public ColorNetwork Color = new ColorNetwork(1f, 0f, 0f);
            
            /// <summary>
            /// Start Position on the grid
            /// </summary>
            public ushort StartPosition = 0;


        #region Flags
            public bool IsMaster { get; set; }
            /// <summary>
            /// If the player is ready to race. If Not, he can't send position updates.
            /// </summary>
            public bool Ready = false;
            /// <summary>
            /// If the player has joined the race (Race start to Race end).
            /// </summary>
            public bool Joined = false;
            /// <summary>
            /// If the player has finished the race.
            /// </summary>
            public bool Finished = false;
            /// <summary>
            /// If the player has Gived Up the race.
            /// </summary>
            public bool GivedUp = false;
            /// <summary>
            /// Player race position. Where he finished the race.
            /// </summary>
            public ushort Colocation = GameConstants.MAX_PLAYERS_PER_RACE; //Setted this way because the race hasn't started yet.
            /// <summary>
            /// Is the player playing (this player race has started)
            /// </summary>
            public bool Playing = false;
            /// <summary>
            /// Determines if the player is Ready to Start the Race.
            /// All players need this flag enabled to the race be able to be started.
            /// </summary>
            public bool ReadyToStart = false;
            /// <summary>
            /// If the player Disconnected.
            /// </summary>
            public bool Disconnected = false;

            /// <summary>
            /// Defines if the player is going to use the Unsafe or Reliable SendMode for his updates.
            /// </summary>
            public SendMode UpdateSendMode = SendMode.Unsafe;

            /// <summary>
            /// At witch server the Player will join when start.
            /// </summary>
            public ushort RaceId { get; set; }
            /// <summary>
            /// How many players Xplayers-same | Xplayers 2players 3players
            /// </summary>
            public int PlayersCount { get; set; }

        #endregion

            #region Data

            #region VoiceChat
        /// <summary>
        /// Voice chat mode used by this player (Off, Speak, All Hear, Team Hear)
        /// </summary>
        public ServerVoiceChatMode voiceMode = ServerVoiceChatMode.Friends;
            #endregion


            #region Device
            public PlayerDeviceType Device = PlayerDeviceType.Pc;
            #endregion
        #endregion

            #region Previous Data
            public ushort PreviousRaceId { get; set; }
            public int PreviousPlayersCount { get; set; }
            /// <summary>
            /// Keyed by each server's ServerID. RegisterServer uses Add, so registering the same id
            /// twice throws. GetServer uses the indexer and throws for an unknown id, so callers
            /// check ServersExists first.
            /// </summary>
            private Dictionary<ushort, RemoteNetworkServerInfo> servers = new Dictionary<ushort, RemoteNetworkServerInfo>();
            #endregion

            #region Friends System
            /// <summary>
            /// Holds player objects by PlayfabId. Adding here does not touch friendsPlayfabIds,
            /// which the IsFriend checks use.
            /// </summary>
            private Dictionary<String, RemoteNetworkPlayer> friends = new Dictionary<string, RemoteNetworkPlayer>();
            /// <summary>
            /// Membership is tested with Contains, so entries are matched by object equality, not
            /// by id.
            /// </summary>
            private List<RemoteNetworkPlayer> mutedFriends = new List<RemoteNetworkPlayer>();
            private List<String> friendsPlayfabIds = new List<String>();
            #endregion

            #region Previous Fakes
            /// <summary>
            /// Appended to without duplicate checks by both RegisterPreviousFakePlayer and
            /// LoadPreviousFakePlayers.
            /// </summary>
            private List<String> previousFakePlayers = new List<string>();
            #endregion


        #endregion
        #region Constructors

        public RemoteNetworkPlayer() { }
        /// <summary>
        /// The base receives client.ID, so a null client throws before Client is assigned.
        /// </summary>
        public RemoteNetworkPlayer(IClient client, Vector3Network position, Vector3Network rotation) : base(client.ID, position, rotation)
        {
            this.Client = client;
        }

        #endregion

        #region Methods and Properties

        public override void Deserialize(DeserializeEvent e)
        {
            base.Deserialize(e);
        }

        public override void Serialize(SerializeEvent e)
        {
            base.Serialize(e);
        }

        #region Friends

        /// <summary>
        /// The first object stored for an id stays. A later player with the same id is ignored
        /// rather than replacing it.
        /// </summary>
        public void AddFriend(RemoteNetworkPlayer friend)
        {
            if (!String.IsNullOrEmpty(friend.PlayfabId))
            {
                if (!this.friends.ContainsKey(friend.PlayfabId))
                {
                    this.friends.Add(friend.PlayfabId, friend);
                }
            }
        }
        public void RemoveFriend(RemoteNetworkPlayer friend)
        {
            if (!String.IsNullOrEmpty(friend.PlayfabId))
            {
                if (this.friends.ContainsKey(friend.PlayfabId))
                {
                    friends.Remove(friend.PlayfabId);
                }
            }
        }

        /// <summary>
        /// Looks only at the registered id list. A player added through AddFriend but never passed
        /// to RegisterPlayFabFriend returns false.
        /// </summary>
        public bool IsFriend(RemoteNetworkPlayer friend)
        {
            return this.friendsPlayfabIds.Contains(friend.PlayfabId);
        }

        /// <summary>
        /// The Equals check comes first, so this player counts as itself even with no ids
        /// registered.
        /// </summary>
        public bool IsFriendOrMySelf(RemoteNetworkPlayer friend)
        {
            return this.Equals(friend) || this.friendsPlayfabIds.Contains(friend.PlayfabId);
        }

        /// <summary>
        /// Returns a new list, so changes to the result leave the dictionary alone. With
        /// includeItSelf, this player is appended last.
        /// </summary>
        public List<RemoteNetworkPlayer> GetFriends(bool includeItSelf = false)
        {
            List<RemoteNetworkPlayer> friendsCopy = this.friends.Values.ToList<RemoteNetworkPlayer>();
            if (includeItSelf)
            {
                friendsCopy.Add(this);
            }
            return friendsCopy;
        }

        public void RegisterPlayFabFriend(String playfabId)
        {
            if (!this.friendsPlayfabIds.Contains(playfabId))
            {
                this.friendsPlayfabIds.Add(playfabId);
            }
        }
        public void UnregisterPlayFabFriend(String playfabId)
        {
            if (this.friendsPlayfabIds.Contains(playfabId))
            {
                this.friendsPlayfabIds.Remove(playfabId);
            }
        }
        /// <summary>
        /// Unlike the overload that takes a player, a null or empty id returns false straight away.
        /// </summary>
        public bool IsFriend(String playfabId)
        {
            if (String.IsNullOrEmpty(playfabId))
            {
                return false;
            }
            return this.friendsPlayfabIds.Contains(playfabId);
        }
        public String[] GetFriendsPlayfabId()
        {
            return this.friendsPlayfabIds.ToArray();
        }

        /// <summary>
        /// Muting does not require friendship. Reset later removes muted entries whose id is not in
        /// the friend id list.
        /// </summary>
        public void MuteFriend(RemoteNetworkPlayer friend)
        {
            if (!this.mutedFriends.Contains(friend))
            {
                this.mutedFriends.Add(friend);
            }
        }

        public void UnMuteFriend(RemoteNetworkPlayer friend)
        {
            if (this.mutedFriends.Contains(friend))
            {
                this.mutedFriends.Remove(friend);
            }
        }

        public bool IsFriendMuted(RemoteNetworkPlayer friend)
        {
            return this.mutedFriends.Contains(friend);
        }

        #endregion

        /// <summary>
        /// A RaceId of 0 means no race. Reset sets it back to 0.
        /// </summary>
        public bool IsIntoRace()
        {
            return RaceId > 0;
        }

        /// <summary>
        /// Must run before Reset to keep the old race. Reset zeroes RaceId but leaves the Previous
        /// fields untouched.
        /// </summary>
        public void CollectPreviousData()
        {
            this.PreviousRaceId = this.RaceId;
            this.PreviousPlayersCount = this.PlayersCount;
        }
        /// <summary>
        /// Also clears the fake-player names, whereas ResetPreviousFakeData clears only those.
        /// </summary>
        public void ResetPreviousData()
        {
            this.PreviousRaceId = 0;
            this.PreviousPlayersCount = 0;
            this.previousFakePlayers.Clear();
        }
        public void ResetPreviousFakeData()
        {
            this.previousFakePlayers.Clear();
        }
        public void RegisterPreviousFakePlayer(String player)
        {
            this.previousFakePlayers.Add(player);
        }
        /// <summary>
        /// Appends to the existing names rather than replacing them. A null array throws.
        /// </summary>
        public void LoadPreviousFakePlayers(String[] players)
        {
            this.previousFakePlayers.AddRange(players);
        }
        public String[] GetPreviousFakePlayers()
        {
            return this.previousFakePlayers.ToArray();
        }

        #region Server Methods
        public bool HasServers()
        {
            return this.servers.Count > 0;
        }
        public bool ServersExists(ushort serverId)
        {
            return this.servers.ContainsKey(serverId);
        }
        public RemoteNetworkServerInfo GetServer(ushort serverId)
        {
            return this.servers[serverId];
        }
        public RemoteNetworkServerInfo[] GetServers()
        {
            return this.servers.Values.ToArray<RemoteNetworkServerInfo>();
        }
        public void RegisterServer(RemoteNetworkServerInfo server)
        {
            this.servers.Add(server.ServerID, server);
        }
        /// <summary>
        /// Picks the server with the lowest ResponseTime and does not consider the Online flag. It
        /// returns null when there are no servers or all of them are skipped. Example: with master
        /// 1 at 20, server 2 at 35 and server 3 at 30, the default returns 1 and includeMaster
        /// false returns 3.
        /// </summary>
        public RemoteNetworkServerInfo GetBestServer(bool includeMaster = true)
        {
            RemoteNetworkServerInfo bestServer = null;
            foreach (RemoteNetworkServerInfo server in this.servers.Values)
            {
                if (server.Master && !includeMaster)
                {
                    continue;
                }
                // The strict comparison means a tie keeps the server met first in dictionary
                // enumeration.
                if (bestServer == null || server.ResponseTime < bestServer.ResponseTime)
                {
                    bestServer = server;
                }
            }
            return bestServer;
        }
        /// <summary>
        /// Sets Master on the server whose id matches and clears it on every other one. An id that
        /// matches nothing leaves no server flagged as master.
        /// </summary>
        public void FlagMasterServer(byte serverId)
        {
            foreach (RemoteNetworkServerInfo server in this.servers.Values)
            {
                server.Master = server.ServerID.Equals(serverId);
            }
        }
        /// <summary>
        /// An unknown id is ignored silently.
        /// </summary>
        public void FlagServerOnlineStatus(byte serverId, bool status)
        {
            if (this.servers.ContainsKey(serverId))
            {
                this.servers[serverId].Online = status;
            }
        }
        #endregion

        /// <summary>
        /// Clears only per-race state. Identity, loadout, Client, Disconnected, PlayersCount, voice
        /// and device settings, friends, servers and the previous-race snapshot are kept.
        /// </summary>
        public void Reset()
        {
            this.IsMaster = false;
            this.RaceId = 0;
            this.StartPosition = 0;
            this.Ready = false;
            this.Joined = false;
            this.Finished = false;
            this.GivedUp = false;
            this.Playing = false;
            this.ReadyToStart = false;
            this.Colocation = GameConstants.MAX_PLAYERS_PER_RACE;
            this.UpdateSendMode = SendMode.Unsafe;
            // Walks backwards so RemoveAt does not shift entries that have not been visited yet. A
            // muted player stays only while their PlayfabId is in the friend id list.
            for (int i = this.mutedFriends.Count - 1; i >= 0; i--)
            {
                if (!this.IsFriend(this.mutedFriends[i]))
                {
                    this.mutedFriends.RemoveAt(i);
                }
            }
        }

        #endregion

    }
}
