/*
 * Tracks every client of a DarkRift server plugin and routes player messages between them. A new
 * client is created in OnClientConnected and placed according to the balance mode reported by
 * RaceManager. An Individual server, or the master of a Balanced or Mixed group, parks it in
 * connectingPlayers, sends it CONNECT and waits for IDENTIFY to move it into connectedPlayers.
 * Other Balanced or Mixed servers put it straight into connectedPlayers. Each tag handler
 * registered in the constructor checks the sender is known, then relays the message to players on
 * the same race, the race master, a named target or friends. Disconnection either hands the master
 * role to another racer or finishes the race, and a static hook lets the voice plugin ask
 * CheckToSendVoiceData whether audio may pass between two peers.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DarkRift;
using DarkRift.Server;
using Dissonance.Integrations.DarkRift2;
using System.Threading;
using OverShootGeneralPlugin.GameEvents;
using OverShootGeneralPlugin.GameObjects;
using OverShootGeneralPlugin.Base;
using OverShootGeneralPlugin.Utils;
using OverShootGeneralPlugin.GameEvents.Objects;
using System.Linq;
using OverShootGeneralPlugin.PlayFabElements;
using OverShootGeneralPlugin.GameObjects.Enums;
using VoicePlugin;
using OverShootGeneralPlugin.PlayFabElements.Internal;

namespace OverShootGeneralPlugin {
	/// <summary>
	/// Runs as a server plugin through ManagerBase and keeps one static instance, which
	/// RaceManager-driven code and the voice hook reach through Instance().
	/// </summary>
	public class PlayerManager : ManagerBase {
		/// <summary>
		/// Clients whose player is identified, or who were added directly on a non-master server,
		/// keyed by the DarkRift client. Most readers and writers lock on this dictionary itself,
		/// so it doubles as the lock object for player state.
		/// </summary>
		private Dictionary<IClient, RemoteNetworkPlayer> connectedPlayers = new Dictionary<IClient, RemoteNetworkPlayer>();
		/// <summary>
		/// Clients seen by OnClientConnected on a master-side server but not yet identified;
		/// OnPlayerIdentify moves each entry into connectedPlayers and removes it here.
		/// </summary>
		private Dictionary<IClient, RemoteNetworkPlayer> connectingPlayers = new Dictionary<IClient, RemoteNetworkPlayer>();
		/// <summary>
		/// Set at the end of the constructor; it stays null until the plugin has been constructed,
		/// and the voice hook reads it when the voice plugin is created.
		/// </summary>
		private static PlayerManager instance;
		/// <summary>
		/// Whole seconds since the Unix epoch at the first master-side connection. Zero means not
		/// yet set, and once set every later client receives the same value in its CONNECT message.
		/// </summary>
		private ulong connectedTime = 0;

		public override Version Version {
			get {
				return new Version(1, 0, 0);
			}
		}

		/// <summary>
		/// Tells the server that handlers may be called concurrently, which is why dictionary
		/// access in the handlers is wrapped in locks.
		/// </summary>
		public override bool ThreadSafe {
			get {
				return true;
			}
		}

		/// <summary>
		/// Runs once before first use of the type and queues a callback for when the voice plugin
		/// is created. The callback resolves PlayerManager.Instance() at that moment, so the plugin
		/// must already be constructed or the voice filter would be bound on a null instance.
		/// </summary>
		static PlayerManager () {
			VoiceServerPlugin.SetOnCreate(() => {
				// Installs CheckToSendVoiceData as the voice plugin's per-pair filter; its two
				// object arguments are expected to be DarkRift2Peer values.
				VoiceServerPlugin.Instance().SetCheckShouldSendData(new Func<object, object, bool>(PlayerManager.Instance().CheckToSendVoiceData));
			});
		}

		public PlayerManager(DarkRift.Server.PluginLoadData pluginLoadData) : base(pluginLoadData)
		{
#pragma warning disable 0618
			ClientManager.ClientConnected += OnClientConnected;
			ClientManager.ClientDisconnected += OnClientDisconnected;
#pragma warning restore 0618

			// Register event Callback
			RegisterReceiveEvent(GameTags.PlayerTags.HEARTHBEAT, OnPlayerHearthBeat);
			// PING and PING_RACE go to two handlers with the same body; both echo the message back
			// using the send mode the client chose.
			RegisterReceiveEvent(GameTags.PlayerTags.PING, OnPlayerPing);
			RegisterReceiveEvent(GameTags.PlayerTags.PING_RACE, OnPlayerPingRace);
			RegisterReceiveEvent(GameTags.PlayerTags.UPDATE, OnPlayerUpdate);
			// Player input goes to the race master, and the master's answer comes back under
			// PLAYER_INPUT_BACK to the player named in it.
			RegisterReceiveEvent(GameTags.PlayerTags.PLAYER_INPUT, OnRemotePlayerInput);
			RegisterReceiveEvent(GameTags.PlayerTags.PLAYER_INPUT_BACK, OnRemotePlayerInputBack);
			// IDENTIFY is the step that promotes a connecting client to a connected one; until it
			// arrives, most other handlers disconnect the client.
			RegisterReceiveEvent(GameTags.PlayerTags.IDENTIFY, OnPlayerIdentify);
			RegisterReceiveEvent(GameTags.PlayerTags.PLAYER_EVENT, OnPlayerRaceEvent);
			RegisterReceiveEvent(GameTags.PlayerTags.PLAYER_SPEAKING, OnPlayerSpeak);
			RegisterReceiveEvent(GameTags.PlayerTags.PLAYER_PING_BACK, OnRemotePlayerPingBack);
			// The FRIENDS_LIST tag is served by the "OnPrivate" variant, which ignores the message
			// body and links the sender with every connected player.
			RegisterReceiveEvent(GameTags.PlayerTags.FRIENDS_LIST, OnPlayerFriendListOnPrivate);
			RegisterReceiveEvent(GameTags.PlayerTags.READY_TO_START_RACE, OnPlayerReadyToRace);            
			RegisterReceiveEvent(GameTags.PlayerTags.PLAYER_MUTE_STATUS, OnPlayerMuteStatus);
			RegisterReceiveEvent(GameTags.PlayerTags.PLAYER_COLOCATION, OnPlayerColocation);
			RegisterReceiveEvent(GameTags.PlayerTags.PLAYER_SERVER_LIST, OnServerList);
			RegisterReceiveEvent(GameTags.PlayerTags.CHAT_TEXT_MESSAGE, OnChatMessage);
			// Only honoured on non-master Balanced or Mixed servers; elsewhere the request is
			// ignored.
			RegisterReceiveEvent(GameTags.PlayerTags.FORCE_DISCONNECTION, OnForceDisconnection);
            // The narration tag belongs to RaceTags but is handled here because it is relayed
            // player to player within a race.
            RegisterReceiveEvent(GameTags.RaceTags.PLAY_NARRATION, OnNarrationEvent);

            // Register plugin instance
            PlayerManager.instance = this;
		}

		/// <summary>
		/// Returns the most recently constructed manager, or null before construction.
		/// </summary>
		public static PlayerManager Instance() {
			return PlayerManager.instance;
		}

		void LogMessage(string msg) {
			Logger.Info(msg, null);
		}

		void LogWarning(string msg) {
			Logger.Warning(msg, null);
		}

		void LogError(string msg) {
			Logger.Error(msg, null);
		}

		#region Player Life Cycle

		/// <summary>
		/// Builds a player at the origin with zero rotation for every new client, then decides from
		/// the balance mode whether it must identify first or is tracked at once. If the mode
		/// matches neither branch, the client is not stored, and the handlers below disconnect it
		/// on its first message.
		/// </summary>
		private void OnClientConnected(object sender, ClientConnectedEventArgs e)
		{
			RemoteNetworkPlayer player = null;
            // Store relative between player and player information
            player = new RemoteNetworkPlayer(e.Client, new Vector3Network(0, 0, 0), new Vector3Network(0, 0, 0));

            // Master-side test, repeated throughout the file: an Individual server, or a Balanced
            // or Mixed server that is master of balance.
            if (ServerSideBalanceMode.Individual.Equals(RaceManager.Instance().GetBalanceMode()) || 
                (ServerSideBalanceMode.Balanced.Equals(RaceManager.Instance().GetBalanceMode()) && RaceManager.Instance().IsMasterOfBalance()) || 
                (ServerSideBalanceMode.Mixed.Equals(RaceManager.Instance().GetBalanceMode()) && RaceManager.Instance().IsMasterOfBalance())
            ) {
                // The client waits here until IDENTIFY; PlayerExists(client) is false for it
                // meanwhile, except in OnServerList, which also accepts connecting clients.
                lock (connectingPlayers) {
                    connectingPlayers.Add(e.Client, player);
                }
                // Register client to the server
                if (connectedTime == 0) {
                    // Seconds are truncated by the ulong cast, so a connection 1.9 s after a whole
                    // second records that whole second.
                    connectedTime = (ulong)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
                }
                // CONNECT carries the new player's ID and the shared connection time, and is
                // disposed right after sending.
                using (Message playerMessage = Message.Create(GameTags.PlayerTags.CONNECT, new PlayerConnectEvent(player.ID, connectedTime))) {
                    e.Client.SendMessage(playerMessage, SendMode.Reliable);
                }
            } else if (ServerSideBalanceMode.Balanced.Equals(RaceManager.Instance().GetBalanceMode()) && !RaceManager.Instance().IsMasterOfBalance() || 
                ServerSideBalanceMode.Mixed.Equals(RaceManager.Instance().GetBalanceMode()) && !RaceManager.Instance().IsMasterOfBalance()) {
                // Non-master Balanced or Mixed servers skip the CONNECT and IDENTIFY handshake on
                // arrival, so the player is usable at once but has no name or PlayFab ID until an
                // IDENTIFY arrives.
                lock (connectedPlayers) {
                    connectedPlayers.Add(e.Client, player);
                }
            }
        }

		/// <summary>
		/// Cleans up after a lost client by one of two paths. On the master side, a racer is only
		/// flagged as disconnected so a later IDENTIFY with the same PlayFab ID can take its place;
		/// a non-racer is removed and its friends are told. On non-master servers the client is
		/// removed at once and any race it was in gets a new master if it can continue.
		/// </summary>
		private void OnClientDisconnected(object sender, ClientDisconnectedEventArgs e)
		{
			RemoteNetworkRace race = null;
            // Looks in connectedPlayers first and falls back to connectingPlayers, so a client
            // that never identified is still found; an unknown client yields null and nothing
            // happens.
            RemoteNetworkPlayer currentPlayer = connectedPlayers.ContainsKey(e.Client) ? connectedPlayers[e.Client] : (connectingPlayers.ContainsKey(e.Client) ? connectingPlayers[e.Client] : null);

            if (currentPlayer != null) {
                // Master-side racer whose race still exists: the entry is kept rather than
                // removed.
                if (currentPlayer.IsIntoRace() && RaceManager.Instance().RaceExists(currentPlayer.RaceId) && (
                    ServerSideBalanceMode.Individual.Equals(RaceManager.Instance().GetBalanceMode()) ||
                    (ServerSideBalanceMode.Balanced.Equals(RaceManager.Instance().GetBalanceMode()) && RaceManager.Instance().IsMasterOfBalance()) ||
                    (ServerSideBalanceMode.Mixed.Equals(RaceManager.Instance().GetBalanceMode()) && RaceManager.Instance().IsMasterOfBalance())
                )) {
                    race = RaceManager.Instance().LocateRace(currentPlayer.RaceId);
                    // The record stays in connectedPlayers and in the race with Disconnected set;
                    // OnPlayerIdentify clears the flag or replaces the record when the player
                    // returns.
                    currentPlayer.Disconnected = true;
                    // The race goes on if anyone is still connected and either enough connected
                    // players remain or fake players fill the gap; otherwise it is finished below.
                    if (race != null && race.HasConnectedPlayers() && (race.HasEnoughtConnectedPlayersToRace() || (!race.HasEnoughtConnectedPlayersToRace() && race.HasFakePlayersOnRace()))) {
                        // Only a departing master triggers a hand-over; a non-master leaving needs
                        // no messages here.
                        if (currentPlayer.IsMaster) {
                            currentPlayer.IsMaster = false;
                            RemoteNetworkPlayer newMaster = race.SelectNextMaster();
                            // The chosen player is flagged master before any message goes out, so
                            // the UPDATE_MASTER_HOST loop below reads the new master back through
                            // getCurrentMaster.
                            newMaster.IsMaster = true;
                            // MASTER goes only to the new master so that it starts acting as host.
                            using (Message playerMessage = Message.Create(GameTags.PlayerTags.MASTER, new MasterServerEvent(newMaster.ID, true))) {
                                newMaster.Client.SendMessage(playerMessage, SendMode.Reliable);
                            }
                            // Every player in the race, including the new master, learns the
                            // host's display name.
                            foreach(RemoteNetworkPlayer player in race.GetPlayers().Values) {
                                using (Message playerMessage = Message.Create(GameTags.PlayerTags.UPDATE_MASTER_HOST, new MasterHostEvent(player.ID, race.getCurrentMaster().PlayerName))) {
                                    player.Client.SendMessage(playerMessage, SendMode.Reliable);
                                }
                            }
                        }
                    } else if (ServerSideBalanceMode.Individual.Equals(RaceManager.Instance().GetBalanceMode()) || 
                        (ServerSideBalanceMode.Balanced.Equals(RaceManager.Instance().GetBalanceMode()) && RaceManager.Instance().IsMasterOfBalance()) || 
                        (ServerSideBalanceMode.Mixed.Equals(RaceManager.Instance().GetBalanceMode()) && RaceManager.Instance().IsMasterOfBalance())
                    ) {
                        // The mode test on this branch repeats the enclosing one, so any
                        // master-side race that cannot continue is auto-finished because of this
                        // disconnection.
                        RaceManager.Instance().TriggerAutoFinishRaceByDisconnection(currentPlayer.RaceId);
                    }
                } else if (ServerSideBalanceMode.Individual.Equals(RaceManager.Instance().GetBalanceMode()) || 
                    (ServerSideBalanceMode.Balanced.Equals(RaceManager.Instance().GetBalanceMode()) && RaceManager.Instance().IsMasterOfBalance()) || 
                    (ServerSideBalanceMode.Mixed.Equals(RaceManager.Instance().GetBalanceMode()) && RaceManager.Instance().IsMasterOfBalance())
                ) {
                    // Not in a race (or the race is gone): the client is dropped from whichever
                    // dictionary holds it.
                    if (connectingPlayers.ContainsKey(e.Client)) {
                        lock (connectingPlayers) {
                            connectingPlayers.Remove(e.Client);
                        }
                    }
                    if (connectedPlayers.ContainsKey(e.Client)) {
                        lock (connectedPlayers) {
                            connectedPlayers.Remove(e.Client);
                        }
                    }
                    lock (connectedPlayers) {
                        // Only the friends' lists are edited; the leaving player's own friend list
                        // is untouched, which the notification loop below relies on.
                        foreach (RemoteNetworkPlayer friend in currentPlayer.GetFriends()) {
                            friend.RemoveFriend(currentPlayer);
                        }
                    }
                    // One DISCONNECT message with the leaver's ID is built once and sent to each
                    // of the leaver's friends.
                    using (Message playerMessage = Message.Create(GameTags.PlayerTags.DISCONNECT, new PlayerDisconnectedEvent(currentPlayer.ID))) {
                        foreach (RemoteNetworkPlayer friend in currentPlayer.GetFriends()) {
                            friend.Client.SendMessage(playerMessage, SendMode.Reliable);
                        }
                    }
                } else if (ServerSideBalanceMode.Balanced.Equals(RaceManager.Instance().GetBalanceMode()) && !RaceManager.Instance().IsMasterOfBalance() || 
                    ServerSideBalanceMode.Mixed.Equals(RaceManager.Instance().GetBalanceMode()) && !RaceManager.Instance().IsMasterOfBalance()
                ) {
                    // Non-master servers remove the client before handling the race, unlike the
                    // master side, which keeps the record flagged.
                    if (connectedPlayers.ContainsKey(e.Client)) {
                        lock (connectedPlayers) {
                            connectedPlayers.Remove(e.Client);
                        }
                    }
                    if (currentPlayer.IsIntoRace()) {
                        // Clean player
                        race = RaceManager.Instance().LocateRace(currentPlayer.RaceId);
                        currentPlayer.Disconnected = true;
                        // Here the race only continues with enough connected players; fake players
                        // are not considered, unlike the master-side test.
                        if (race != null && race.HasConnectedPlayers() && race.HasEnoughtConnectedPlayersToRace()) {
                            if (currentPlayer.IsMaster) {
                                currentPlayer.IsMaster = false;
                                // Same hand-over as on the master side: flag the new master, send
                                // it MASTER, then tell every racer the host name.
                                RemoteNetworkPlayer newMaster = race.SelectNextMaster();
                                newMaster.IsMaster = true;
                                using (Message playerMessage = Message.Create(GameTags.PlayerTags.MASTER, new MasterServerEvent(newMaster.ID, true))) {
                                    newMaster.Client.SendMessage(playerMessage, SendMode.Reliable);
                                }
                                foreach (RemoteNetworkPlayer player in race.GetPlayers().Values) {
                                    using (Message playerMessage = Message.Create(GameTags.PlayerTags.UPDATE_MASTER_HOST, new MasterHostEvent(player.ID, race.getCurrentMaster().PlayerName))) {
                                        player.Client.SendMessage(playerMessage, SendMode.Reliable);
                                    }
                                }
                            }
                        } else if (ServerSideBalanceMode.Individual.Equals(RaceManager.Instance().GetBalanceMode()) || 
                            (ServerSideBalanceMode.Balanced.Equals(RaceManager.Instance().GetBalanceMode()) && RaceManager.Instance().IsMasterOfBalance()) || 
                            (ServerSideBalanceMode.Mixed.Equals(RaceManager.Instance().GetBalanceMode()) && RaceManager.Instance().IsMasterOfBalance())
                        ) {
                            RaceManager.Instance().TriggerAutoFinishRaceByDisconnection(currentPlayer.RaceId);
                        }
                    }
                }
            }
		}

        
        #endregion

        #region Player actions

        /// <summary>
        /// Echoes the heartbeat unchanged back to its sender so the client can measure liveness;
        /// the reader is opened but nothing is read.
        /// </summary>
        private void OnPlayerHearthBeat(IClient client, Message message)
		{
            // PlayerExists(client) with one argument resolves to the locked overload that checks
            // connectedPlayers only, so connecting clients fail this test and are disconnected.
            if (PlayerExists(client)) {
                using (DarkRiftReader reader = message.GetReader()) {
                    client.SendMessage(message, SendMode.Reliable);
                }
            } else {
                client.Disconnect();
            }
        }

		/// <summary>
		/// Reads the player ID and a send mode from the header, then returns the same message to
		/// the sender in that mode. The client thereby chooses whether the ping travels reliably or
		/// not.
		/// </summary>
		private void OnPlayerPing(IClient client, Message message)
		{
            if (PlayerExists(client)) {
                using (DarkRiftReader reader = message.GetReader()) {
                    ushort playerId = reader.ReadUInt16();
                    // The second ushort is cast directly to SendMode, so the client encodes the
                    // enum's numeric value.
                    SendMode sendMode = (SendMode)reader.ReadUInt16();
                    client.SendMessage(message, sendMode);
                }
            } else {
                client.Disconnect();
            }
        }

        /// <summary>
        /// Same echo as OnPlayerPing, kept under its own tag so race pings can be told apart by the
        /// client.
        /// </summary>
        private void OnPlayerPingRace(IClient client, Message message) {
            if (PlayerExists(client)) {
                using (DarkRiftReader reader = message.GetReader()) {
                    ushort playerId = reader.ReadUInt16();
                    SendMode sendMode = (SendMode)reader.ReadUInt16();
                    client.SendMessage(message, sendMode);
                }
            } else {
                client.Disconnect();
            }
        }

        /// <summary>
        /// Relays chat by channel after reading a header of sender ID, channel byte, and the
        /// recipient, sender and text strings. Channel 0 goes to every connected client, sender
        /// included; channel 2 goes to the recipient and the sender named in the message; any other
        /// channel is dropped.
        /// </summary>
        private void OnChatMessage(IClient client, Message message) {
            if (PlayerExists(client)) {
                using (DarkRiftReader reader = message.GetReader()) {
                    ushort senderID = reader.ReadUInt16();
                    byte chatChannel = reader.ReadByte();
                    string to = reader.ReadString();
                    string from = reader.ReadString();
                    string msg = reader.ReadString();
                    if (chatChannel == 0) {
                        // Sending happens under the lock so the set of recipients cannot change
                        // mid-broadcast.
                        lock (connectedPlayers) {
                            foreach (KeyValuePair<IClient, RemoteNetworkPlayer> kpConnectedPlayer in connectedPlayers) {
                                kpConnectedPlayer.Key.SendMessage(message, SendMode.Reliable);
                            }
                        }
                    } else if (chatChannel == 2) {
                        // Names are matched exactly against PlayerName; the existence check comes
                        // first because LocateClient uses First and throws when no name matches.
                        if (PlayerExists(to)) {
                            LocateClient(to).SendMessage(message, SendMode.Reliable);
                        }
                        // The "from" name comes from the message body, not from the sending
                        // client's record, and the sender gets its own copy as confirmation.
                        if (PlayerExists(from)) {
                            LocateClient(from).SendMessage(message, SendMode.Reliable);
                        }
                    }
                }
            } else {
                client.Disconnect();
            }
        }

        /// <summary>
        /// Lets a client ask a non-master server to drop it; no PlayerExists check is made, so
        /// unidentified clients are dropped too.
        /// </summary>
        private void OnForceDisconnection(IClient client, Message message) {
            if (ServerSideBalanceMode.Balanced.Equals(RaceManager.Instance().GetBalanceMode()) && !RaceManager.Instance().IsMasterOfBalance() ||
                ServerSideBalanceMode.Mixed.Equals(RaceManager.Instance().GetBalanceMode()) && !RaceManager.Instance().IsMasterOfBalance()
            ) {
                client.Disconnect();
            }
        }

        /// <summary>
        /// Records which servers a player can reach and how quickly. Connecting clients are
        /// accepted too, because PlayerExists(client, true) also checks connectingPlayers.
        /// </summary>
        private void OnServerList(IClient client, Message message) {
            if (PlayerExists(client, true)) {
                RemoteNetworkPlayer player = null;
                // The identified record is preferred; connectingPlayers is the fallback for a
                // client that has not sent IDENTIFY yet.
                if (connectedPlayers.ContainsKey(client)) {
                    lock (connectedPlayers) {
                        player = connectedPlayers[client];
                    }
                }
                if (player == null) {
                    if (connectingPlayers.ContainsKey(client)) {
                        lock (connectingPlayers) {
                            player = connectingPlayers[client];
                        }
                    }
                }
                if (player != null) {
                    using (DarkRiftReader reader = message.GetReader()) {
                        ushort senderID = reader.ReadUInt16();
                        byte serversUpdated = reader.ReadByte();
                        // The byte count drives the loop: a count of 2 reads two records, each a
                        // server ID byte, an online flag and a ushort response time; a count of 0
                        // reads nothing.
                        while (serversUpdated > 0) {
                            RemoteNetworkServerInfo serverInfo = null;
                            byte serverID = reader.ReadByte();
                            bool online = reader.ReadBoolean();
                            ushort responseTime = reader.ReadUInt16();
                            // Existing entries are updated in place, and unknown server IDs get a
                            // new entry registered on the player.
                            if (player.ServersExists(serverID)) {
                                serverInfo = player.GetServer(serverID);
                            } else {
                                serverInfo = new RemoteNetworkServerInfo(serverID);
                                player.RegisterServer(serverInfo);
                            }
                            serverInfo.ServerID = serverID;
                            serverInfo.Online = online;
                            serverInfo.ResponseTime = responseTime;
                            // Client reports never mark a server as master; Master is reset to
                            // false on every update.
                            serverInfo.Master = false;
                            serversUpdated--;
                        }
                    }
                }
            } else {
                client.Disconnect();
            }
        }

        /// <summary>
        /// Relays a state update to other racers using each receiver's own UpdateSendMode. A player
        /// in a race has its message broadcast to every other client with the same RaceId.
        /// Otherwise a header of player ID, race ID and master flag is read, the sender is
        /// re-registered in the race as a backup, and the named player becomes the target.
        /// </summary>
        private void OnPlayerUpdate(IClient client, Message message)
		{
            if (PlayerExists(client)) {
                RemoteNetworkPlayer currentPlayer = null;
                lock (connectedPlayers) {
                    currentPlayer = connectedPlayers[client];
                }
                using (DarkRiftReader reader = message.GetReader()) {
                    RemoteNetworkPlayer connectedPlayer = null;
                    bool isMasterEvent = false;
                    // For a player stored in connectedPlayers, IsPlayerOnRace reduces to
                    // IsIntoRace, because the player itself has a matching RaceId.
                    if (!IsPlayerOnRace(currentPlayer)) {
                        ushort playerId = reader.ReadUInt16();
                        ushort raceId = reader.ReadUInt16();
                        isMasterEvent = reader.ReadBoolean();
                        // The race ID in the message is tried first, and the player's own RaceId
                        // is the fallback when that race is not found.
                        RemoteNetworkRace race = RaceManager.Instance().LocateRace(raceId);
                        if (race == null) {
                            race = RaceManager.Instance().LocateRace(currentPlayer.RaceId);
                        }
                        // Backup
                        if (race != null) {
                            // Re-registering the sender restores it in the race's player map after
                            // it was dropped there.
                            race.RegisterPlayer(client, currentPlayer);
                        }
                        if (PlayerIdExists(playerId)) {
                            connectedPlayer = LocatePlayer(playerId);
                        }
                    }
                    // The sender is always excluded from the recipients. With a master event and a
                    // resolved target, only the sender is excluded.
                    IClient[] excludedTargets = connectedPlayer != null && !isMasterEvent ? new IClient[] { client, connectedPlayer.Client } : new IClient[] { client };
                    foreach (IClient conectedClient in GetPlayersOnSameRace(client).Except(excludedTargets)) {
                        // With no target every other client on the race receives the update; with
                        // a master event and a target, only that target does, and only if it
                        // shares the sender's RaceId.
                        if (connectedPlayer == null || conectedClient.Equals(connectedPlayer.Client)) {
                            conectedClient.SendMessage(message, LocatePlayer(conectedClient).UpdateSendMode);
                        }
                    }
                }
            } else {
                client.Disconnect();
            }
        }

		/// <summary>
		/// Forwards a player's input to the current master of the race named in the message, not of
		/// the sender's own race. Nothing is sent when the named player ID is unknown, the race has
		/// no master, or the master's connection is not in the Connected state.
		/// </summary>
		private void OnRemotePlayerInput(IClient client, Message message)
		{
            if (PlayerExists(client)) {
                using (DarkRiftReader reader = message.GetReader()) {
                    ushort playerId = reader.ReadUInt16();
                    ushort raceId = reader.ReadUInt16();
                    if (PlayerIdExists(playerId)) {
                        RemoteNetworkPlayer player;
                        lock (connectedPlayers) {
                            player = LocatePlayer(playerId);
                        }
                        if (player != null) {
                            
                            // Matchmaking dedicated server
                            RemoteNetworkRace race = RaceManager.Instance().LocateRace(raceId);
                            if (race != null && race.hasMasterPlayer()) {
                                RemoteNetworkPlayer master = race.getCurrentMaster();
                                if (master != null) {
                                    if (ConnectionState.Connected.Equals(master.Client.ConnectionState)) {
                                        // SendMessage returns false when the send fails; that is
                                        // only logged, and the input is not retried.
                                        if (!master.Client.SendMessage(message, master.UpdateSendMode)) {
                                            LogMessage(string.Format("OnRemotePlayerInput sent failed {0}", playerId));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            } else {
                client.Disconnect();
            }
        }

        /// <summary>
        /// Delivers the master's reply to the player ID in the header using that player's
        /// UpdateSendMode. When the ID is unknown on a non-master server, the player's match-making
        /// link is treated as broken, and the race's master server connection is asked once to
        /// reconnect it.
        /// </summary>
        private void OnRemotePlayerInputBack(IClient client, Message message)
        {
            if (PlayerExists(client)) {
                using (DarkRiftReader reader = message.GetReader()) {
                    ushort playerId = reader.ReadUInt16();
                    ushort raceId = reader.ReadUInt16();
                    // The target is the player named in the message, not the sending client, which
                    // is usually the race master.
                    if (PlayerIdExists(playerId)) {
                        RemoteNetworkPlayer player;
                        lock (connectedPlayers) {
                            player = LocatePlayer(playerId);
                        }
                        if (player != null) {
                            if (!player.Client.SendMessage(message, player.UpdateSendMode)) {
                                LogMessage(string.Format("OnRemotePlayerInputBack sent failed {0}", playerId));
                            }
                        } else {
                            LogMessage(string.Format("OnRemotePlayerInputBack player is null {0}", playerId));
                        }
                    } else {
                        LogMessage(string.Format("OnRemotePlayerInputBack player not exists {0}", playerId));
                        if (ServerSideBalanceMode.Balanced.Equals(RaceManager.Instance().GetBalanceMode()) && !RaceManager.Instance().IsMasterOfBalance() ||
                            ServerSideBalanceMode.Mixed.Equals(RaceManager.Instance().GetBalanceMode()) && !RaceManager.Instance().IsMasterOfBalance()
                        ) {
                            // Match making connection broken, ask to connect again
                            RemoteNetworkRace race = RaceManager.Instance().LocateRace(raceId);
                            if (race != null) {
                                // The pending flag makes the reconnect request go out once per
                                // player, not once for each lost reply while the reconnection is
                                // in progress.
                                if (!race.IsPlayerPending(playerId)) {
                                    LogMessage(string.Format("Input Back failed, the connection will be forced {0}", playerId));
                                    // PLAYER_RACE_CONNECT with the player and race IDs goes to the
                                    // race's master server connection, not to any player.
                                    using (Message playerMessage = Message.Create(GameTags.RaceTags.PLAYER_RACE_CONNECT, new ForcePlayerRaceEvent(playerId, raceId))) {
                                        race.GetMasterServerConnection().SendMessage(playerMessage, SendMode.Reliable);
                                    }
                                    race.RegisterPlayerPending(playerId);
                                }
                            }
                        }
                    }
                }
            } else {
                client.Disconnect();
            }
        }

        /// <summary>
        /// Routes a ping reply to the player ID in the header, the same way OnRemotePlayerInputBack
        /// routes input replies, but with no reconnect fallback.
        /// </summary>
        private void OnRemotePlayerPingBack(IClient client, Message message) {
            if (PlayerExists(client)) {
                using (DarkRiftReader reader = message.GetReader()) {
                    ushort playerId = reader.ReadUInt16();
                    ushort raceId = reader.ReadUInt16();
                    if (PlayerIdExists(playerId)) {
                        RemoteNetworkPlayer player;
                        lock (connectedPlayers) {
                            player = LocatePlayer(playerId);
                        }
                        if (player != null) {
                            if (!player.Client.SendMessage(message, player.UpdateSendMode)) {
                                LogMessage(string.Format("OnRemotePlayerPingBack sent failed {0}", playerId));
                            }
                        } else {
                            LogMessage(string.Format("OnRemotePlayerPingBack player is null {0}", playerId));
                        }
                    }
                }
            } else {
                client.Disconnect();
            }
        }

        /// <summary>
        /// Relays a speaking indicator reliably: to every other racer while the sender is in a
        /// race, otherwise to each player on the sender's friend list.
        /// </summary>
        private void OnPlayerSpeak(IClient client, Message message) {
            if (PlayerExists(client)) {
                RemoteNetworkPlayer currentPlayer;
                lock (connectedPlayers) {
                    currentPlayer = connectedPlayers[client];
                }
                using (DarkRiftReader reader = message.GetReader()) {
                    ushort playerId = reader.ReadUInt16();
                    if (IsPlayerOnRace(currentPlayer)) {
                        // Sync voice messages on race
                        foreach (IClient conectedClient in GetPlayersOnSameRace(client).Except(new IClient[] { client })) {
                            conectedClient.SendMessage(message, SendMode.Reliable);
                        }
                    } else {
                        // Sync voice messages on favorites
                        foreach (RemoteNetworkPlayer friend in currentPlayer.GetFriends()) {
                            friend.Client.SendMessage(message, SendMode.Reliable);
                        }
                    }
                }
            } else {
                client.Disconnect();
            }
        }

        /// <summary>
        /// Marks the sender ready, tells the race, and starts the race once AllPlayerIsReadyToPlay
        /// holds. Races with fake players first send READY_FAKE to each racer and start with 3000,
        /// plain races with 1000.
        /// </summary>
        private void OnPlayerReadyToRace(IClient client, Message message) {
            if (PlayerExists(client)) {
                RemoteNetworkPlayer currentPlayer;
                lock (connectedPlayers) {
                    currentPlayer = connectedPlayers[client];
                }

                using (DarkRiftReader reader = message.GetReader()) {
                    ushort playerId = reader.ReadUInt16();
                    ushort raceId = reader.ReadUInt16();
                    bool isMasterEvent = reader.ReadBoolean();
                    // The flag is set before the readiness test below, so the last player to
                    // report is already counted as ready.
                    currentPlayer.ReadyToStart = true;
                    if (IsPlayerOnRace(currentPlayer)) {
                        // Broadcast ready to start for everyone on the race
                        foreach (IClient conectedClient in GetPlayersOnSameRace(client)) {
                            conectedClient.SendMessage(message, SendMode.Reliable);
                        }
                    }
                    // RaceId above zero is the test for having a race here; the header's race ID
                    // is read but not used.
                    if (currentPlayer.RaceId > 0) {
                        RemoteNetworkRace race = RaceManager.Instance().LocateRace(currentPlayer.RaceId);
                        if (race != null) {
                            if (race.HasFakePlayersOnRace()) {
                                if (race.AllPlayerIsReadyToPlay()) {
                                    foreach (RemoteNetworkPlayer player in race.GetPlayers().Values) {
                                        using (Message playerMessage = Message.Create(GameTags.PlayerTags.READY_FAKE, new ReadyFakeEvent(player.ID, race.ID))) {
                                            player.Client.SendMessage(playerMessage, SendMode.Reliable);
                                            LogMessage("Fake players ready to the race");
                                        }
                                    }
                                    // Cancels the race's pending delayed task before starting, so
                                    // that task does not also run once this start is scheduled.
                                    race.CancelDelayedTask();
                                    RaceManager.Instance().StartRace(race, 3000);
                                }
                            } else { 
                                // Start race when every body is ready
                                if (race.AllPlayerIsReadyToPlay()) {
                                    race.CancelDelayedTask();
                                    RaceManager.Instance().StartRace(race, 1000);
                                }
                            }
                        }
                    }
                }
            } else {
                client.Disconnect();
            }
        }

        /// <summary>
        /// Mutes or unmutes a target player for the sender only, then confirms to the sender with a
        /// PLAYER_MUTE_STATUS message carrying both IDs and the flag. An unknown target ID changes
        /// nothing and sends no reply.
        /// </summary>
        private void OnPlayerMuteStatus(IClient client, Message message) {
            if (PlayerExists(client)) {
                RemoteNetworkPlayer currentPlayer;
                lock (connectedPlayers) {
                    currentPlayer = connectedPlayers[client];
                }
                using (DarkRiftReader reader = message.GetReader()) {
                    ushort playerId = reader.ReadUInt16();
                    ushort targetId = reader.ReadUInt16();
                    bool mute = reader.ReadBoolean();
                    RemoteNetworkPlayer targetPlayer = LocatePlayer(targetId);
                    if (targetPlayer != null) {
                        if (mute) {
                            // The mute is stored on the sender's record; CheckToSendVoiceData
                            // checks it in both directions, so either side muting blocks voice
                            // both ways.
                            currentPlayer.MuteFriend(targetPlayer);
                        } else {
                            currentPlayer.UnMuteFriend(targetPlayer);
                        }
                        using (Message playerMessage = Message.Create(GameTags.PlayerTags.PLAYER_MUTE_STATUS, new PlayerMuteEvent(currentPlayer.ID, targetPlayer.ID, mute))) {
                            client.SendMessage(playerMessage, SendMode.Reliable);
                        }
                    }
                }
            } else {
                client.Disconnect();
            }
        }

		/// <summary>
		/// Stores a racer's standing as reported by a client: human players update their own
		/// record, while bots update the AI configuration held by the race.
		/// </summary>
		private void OnPlayerColocation(IClient client, Message message)
		{
            if (PlayerExists(client)) {
                lock (connectedPlayers) {
                    RemoteNetworkPlayer currentPlayer = connectedPlayers[client];
                }
                using (DarkRiftReader reader = message.GetReader()) {
                    ushort playerId = reader.ReadUInt16();
                    ushort playerColocation = reader.ReadUInt16();
                    ushort raceId = reader.ReadUInt16();
                    bool isBot = reader.ReadBoolean();
                    // For humans the race only has to exist; it is not checked that the player
                    // belongs to that race.
                    if (!isBot) {
                        if (PlayerIdExists(playerId)) {
                            RemoteNetworkPlayer player = LocatePlayer(playerId);
                            RemoteNetworkRace race = RaceManager.Instance().LocateRace(raceId);
                            if (player != null && race != null) {
                                player.Colocation = playerColocation;
                            }
                        }
                    } else {
                        if (RaceManager.Instance().RaceExists(raceId)) {
                            RemoteNetworkRace race = RaceManager.Instance().LocateRace(raceId);
                            // Bot IDs are looked up in the race's own AI list, not among connected
                            // players.
                            if (race.HasAiPlayerId(playerId)) {
                                AiPlayerConfigure aiPlayer = race.LocateAiPlayer(playerId);
                                if (aiPlayer != null) {
                                    aiPlayer.Colocation = playerColocation;
                                }
                            }
                        }
                    }
                }
            } else {
                client.Disconnect();
            }
        }

		/// <summary>
		/// Finishes the handshake and applies a client's profile. The whole profile is read first
		/// so the reader is consumed whatever happens next. A connecting client is promoted to
		/// connectedPlayers, taking over any earlier record with the same PlayFab ID and that
		/// record's race seat. A connected client only refreshes its profile, and an unknown client
		/// is disconnected.
		/// </summary>
		private void OnPlayerIdentify(IClient client, Message message)
		{
            RemoteNetworkPlayer currentPlayer = null;
            ushort id = 0;
            string playfabId = string.Empty;
            string name = string.Empty;
            ushort level = 0;
            ushort character = 0;
            ushort vehicle = 0;
            ushort primaryWeapon = 0;
            ushort secondaryWeapon = 0;
            ColorNetwork colorNetwork = null;
            ushort deviceType = 0;
            using (DarkRiftReader reader = message.GetReader()) {
                id = reader.ReadUInt16();
                playfabId = reader.ReadString();
                name = reader.ReadString();
                level = reader.ReadUInt16();
                character = reader.ReadUInt16();
                vehicle = reader.ReadUInt16();
                primaryWeapon = reader.ReadUInt16();
                secondaryWeapon = reader.ReadUInt16();
                // Colour arrives as three floats in the order ColorNetwork's constructor takes
                // them.
                colorNetwork = new ColorNetwork(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                deviceType = reader.ReadUInt16();
            }
            if (connectingPlayers.ContainsKey(client)) {
                lock (connectingPlayers) {
                    currentPlayer = connectingPlayers[client];
                }
                // An empty PlayFab ID skips reconnection matching, so such a player always starts
                // without a race.
                if (!string.IsNullOrEmpty(playfabId)) {
                    // The current record's PlayfabId is only set further down, and it is not in
                    // connectedPlayers yet, so this lookup can only find an older record.
                    if (PlayFabIdExists(playfabId)) {
                        RemoteNetworkPlayer player = LocatePlayerByPlayFabId(playfabId);
                        lock (connectedPlayers) {
                            // The old record is removed by its old client key, which frees the
                            // player's slot for the new connection.
                            connectedPlayers.Remove(player.Client);
                        }
                        if (player.IsIntoRace()) {
                            RemoteNetworkRace race = RaceManager.Instance().LocateRace(player.RaceId);
                            // The race's player set is swapped under a lock on the race, so the
                            // old and new records are never both registered.
                            lock (race) {
                                currentPlayer.RaceId = player.RaceId;
                                race.UnregisterPlayer(player);
                                race.RegisterPlayer(currentPlayer.Client, currentPlayer);
                            }
                            // The pending delayed task is cancelled when the race has already
                            // started or the returning player restores enough connected players;
                            // otherwise it keeps running.
                            if (race.IsStarted()) {
                                race.CancelDelayedTask();
                            } else if (race.HasEnoughtConnectedPlayersToRace()) {
                                race.CancelDelayedTask();
                            }
                        }
                    }
                }
                // The client is added to connectedPlayers before leaving connectingPlayers, so
                // PlayerExists(client, true) stays true throughout the move.
                lock (connectedPlayers) {
                    connectedPlayers.Add(client, currentPlayer);
                }
                lock (connectingPlayers) {
                    connectingPlayers.Remove(client);
                }
            } else if (connectedPlayers.ContainsKey(client)) {
                lock (connectedPlayers) {
                    currentPlayer = connectedPlayers[client];
                }
            }
            if (currentPlayer != null) {
                // Clears the flag set by OnClientDisconnected, for a player who had only been
                // marked disconnected.
                if (currentPlayer.Disconnected) { 
                    currentPlayer.Disconnected = false;
                }
                // Another player with the same name gets a numeric suffix, and the final name is
                // what the client is told below.
                currentPlayer.PlayerName = FixDoublePlayerName(client, name);
                currentPlayer.Level = level;
                currentPlayer.Character = character;
                currentPlayer.Vehicle = vehicle;
                currentPlayer.PrimaryWeapon = primaryWeapon;
                currentPlayer.SecondaryWeapon = secondaryWeapon;
                currentPlayer.Color = colorNetwork;
                currentPlayer.Device = (PlayerDeviceType)deviceType;
                currentPlayer.PlayfabId = playfabId;

                // IDENTIFY is echoed back with the stored values, so the client learns its
                // possibly renamed name; the device type is not included.
                using (Message playerMessage = Message.Create(GameTags.PlayerTags.IDENTIFY,
                    new PlayerIdentifyEvent(currentPlayer.ID, currentPlayer.PlayfabId, currentPlayer.PlayerName, currentPlayer.Level, currentPlayer.Character, currentPlayer.Vehicle, currentPlayer.PrimaryWeapon, currentPlayer.SecondaryWeapon, currentPlayer.Color))) {
                    client.SendMessage(playerMessage, SendMode.Reliable);
                }
                // Friend syncing runs only after the player is in connectedPlayers, so the player
                // is found when others are matched against it.
                SendPlayerFriendListOnPrivate(currentPlayer);
            } else {
                client.Disconnect();
            }
        }

        /// <summary>
        /// Builds friendships from a client-sent list of PlayFab IDs. Links form with connected
        /// players on the list, and the other side gets a pending-friend notice unless it already
        /// lists this player. Players who list this one but are not listed back are sent to this
        /// player as pending. Mutual friends then exchange IDENTIFY profiles.
        /// </summary>
        private void OnPlayerFriendList(IClient client, Message message) {
            if (PlayerExists(client)) {
                RemoteNetworkPlayer player;
                lock (connectedPlayers) {
                    player = connectedPlayers[client];
                }
                using (DarkRiftReader reader = message.GetReader()) {
                    ushort senderID = reader.ReadUInt16();
                    ushort friendCount = reader.ReadUInt16();
                    // The post-decrement runs the loop exactly friendCount times; a count of 0
                    // reads no strings.
                    while (friendCount-- > 0) {
                        player.RegisterPlayFabFriend(reader.ReadString());
                    }
                }
                foreach (string friendPlayfabId in player.GetFriendsPlayfabId()) {
                    if (!string.IsNullOrEmpty(friendPlayfabId)) {
                        if (PlayFabIdExists(friendPlayfabId)) {
                            RemoteNetworkPlayer friend = LocatePlayerByPlayFabId(friendPlayfabId);
                            if (friend != null) {
                                player.AddFriend(friend);
                                // Only a friend who already lists this player gets the reverse
                                // link; otherwise that friend is sent PENDING_FRIEND with this
                                // player's ID and name.
                                if (friend.IsFriend(player)) {
                                    friend.AddFriend(player);
                                } else {
                                    using (Message playerMessage = Message.Create(GameTags.PlayerTags.PENDING_FRIEND,
                                        new PendingFriendNotify(friend.ID, player.PlayfabId, player.PlayerName))) {
                                        friend.Client.SendMessage(playerMessage, SendMode.Reliable);
                                    }
                                }
                            }
                        }
                    }
                }
                // Sync has friend
                foreach (RemoteNetworkPlayer friend in GetPlayers().Where(x => x.Value.GetFriendsPlayfabId().Contains(player.PlayfabId)).Select(x => x.Value)) {
                    // Players without a PlayFab ID are skipped, since IsFriend is matched on
                    // PlayFab IDs.
                    if (!string.IsNullOrEmpty(friend.PlayfabId)) {
                        if (!player.IsFriend(friend.PlayfabId)) {
                            using (Message playerMessage = Message.Create(GameTags.PlayerTags.PENDING_FRIEND,
                                new PendingFriendNotify(player.ID, friend.PlayfabId, friend.PlayerName))) {
                                player.Client.SendMessage(playerMessage, SendMode.Reliable);
                            }
                        }
                    }
                }

                // Sync mutual friend
                foreach (RemoteNetworkPlayer friendPlayer in player.GetFriends(true)) {
                    // Both PlayFab IDs must be present, because mutual friendship is tested by ID
                    // in each direction.
                    if (!string.IsNullOrEmpty(player.PlayfabId) && !string.IsNullOrEmpty(friendPlayer.PlayfabId)) {
                        // First message sends the friend's profile to this client; the identical
                        // test below sends this player's profile to the friend.
                        if (friendPlayer.IsFriend(player.PlayfabId) && player.IsFriend(friendPlayer.PlayfabId)) {
                            using (Message playerMessage = Message.Create(GameTags.PlayerTags.IDENTIFY,
                                new PlayerIdentifyEvent(friendPlayer.ID, friendPlayer.PlayfabId, friendPlayer.PlayerName, friendPlayer.Level, friendPlayer.Character, friendPlayer.Vehicle, friendPlayer.PrimaryWeapon, friendPlayer.SecondaryWeapon, friendPlayer.Color))) {
                                client.SendMessage(playerMessage, SendMode.Reliable);
                            }
                        }
                        if (friendPlayer.IsFriend(player.PlayfabId) && player.IsFriend(friendPlayer.PlayfabId)) {
                            using (Message playerMessage = Message.Create(GameTags.PlayerTags.IDENTIFY,
                                new PlayerIdentifyEvent(player.ID, player.PlayfabId, player.PlayerName, player.Level, player.Character, player.Vehicle, player.PrimaryWeapon, player.SecondaryWeapon, player.Color))) {
                                friendPlayer.Client.SendMessage(playerMessage, SendMode.Reliable);
                            }
                        }
                    }
                }
            } else {
                client.Disconnect();
            }
        }

        /// <summary>
        /// Ignores the message body and links the sender with every connected player through
        /// SendPlayerFriendListOnPrivate.
        /// </summary>
        private void OnPlayerFriendListOnPrivate(IClient client, Message message) {
            if (PlayerExists(client)) {
                RemoteNetworkPlayer player;
                lock (connectedPlayers) {
                    player = connectedPlayers[client];
                }
                SendPlayerFriendListOnPrivate(player);
            } else {
                client.Disconnect();
            }
        }

        /// <summary>
        /// Parses a vehicle event and relays it by its destination. The header holds the player ID,
        /// position, rotation and event command; the command selects the argument types read next.
        /// Everyone-events go to the other racers, and Master-events go to the race's current
        /// master. With CHEAT_DETECTION on, a new message is built from the parsed fields, so only
        /// those fields are forwarded; otherwise the original bytes are passed on.
        /// </summary>
        private void OnPlayerRaceEvent(IClient client, Message message)
        {
            if (PlayerExists(client)) {
                RemoteNetworkPlayer player;
                lock (connectedPlayers) {
                    player = connectedPlayers[client];
                }

                using (DarkRiftReader reader = message.GetReader()) {
                    List<object> arguments = new List<object>();
                    ushort playerId = reader.ReadUInt16();
                    Vector3Network position = reader.ReadSerializable<Vector3Network>();
                    Vector3Network rotation = reader.ReadSerializable<Vector3Network>();

                    ushort eventCommand = reader.ReadUInt16();
                    // Argument types come from VEHICLE_EVENT_ARGS for the command, so the client
                    // must write the arguments in exactly that order for the read to stay aligned.
                    Type[] playithEventArgs = RaceEvents.VEHICLE_EVENT_ARGS[eventCommand];
                    foreach (Type playithEventArg in playithEventArgs) {
                        arguments.Add(SerializeUtils.ReadArgument(reader, playithEventArg));
                    }

                    // Refresh player position
                    if (player.ID.Equals(playerId)) {
                        // Position and rotation change together under the player's lock, for code
                        // that locks the same player.
                        lock (player) {
                            player.Position = position;
                            player.Rotation = rotation;
                        }
                    }
                    if (GlobalConfig.CHEAT_DETECTION) {
                        using (Message playerMessage = Message.Create(GameTags.PlayerTags.PLAYER_EVENT, new PlayerEvent(playerId, position, rotation, eventCommand, arguments.ToArray()))) {
                            // Destinations other than Everyone and Master are not forwarded at
                            // all.
                            if (RaceEvents.TargetEvent.Everyone.Equals(RaceEvents.VEHICLE_EVENT_DESTINATION[eventCommand])) {
                                foreach (IClient conectedClient in GetPlayersOnSameRace(client).Except(new IClient[] { client })) {
                                    conectedClient.SendMessage(playerMessage, SendMode.Reliable);
                                }
                            } else if (RaceEvents.TargetEvent.Master.Equals(RaceEvents.VEHICLE_EVENT_DESTINATION[eventCommand])) {
                                // Reroute player master event to master on match making dedicated mode
                                RemoteNetworkRace race = RaceManager.Instance().LocateRace(player.RaceId);
                                if (race != null) {
                                    RemoteNetworkPlayer master = race.getCurrentMaster();
                                    if (master != null) {
                                        master.Client.SendMessage(playerMessage, SendMode.Reliable);
                                    } else {
                                        LogError(string.Format("Master player not found on race {0}", player.RaceId));
                                    }
                                } else {
                                    LogError(string.Format("Race not found {0}", player.RaceId));
                                }
                            }
                        }
                    } else {
                        if (RaceEvents.TargetEvent.Everyone.Equals(RaceEvents.VEHICLE_EVENT_DESTINATION[eventCommand])) {
                            foreach (IClient conectedClient in GetPlayersOnSameRace(client).Except(new IClient[] { client })) {
                                conectedClient.SendMessage(message, SendMode.Reliable);
                            }
                        } else if (RaceEvents.TargetEvent.Master.Equals(RaceEvents.VEHICLE_EVENT_DESTINATION[eventCommand])) {
                            // Reroute player master event to master on match making dedicated mode
                            RemoteNetworkRace race = RaceManager.Instance().LocateRace(player.RaceId);
                            if (race != null) {
                                RemoteNetworkPlayer master = race.getCurrentMaster();
                                if (master != null) {
                                    master.Client.SendMessage(message, SendMode.Reliable);
                                } else {
                                    LogError(string.Format("Master player not found on race {0}", player.RaceId));
                                }
                            } else {
                                LogError(string.Format("Race not found {0}", player.RaceId));
                            }
                        }
                    }
                }
            } else {
                client.Disconnect();
            }
        }

        /// <summary>
        /// Relays narration to every other racer, reading its arguments by the types in
        /// NARRATION_EVENT_ARGS for the command. With CHEAT_DETECTION on, the message is rebuilt
        /// from the parsed values; otherwise the original is forwarded.
        /// </summary>
        private void OnNarrationEvent(IClient client, Message message) {
            if (PlayerExists(client)) {
                using (DarkRiftReader reader = message.GetReader()) {
                    List<object> arguments = new List<object>();
                    ushort playerId = reader.ReadUInt16();
                    ushort eventCommand = reader.ReadUInt16();
                    Type[] playithEventArgs = RaceEvents.NARRATION_EVENT_ARGS[eventCommand];
                    foreach (Type playithEventArg in playithEventArgs) {
                        arguments.Add(SerializeUtils.ReadArgument(reader, playithEventArg));
                    }
                    LogMessage(string.Format("Narration event received {0}", eventCommand));
                    if (GlobalConfig.CHEAT_DETECTION) {
                        using (Message playerMessage = Message.Create(GameTags.RaceTags.PLAY_NARRATION, new NarrationEvent(playerId, eventCommand, arguments.ToArray()))) {
                            foreach (IClient conectedClient in GetPlayersOnSameRace(client).Except(new IClient[] { client })) {
                                conectedClient.SendMessage(playerMessage, SendMode.Reliable);
                            }
                        }
                    } else {
                        foreach (IClient conectedClient in GetPlayersOnSameRace(client).Except(new IClient[] { client })) {
                            conectedClient.SendMessage(message, SendMode.Reliable);
                        }
                    }
                }
            } else {
                client.Disconnect();
            }
        }

        /// <summary>
        /// Wraps a message's tag and serialized buffer in an EncryptedMessage built for this
        /// client, under the ENCRYPTED_MESSAGE tag.
        /// </summary>
        private Message OnEncryptMessage(IClient client, Message message) {
            return Message.Create(GameTags.CryptographicTags.ENCRYPTED_MESSAGE, new EncryptedMessage(client, message.Tag, message.ToBuffer()));
        }

        /// <summary>
        /// Reverses the wrapping: after the sender ID, tag and destination header, the remaining
        /// bytes are decrypted with the client's DencryptData and turned back into a message for
        /// that destination.
        /// </summary>
        private Message OnDecryptMessage(IClient client, Message message) {
            Message messageReceived = null;
            using (DarkRiftReader reader = message.GetReader()) {
                // The sender ID and tag are read only to advance the reader to the destination and
                // payload.
                ushort senderId = reader.ReadUInt16();
                ushort tag = reader.ReadUInt16();
                ushort destination = reader.ReadUInt16();
                byte[] decryptedMessage = client.DencryptData(reader.ReadBytes());
                messageReceived = Message.Create(EncryptedMessage.BytesToMessage(decryptedMessage, destination), false);
            }
            return messageReceived;
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Makes the player and every other connected player friends in both directions, by PlayFab
        /// ID and by record, then swaps IDENTIFY profiles with each mutual friend. Linking runs
        /// under the connectedPlayers lock, and the friend list is copied out before the lock is
        /// released, so the sends below run without holding it.
        /// </summary>
        private void SendPlayerFriendListOnPrivate(RemoteNetworkPlayer player) {
            List<RemoteNetworkPlayer> friendPlayers;
            lock (connectedPlayers) {
                foreach (RemoteNetworkPlayer secondPlayer in GetPlayers().Values) {
                    if (!secondPlayer.Equals(player)) {
                        // Registration happens even when a PlayFab ID is empty; such pairs are
                        // linked but skipped by the profile exchange below.
                        player.RegisterPlayFabFriend(secondPlayer.PlayfabId);
                        secondPlayer.RegisterPlayFabFriend(player.PlayfabId);
                        player.AddFriend(secondPlayer);
                        secondPlayer.AddFriend(player);
                    }
                }
                // Taken inside the lock, so the list reflects the links just made.
                friendPlayers = player.GetFriends(true);
            }
            foreach (RemoteNetworkPlayer friendPlayer in friendPlayers) {
                if (!string.IsNullOrEmpty(player.PlayfabId) && !string.IsNullOrEmpty(friendPlayer.PlayfabId)) {
                    // The two identical tests send the friend's profile to this player, then this
                    // player's profile to the friend.
                    if (friendPlayer.IsFriend(player.PlayfabId) && player.IsFriend(friendPlayer.PlayfabId)) {
                        using (Message playerMessage = Message.Create(GameTags.PlayerTags.IDENTIFY,
                            new PlayerIdentifyEvent(friendPlayer.ID, friendPlayer.PlayfabId, friendPlayer.PlayerName, friendPlayer.Level, friendPlayer.Character, friendPlayer.Vehicle, friendPlayer.PrimaryWeapon, friendPlayer.SecondaryWeapon, friendPlayer.Color))) {
                            player.Client.SendMessage(playerMessage, SendMode.Reliable);
                        }
                    }
                    if (friendPlayer.IsFriend(player.PlayfabId) && player.IsFriend(friendPlayer.PlayfabId)) {
                        using (Message playerMessage = Message.Create(GameTags.PlayerTags.IDENTIFY,
                            new PlayerIdentifyEvent(player.ID, player.PlayfabId, player.PlayerName, player.Level, player.Character, player.Vehicle, player.PrimaryWeapon, player.SecondaryWeapon, player.Color))) {
                            friendPlayer.Client.SendMessage(playerMessage, SendMode.Reliable);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True when the player has a race and some connected player shares its RaceId; for a
        /// player stored in connectedPlayers, the second clause is always met by the player itself.
        /// </summary>
        public bool IsPlayerOnRace(RemoteNetworkPlayer player) {
            return player.IsIntoRace() && connectedPlayers.Where(p => p.Value.RaceId.Equals(player.RaceId)).Count() > 0;
        }

        /// <summary>
        /// Locate a client by a existing race
        /// </summary>
        /// <param name="player"></param>
        public IClient[] GetPlayersOnSameRace(RemoteNetworkPlayer player) {
            // The dictionary round trip only collects the keys; the result includes the player's
            // own client if it is stored.
            return connectedPlayers.Where(p => p.Value.RaceId.Equals(player.RaceId)).ToDictionary(p => p.Key, p => p.Value).Keys.ToArray();
        }

        /// <summary>
        /// Locate a client by a existing race
        /// </summary>
        /// <param name="client"></param>
        public IClient[] GetPlayersOnSameRace(IClient client) {
            // The indexer throws KeyNotFoundException for a client not in connectedPlayers, which
            // is why callers check PlayerExists first.
            RemoteNetworkPlayer currentPlayer = connectedPlayers[client];
            return connectedPlayers.Where(p => p.Value.RaceId.Equals(currentPlayer.RaceId)).ToDictionary(p => p.Key, p => p.Value).Keys.ToArray();
        }

        /// <summary>
        /// Locate a client by a previous race
        /// </summary>
        /// <param name="client"></param>
        public IClient[] GetPlayersOnSamePreviousRace(IClient client) {
            // Groups clients by PreviousRaceId instead of RaceId, the caller included.
            RemoteNetworkPlayer currentPlayer = connectedPlayers[client];
            return connectedPlayers.Where(p => p.Value.PreviousRaceId.Equals(currentPlayer.PreviousRaceId)).ToDictionary(p => p.Key, p => p.Value).Keys.ToArray();
        }

        /// <summary>
        /// Locate a client by a existing race
        /// </summary>
        /// <param name="client"></param>
        public IClient GetMasterPlayersRace(IClient client) {
            // First throws InvalidOperationException when no player on that race is flagged
            // master.
            RemoteNetworkPlayer currentPlayer = connectedPlayers[client];
            return connectedPlayers.Where(p => p.Value.RaceId.Equals(currentPlayer.RaceId) && p.Value.IsMaster).ToDictionary(p => p.Key, p => p.Value).Keys.First();
        }

        /// <summary>
        /// Counts the disconnected entries ahead of the first connected one on the race, in
        /// dictionary enumeration order. For example, disconnected, disconnected, connected returns
        /// 2. With no connected entry the total count is returned, and an empty race returns 0.
        /// </summary>
        public ushort GetNextConnectedPlayerIndexOnRace(ushort raceId) {
            ushort index = 0;
            ushort passedIndex = 0;
            IClient[] clients = connectedPlayers.Where(p => p.Value.RaceId.Equals(raceId)).ToDictionary(p => p.Key, p => p.Value).Keys.ToArray();
            foreach (IClient client in clients) {
                if (!connectedPlayers[client].Disconnected) {
                    index = passedIndex;
                    break;
                }
                passedIndex++;
            }
            return passedIndex;
        }

        /// <summary>
        /// Idempotent by client: registering the same client twice keeps the first record.
        /// </summary>
        public void RegisterPlayer(RemoteNetworkPlayer player) {
            lock (connectedPlayers) {
                if (!connectedPlayers.ContainsKey(player.Client)) {
                    connectedPlayers.Add(player.Client, player);
                }
            }
        }

        /// <summary>
        /// Removing an unregistered client is a no-op.
        /// </summary>
        public void UnRegisterPlayer(RemoteNetworkPlayer player) {
            lock (connectedPlayers) {
                if (connectedPlayers.ContainsKey(player.Client)) {
                    connectedPlayers.Remove(player.Client);
                }
            }
        }

        /// <summary>
        /// Returns null for a client that is not connected; connecting clients are not searched.
        /// </summary>
        public RemoteNetworkPlayer LocatePlayer(IClient client) {
            RemoteNetworkPlayer player = null;
            lock (connectedPlayers) {
                if (connectedPlayers.ContainsKey(client)) {
                    player = connectedPlayers[client];
                }
            }
            return player;
        }

        /// <summary>
        /// First throws when the record is not stored; the match uses the record's Equals.
        /// </summary>
        public IClient LocatePlayer(RemoteNetworkPlayer player) {
            return connectedPlayers.First(x => x.Value.Equals(player)).Key;
        }

        /// <summary>
        /// FirstOrDefault on the pairs yields a default pair for an unknown ID, whose Value is
        /// null, so callers get null rather than an exception.
        /// </summary>
        public RemoteNetworkPlayer LocatePlayer(ushort id) {
            return connectedPlayers.FirstOrDefault(x => x.Value.ID.Equals(id)).Value;
        }

        /// <summary>
        /// Exact, case-sensitive comparison, unlike the case-insensitive check in
        /// FixDoublePlayerName.
        /// </summary>
        public bool PlayerExists(string userName) {
            return connectedPlayers.Where(p => p.Value.PlayerName.Equals(userName)).Count() > 0;
        }

        /// <summary>
        /// A call with one argument binds to this overload rather than the one with an optional
        /// flag, so this locked check is what most handlers use.
        /// </summary>
        public bool PlayerExists(IClient client) {
            bool exists = false;
            lock (connectedPlayers) {
                exists = connectedPlayers.ContainsKey(client);
            }
            return exists;
        }

        /// <summary>
        /// First throws when no connected player has the name, so check PlayerExists(string) before
        /// calling.
        /// </summary>
        public RemoteNetworkPlayer LocatePlayer(string userName) {
            return connectedPlayers.First(x => x.Value.PlayerName.Equals(userName)).Value;
        }

        public IClient LocateClient(string userName) {
            return connectedPlayers.First(x => x.Value.PlayerName.Equals(userName)).Key;
        }

        /// <summary>
        /// Only reached when the flag is passed explicitly; with true, a connecting client also
        /// counts.
        /// </summary>
        public bool PlayerExists(IClient client, bool includeConnecting = false) {
            return connectedPlayers.ContainsKey(client) || (includeConnecting && connectingPlayers.ContainsKey(client));
        }

        /// <summary>
        /// Matches the DarkRift client ID on the key, not the game player ID used by
        /// PlayerIdExists.
        /// </summary>
        public bool PlayerKeyExists(ushort clientId) {
            return connectedPlayers.Where(p => p.Key.ID.Equals(clientId)).Count() > 0;
        }

        public bool PlayerIdExists(ushort clientId) {
            return connectedPlayers.Where(p => p.Value.ID.Equals(clientId)).Count() > 0;
        }

        /// <summary>
        /// Calling Equals on the argument tolerates records with a null PlayfabId; callers pass
        /// only non-empty IDs.
        /// </summary>
        public bool PlayFabIdExists(string playfabId) {
            lock (connectedPlayers) {
                return connectedPlayers.Where(x => playfabId.Equals(x.Value.PlayfabId)).Count() > 0;
            }
        }

        /// <summary>
        /// First throws when nothing matches, so PlayFabIdExists is checked before this is called.
        /// </summary>
        public RemoteNetworkPlayer LocatePlayerByPlayFabId(string playfabId) {
            lock (connectedPlayers) {
                return connectedPlayers.First(x => playfabId.Equals(x.Value.PlayfabId)).Value;
            }
        }

        public IClient LocateClientByPlayFabId(string playfabId) {
            return connectedPlayers.First(x => x.Value.PlayfabId.Equals(playfabId)).Key;
        }

        /// <summary>
        /// Returns the live dictionary, not a copy, so callers share it with the handlers that lock
        /// on it.
        /// </summary>
        public Dictionary<IClient, RemoteNetworkPlayer> GetPlayers() {
            return connectedPlayers;
        }

        /// <summary>
        /// Runs the action on the thread pool after the delay in milliseconds and returns the token
        /// source that cancels it. For example, ExecuteDelayed(3000, f) runs f about three seconds
        /// later. Cancelling first makes Task.Delay throw inside the task, so f never runs;
        /// cancelling after f has started has no effect.
        /// </summary>
        public CancellationTokenSource ExecuteDelayed(int delayTime, Action method) {
            CancellationTokenSource cancelationTask = new CancellationTokenSource();
            Task task = Task.Run(async () => {
                await Task.Delay(delayTime, cancelationTask.Token);
                // Runs on a pool thread, not on a message handler thread, so the action must take
                // whatever locks it needs.
                method.Invoke();
            });
            return cancelationTask;
        }

        /// <summary>
        /// Counts other clients whose names match case-insensitively after trimming, and appends
        /// that count. For example, "Bob" with others named "bob " and "BOB" becomes "Bob_2". The
        /// caller's own client is excluded, so re-identifying under the same name does not rename
        /// the player, and a unique name is returned unchanged.
        /// </summary>
        private string FixDoublePlayerName(IClient client, string name) {
            string newName = name;
            int sameNameCount;
            lock (connectedPlayers) {
                sameNameCount = connectedPlayers.Where(x => !x.Key.Equals(client) && x.Value.PlayerName != null && x.Value.PlayerName.ToUpper().Trim().Equals(name.ToUpper().Trim())).Count();
            }

            if (sameNameCount > 0) {
                newName = string.Format("{0}_{1}", name, sameNameCount);
            }
            return newName;
        }

        /// <summary>
        /// Decides whether voice data may go from one peer to another; both arguments must be
        /// DarkRift2Peer or the cast throws. An unknown peer on either side blocks sending. Checks
        /// run in a fixed order: a mute by either side, Muted mode on either side, then Race,
        /// Friends and Everyone, each taking effect if either side has it. For example, Everyone
        /// with Race takes the Race branch, so both need the same RaceId above zero.
        /// </summary>
        public bool CheckToSendVoiceData(object player, object friend) {
            bool shouldSend = false;
            DarkRift2Peer p = (DarkRift2Peer)player;
            DarkRift2Peer f = (DarkRift2Peer)friend;
            RemoteNetworkPlayer currentPlayer = LocatePlayer(p.Client);
            RemoteNetworkPlayer targetPlayer = LocatePlayer(f.Client);

            if (currentPlayer != null && targetPlayer != null) {
                // A mute set by either player blocks both directions before any voice mode is
                // considered.
                if (currentPlayer.IsFriendMuted(targetPlayer) || targetPlayer.IsFriendMuted(currentPlayer)) {
                    shouldSend = false;
                } else if (ServerVoiceChatMode.Muted.Equals(currentPlayer.voiceMode) || ServerVoiceChatMode.Muted.Equals(targetPlayer.voiceMode)) {
                    shouldSend = false;
                } else if (ServerVoiceChatMode.Race.Equals(currentPlayer.voiceMode) || ServerVoiceChatMode.Race.Equals(targetPlayer.voiceMode)) {
                    shouldSend = currentPlayer.RaceId > 0 && targetPlayer.RaceId > 0 && currentPlayer.RaceId.Equals(targetPlayer.RaceId);
                } else if (ServerVoiceChatMode.Friends.Equals(currentPlayer.voiceMode) || ServerVoiceChatMode.Friends.Equals(targetPlayer.voiceMode)) {
                    // Friendship is checked from the sender's side only.
                    shouldSend = currentPlayer.IsFriend(targetPlayer);
                } else if (ServerVoiceChatMode.Everyone.Equals(currentPlayer.voiceMode) || ServerVoiceChatMode.Everyone.Equals(targetPlayer.voiceMode)) {
                    // In Everyone mode, a shared RaceId, including players both outside a race, or
                    // a friend link is enough.
                    shouldSend = currentPlayer.RaceId.Equals(targetPlayer.RaceId) || currentPlayer.IsFriend(targetPlayer);
                }
            }
            return shouldSend;
        }

        #endregion
    }
}
