/*
 * Runs the race lifecycle for a DarkRift server plugin. Handlers registered in the constructor
 * receive tagged client and server messages, find or create RemoteNetworkRace entries in the
 * shared Races table, and send the resulting events to the players of that race. A race is created
 * through OnCreateRace, OnCasualRace or OnRepeatRace, gathers players and starts a countdown;
 * StartRace then decides from the balance mode whether it runs here or on another race server. The
 * finishing paths (OnPlayerFinishRace, FinishRace, OnRepeatRaceDeny, OnFinishRemoteRace) notify
 * players, unregister disconnected ones, release any remote server and remove the race. Most
 * handlers work under lock(Races), and several schedule callbacks through the race's delayed-event
 * helpers or Task.Delay that run later on other threads. Until Initialize runs, IsMaster is false
 * and isInitialized reports false.
 */
using DarkRift;
using DarkRift.Server;
using OverShootGeneralPlugin.Base;
using OverShootGeneralPlugin.GameEvents;
using static OverShootGeneralPlugin.GameEvents.GameTags;
using OverShootGeneralPlugin.GameObjects;
using OverShootGeneralPlugin.PlayFabElements;
using OverShootGeneralPlugin.PlayFabElements.Internal;
using OverShootGeneralPlugin.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using DarkRift.Client;
using OverShootGeneralPlugin.GameEvents.Objects;
using IClient = DarkRift.Server.IClient;

namespace OverShootGeneralPlugin
{
    /// <summary>
    /// Holds the process-wide table of races and this server's load-balancing role (IsMaster,
    /// balanceMode, servers). The static instance lets other managers reach it through Instance().
    /// </summary>
    public class RaceManager : ManagerBase, IPluginRunner
    {
        /// <summary>
        /// Guards only RaceIdGenerator. The race table is locked separately through lock(Races), so
        /// generating an id does not contend with the race handlers.
        /// </summary>
        private readonly object RaceIdGeneratorLock = new object();

        /// <summary>
        /// Last id handed out. It starts at 0, so the first race gets 1, and 0 stays free as the
        /// "no race given" value that several handlers replace with the player's current RaceId. In
        /// C#'s default unchecked context the ushort wraps to 0 after 65535.
        /// </summary>
        private ushort RaceIdGenerator = 0;

        /// <summary>
        /// Minimum player count needed to start a countdown in OnStartCountdown and to keep a
        /// repeat race going in OnRepeatRace and OnRepeatRaceDeny. It is copied from GameConstants
        /// when the manager is constructed.
        /// </summary>
        private ushort MinimunOfPlayersPeerRace = GameConstants.MIN_PLAYERS_PER_RACE;

        /// <summary>
        /// Maps race id to race. The dictionary instance is also the lock object for almost all
        /// race state, including delayed callbacks, so it has to stay the same object for the
        /// plugin's lifetime.
        /// </summary>
        private Dictionary<ushort, RemoteNetworkRace> Races = new Dictionary<ushort, RemoteNetworkRace>();
        /// <summary>
        /// When true, StartLocalRace may flag AI fillers as IsFake, but only while the race still
        /// has a fake name left to hand out.
        /// </summary>
        private bool EnableFakePlayers = true;

        /// <summary>
        /// All delays below are milliseconds stored as ushort, so none can exceed 65535 ms (about
        /// 65 s). This one is the 10 s wait before a requested race starts, and the 10-second
        /// countdown in OnStartCountdown matches it.
        /// </summary>
        private const ushort DEFAULT_START_RACE_DELAY = 10 * 1000;
        /// <summary>
        /// 15 s countdown used when a previous lineup repeats a race; it is sent to clients as 15.0
        /// seconds.
        /// </summary>
        private const ushort DEFAULT_REPEAT_RACE_DELAY = 15 * 1000;
        /// <summary>
        /// 30 s window that opens when the first racer finishes; when it runs out, the race is
        /// ended with the standings as they are.
        /// </summary>
        private const ushort DEFAULT_RACE_FINISH_COUNTDOWN_DELAY = 30 * 1000;
        /// <summary>
        /// 10 s grace period before TriggerAutoFinishRaceByDisconnection tears a race down;
        /// CancelAutoFinishRace can stop it.
        /// </summary>
        private const ushort DEFAULT_DISCONNECTION_FINISH_RACE_DELAY = 10 * 1000;
        /// <summary>
        /// 2 s between telling racers that a remote race has finished and removing that race on the
        /// race server.
        /// </summary>
        private const ushort DEFAULT_FINISH_REMOTE_RACE_DELAY = 2 * 1000;
        /// <summary>
        /// 1 s delay used for the RACE_IS_FULL notice and for the master-name broadcast after a
        /// local start.
        /// </summary>
        private const ushort DEFAULT_START_RACEFULL_DELAY = 1 * 1000;
        /// <summary>
        /// 1 s wait before the local start once every racer has reported joining this server's copy
        /// of a remote race.
        /// </summary>
        private const ushort DEFAULT_START_REMOTE_RACE_DELAY = 1 * 1000;
        /// <summary>
        /// Minimum gap between reconnect attempts to the same race server in Update.
        /// </summary>
        private const ushort RECONNECTION_SLAVE_INTERVAL = 5 * 1000;
        /// <summary>
        /// Converts millisecond delays into the seconds that the countdown events carry, e.g. 15000
        /// / 1000f = 15.0.
        /// </summary>
        private const float SECONDS_DIVISOR = 1000f;


        /// <summary>
        /// Public address found by Initialize through GetIPAddress; it is empty until then.
        /// </summary>
        private string ServerIP = "";
        /// <summary>
        /// Whether this server is the balancing master. It gates the server flagging in StartRace
        /// and the reconnect pass in Update, and only Initialize sets it.
        /// </summary>
        private bool IsMaster = false;
        /// <summary>
        /// Set to false at the start of Initialize and to true at its end; isInitialized reports
        /// it.
        /// </summary>
        private bool InitializationComplete = false;

        /// <summary>
        /// Known race servers keyed by their one-byte server id. SelectBestServer indexes it with
        /// the winning vote, and Update reconnects the entries that are not the master.
        /// </summary>
        private Dictionary<byte, ServerSideAddressEntry> servers = new Dictionary<byte, ServerSideAddressEntry>();

        private NameGenerator nameGenerator = new NameGenerator();
        private ServerSideServiceType serviceType = ServerSideServiceType.OtherService;
        /// <summary>
        /// Server-wide hosting mode that StartRace switches on. Each race also stores its own mode
        /// through SetBalanceMode, and GetBalanceMode(race) returns that stored mode.
        /// </summary>
        private ServerSideBalanceMode balanceMode = ServerSideBalanceMode.Individual;

        /// <summary>
        /// Set by the constructor, so Instance() returns null before the plugin has been
        /// constructed.
        /// </summary>
        private static RaceManager instance;

        public override Version Version
        {
            get { return new Version(1, 0, 0); }
        }

        /// <summary>
        /// Tells DarkRift that the plugin tolerates concurrent handler calls; the shared tables
        /// below are guarded with lock to match.
        /// </summary>
        public override bool ThreadSafe
        {
            get { return true; }
        }

        /// <summary>
        /// Binds each message tag to its handler. Tags come in three groups: PlayerTags for lobby
        /// actions, MatchTags for countdowns and joining, and RaceTags for in-race events and
        /// remote hosting.
        /// </summary>
        public RaceManager(PluginLoadData pluginLoadData) : base(pluginLoadData)
        {
            RegisterReceiveEvent(PlayerTags.CREATERACE, OnCreateRace);
            RegisterReceiveEvent(PlayerTags.CASUALRACE, OnCasualRace);
            RegisterReceiveEvent(PlayerTags.INVITERACE, OnInviteRace);
            RegisterReceiveEvent(PlayerTags.JOINRACE, OnJoinRace);
            RegisterReceiveEvent(PlayerTags.LEAVERACE, OnLeaveRace);
            RegisterReceiveEvent(PlayerTags.REPEATRACE, OnRepeatRace);
            RegisterReceiveEvent(PlayerTags.REPEATRACEDENY, OnRepeatRaceDeny);
            RegisterReceiveEvent(PlayerTags.PLAYER_VOICE_MODE, OnVoiceModeChanged);


            RegisterReceiveEvent(MatchTags.STARTRACECOUNTDOWN, OnStartCountdown);
            RegisterReceiveEvent(MatchTags.CANCELRACECOUNTDOWN, OnCancelCountdown);
            RegisterReceiveEvent(MatchTags.REMOTE_RACE_JOINED, OnJoinedIntoRemoteRace);
            RegisterReceiveEvent(MatchTags.PLAYER_UPDATE_REQUEST, OnFriendsRefreshRequest);


            RegisterReceiveEvent(RaceTags.POWERUP_CREATE, OnCreatePowerUp);
            RegisterReceiveEvent(RaceTags.POWERUP_DESTROY, OnDestroyPowerUp);
            RegisterReceiveEvent(RaceTags.WEAPON_DESTROY, OnDestroyWeapon);
            RegisterReceiveEvent(RaceTags.PLAYER_IS_READY, OnPlayerIsReady);
            RegisterReceiveEvent(RaceTags.PLAYER_FINISHED, OnPlayerFinishRace);

            // These tags drive races hosted on another server: the creation request and its
            // confirmation, the remote finish, and forcing a player onto the race server.
            RegisterReceiveEvent(RaceTags.CREATE_REMOTE_RACE, OnCreateRemoteRace);
            RegisterReceiveEvent(RaceTags.REMOTE_RACE_CREATED, OnRemoteRaceCreated);
            RegisterReceiveEvent(RaceTags.FINISH_REMOTE_RACE, OnFinishRemoteRace);
            RegisterReceiveEvent(RaceTags.PLAYER_RACE_CONNECT, OnForcePlayerToConnectOnRemoteRace);

            // Drone, power-up and track-item messages are relayed to the other racers; only
            // POWER_UP_COLLECTED goes to a single player.
            RegisterReceiveEvent(RaceTags.DRONE_INSTANTIATE, OnDroneInstantiate);
            RegisterReceiveEvent(RaceTags.DRONE_DESTROY, OnDroneDestroy);
            RegisterReceiveEvent(RaceTags.DRONE_MOVE, OnDroneMove);
            RegisterReceiveEvent(RaceTags.DRONE_DROP_ITEM, OnDropItem);
            RegisterReceiveEvent(RaceTags.POWER_UP_REMOVE, OnPowerUpRemove);
            RegisterReceiveEvent(RaceTags.POWER_UP_COLLECTED, OnPoweUpCollected);
            RegisterReceiveEvent(RaceTags.TRACK_ITEM_DESTROY, OnTrackItemDestroy);

            // Published only after every handler is registered.
            instance = this;
        }

        /// <summary>
        /// Returns whichever instance was constructed last, or null if none has been.
        /// </summary>
        public static RaceManager Instance()
        {
            return RaceManager.instance;
        }

        /// <summary>
        /// The lock makes concurrent callers get distinct ids. The pre-increment returns the new
        /// value, so the first call turns 0 into 1 and returns 1.
        /// </summary>
        public ushort GenerateNextRaceId()
        {
            lock (RaceIdGeneratorLock)
            {
                return ++RaceIdGenerator;
            }
        }

        public ushort GetMinimunOfPlayersPeerRace()
        {
            return MinimunOfPlayersPeerRace;
        }

        private void LogMessage(string msg)
        {
            Logger.Info(msg);
        }

        private void LogWarning(string msg)
        {
            Logger.Warning(msg);
        }

        private void LogError(string msg)
        {
            Logger.Error(msg);
        }

        /// <summary>
        /// Schedules FinishRace DEFAULT_DISCONNECTION_FINISH_RACE_DELAY (10 s) later through the
        /// race's delayed-event helper. CancelAutoFinishRace undoes it with CancelDelayedTask, and
        /// unknown race ids are ignored.
        /// </summary>
        public void TriggerAutoFinishRaceByDisconnection(ushort raceId)
        {
            lock (Races)
            {
                if (Races.ContainsKey(raceId))
                {
                    RemoteNetworkRace finishedRace = Races[raceId];

                    // The callback runs after this lock has been released; FinishRace takes
                    // lock(Races) again on its own.
                    finishedRace.ExecuteDelayedEvent(DEFAULT_DISCONNECTION_FINISH_RACE_DELAY, () =>
                    {
                        LogMessage(string.Format("Race will be finished by players disconnection [{0}]", finishedRace.ID));
                        FinishRace(finishedRace);
                    });
                }
            }
        }

        /// <summary>
        /// Tears a race down under lock(Races) in a fixed order: stop pending tasks, mark the race
        /// finished, tell friends about disconnected players, unregister those players, push
        /// connected players out with LEAVE_RACE_IMMEDIATE, end any remote copy, then clean the
        /// race and drop it from the table.
        /// </summary>
        public void FinishRace(RemoteNetworkRace finishedRace)
        {
            lock (Races)
            {
                // Stopping the delayed and fake-player tasks first means a pending start or
                // auto-finish callback does not act on a race that is being removed.
                finishedRace.CancelDelayedTask();
                finishedRace.CancelFakePlayersTask();
                finishedRace.FlagAsFinished();

                // DISCONNECT notices go out before RemoveDisconnectedPlayers unregisters these
                // players from PlayerManager.
                foreach (RemoteNetworkPlayer e in finishedRace.GetPlayers().Values)
                {
                    if (e.Disconnected)
                    {
                        // A single message is built per disconnected player and reused for all of
                        // that player's friends; the using block disposes it after the loop.
                        using (Message message = Message.Create(PlayerTags.DISCONNECT, new PlayerDisconnectedEvent(e.ID)))
                        {
                            foreach (RemoteNetworkPlayer target in e.GetFriends(false))
                            {
                                target.Client.SendMessage(message, SendMode.Reliable);
                            }
                        }
                    }
                }

                // Only the PlayerManager registrations are dropped here. The race's own map still
                // holds these players, so the next loop skips them by their Disconnected flag.
                RemoveDisconnectedPlayers(finishedRace);

                foreach (RemoteNetworkPlayer e in finishedRace.GetPlayers().Values)
                {
                    if (!e.Disconnected)
                    {
                        // Each connected racer gets a message naming itself and the race id.
                        using (Message message = Message.Create(PlayerTags.LEAVE_RACE_IMMEDIATE, new ForcedLeaveRaceEvent(e.ID, finishedRace.ID)))
                        {
                            e.Client.SendMessage(message, SendMode.Reliable);
                        }
                    }
                }

                // Sends FINISH_REMOTE_RACE only if the race is hosted remotely and has not already
                // been finished there.
                FinishRemoteRace(finishedRace);

                finishedRace.Clean();

                // Once removed, RaceExists and LocateRace report the race gone, and OnRepeatRace
                // can create a new race under the same id.
                Races.Remove(finishedRace.ID);
                LogMessage(string.Format("Race finished [{0}]", finishedRace.ID));
            }
        }

        /// <summary>
        /// Decides where a race runs. On the master it first stamps every player with the master
        /// server id and each server's live status. Individual mode, or Balanced mode on a
        /// non-master, starts locally. Mixed mode starts locally when the best server is the master
        /// and otherwise requests a remote race once. Any other case requests a remote race once,
        /// or, once the remote race exists and joins were sent, re-sends REMOTE_RACE_JOIN to
        /// players who have not reported joining.
        /// </summary>
        public void StartRace(RemoteNetworkRace startRace, int delayToStart = DEFAULT_START_RACE_DELAY)
        {
            if (IsMaster)
            {

                // Only the first server flagged Master is used; if no server is flagged, players
                // get no master server id.
                IEnumerable<KeyValuePair<byte, ServerSideAddressEntry>> masterServers = servers.Where(x => x.Value.Master);

                if (masterServers.Count() > 0)
                {
                    this.FlagMasterServer(startRace.GetPlayers().Values.ToArray(), masterServers.First().Value.ServerID);
                }

                foreach (ServerSideAddressEntry server in servers.Values)
                {
                    // A server counts as online only if it is flagged Online, has a client, and
                    // that client is Connected; a Connecting client counts as offline here.
                    this.FlagServerConnectionStatus(startRace.GetPlayers().Values.ToArray(), server.ServerID, server.Online&& server.client != null && DarkRift.ConnectionState.Connected.Equals(server.client.ConnectionState));
                }

            }

            // balanceMode is server-wide, while SetBalanceMode below stores on the race the mode
            // actually chosen, which GetBalanceMode(race) and OnJoinedIntoRemoteRace read back.
            if (ServerSideBalanceMode.Individual.Equals(balanceMode) || (ServerSideBalanceMode.Balanced.Equals(balanceMode) && !IsMaster))
            {
                startRace.SetBalanceMode(ServerSideBalanceMode.Individual);
                // Cancelling before StartLocalRace means the new delayed start replaces whatever
                // task the race held, such as a RACE_IS_FULL notice.
                startRace.CancelDelayedTask();

                StartLocalRace(startRace, delayToStart);
            }
            else if (ServerSideBalanceMode.Mixed.Equals(balanceMode))
            {
                // The best server is the id that most players' own best choices agree on, with the
                // master included in the vote.
                ServerSideAddressEntry bestServer = SelectBestServer(startRace.GetPlayers().Values.ToArray());
                if (bestServer.Master)
                {
                    startRace.SetBalanceMode(ServerSideBalanceMode.Individual);
                    startRace.CancelDelayedTask();

                    StartLocalRace(startRace, delayToStart);
                }
                else
                {
                    if (!startRace.IsRemoteCreated())
                    {
                        startRace.SetBalanceMode(ServerSideBalanceMode.Balanced);

                        // The requested flag makes repeated StartRace calls, for example from
                        // several countdown triggers, send CREATE_REMOTE_RACE only once.
                        if (!startRace.IsRemoteCreationRequested())
                        {
                            startRace.CancelDelayedTask();
                            StartRemoteRace(startRace, delayToStart);
                            startRace.FlagAsRemoteCreationRequested();
                        }
                    }
                }
            }
            else
            {
                // Reached for Balanced mode on the master. The race is marked Balanced whether or
                // not the remote copy exists yet.
                startRace.SetBalanceMode(ServerSideBalanceMode.Balanced);
                if (!startRace.IsRemoteCreated())
                {
                    if (!startRace.IsRemoteCreationRequested())
                    {
                        startRace.CancelDelayedTask();
                        StartRemoteRace(startRace, delayToStart);
                        startRace.FlagAsRemoteCreationRequested();
                    }
                }
                else
                {
                    // Joined-sent means OnRemoteRaceCreated already invited the racers it saw.
                    // This loop covers racers added since then whose Joined flag is still false.
                    if (startRace.IsJoinedSent())
                    {
                        foreach (RemoteNetworkPlayer e in startRace.GetPlayers().Values)
                        {
                            if (!e.Joined)
                            {
                                // The final false marks an ordinary join;
                                // OnForcePlayerToConnectOnRemoteRace sends the same event with
                                // true.
                                using (Message joinMessage = Message.Create(MatchTags.REMOTE_RACE_JOIN, new RaceRemoteJoinEvent(e.ID, startRace.ID, startRace.GetRaceServer().ServerID, e.IsMaster, false)))
                                {
                                    e.Client.SendMessage(joinMessage, SendMode.Reliable);
                                    LogMessage(string.Format("Player [{0}] joined into the race delayed", e.PlayerName));
                                }
                            }
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Schedules the actual start delayToStart ms later. When it fires, a race already flagged
        /// started is left alone, so a second firing does nothing. Otherwise it picks a soundtrack,
        /// gives humans their start slots, fills the remaining slots with AI configurations, sends
        /// each player STARTRACEIMMEDIATE and, one second later, the current master's name.
        /// </summary>
        public void StartLocalRace(RemoteNetworkRace startRace, int delayToStart = DEFAULT_START_RACE_DELAY)
        {
            startRace.ExecuteDelayedEvent(delayToStart, () =>
            {
                if (!startRace.IsStarted())
                {
                    // Both flags are set before anything is sent, so handlers gated on IsStarted,
                    // such as joining or leaving, see the race as running from here on.
                    startRace.FlagAsStarted();
                    startRace.FlagAsRemoteStarted();


                    LogMessage(string.Format("Send race start [{0}]", startRace.ID));
                    // Random.Next treats its upper bound as exclusive, so SongId ranges from 0 to
                    // TOTAL_OF_SOUNDTRACKS - 1.
                    startRace.SongId = (ushort)(new Random()).Next(0, GameConstants.TOTAL_OF_SOUNDTRACKS);

                    // The event's ID field is overwritten per recipient in the send loop below.
                    StartRaceImmediately startRaceImmediately = new StartRaceImmediately(0, startRace.ID, startRace.LevelId, startRace.TrackId, startRace.SongId);
                    // Number of free slots to fill with AI. For example, if the limit were 6 and 2
                    // players had joined, four AI entries would follow; zero or a negative count
                    // adds none.
                    int missingPlayer = GameConstants.MAX_PLAYERS_PER_RACE - startRace.GetPlayers().Count;

                    foreach (KeyValuePair<IClient, RemoteNetworkPlayer> e in startRace.GetPlayers())
                    {
                        // Every human first gets MAX_PLAYERS_PER_RACE, a value outside the valid
                        // slots, and then the real slot in the next loop. PlayersCount and
                        // CollectPreviousData record the lineup before the slots change.
                        e.Value.StartPosition = GameConstants.MAX_PLAYERS_PER_RACE;
                        e.Value.PlayersCount = startRace.GetPlayers().Count;
                        e.Value.CollectPreviousData();
                    }

                    foreach (KeyValuePair<IClient, RemoteNetworkPlayer> e in startRace.GetPlayers())
                    {
                        PlayerConfigure pc = new PlayerConfigure();
                        pc.PlayerId = e.Value.ID;
                        // getNextStartPosition is also used by the AI loop below, so humans take
                        // their slots before any AI player.
                        pc.StartPosition = startRace.getNextStartPosition();
                        pc.Character = e.Value.Character;
                        pc.Vehicle = e.Value.Vehicle;
                        pc.PrimaryWeapon = e.Value.PrimaryWeapon;
                        pc.SecondaryWeapon = e.Value.SecondaryWeapon;
                        pc.Color = e.Value.Color;

                        startRaceImmediately.RegisterPlayerConfiguration(pc);

                        // Copies the assigned slot back onto the player, replacing the
                        // out-of-range value set above.
                        e.Value.StartPosition = pc.StartPosition;

                        LogMessage(string.Format("Player start position : Player {0} Index {1}", pc.PlayerId, pc.StartPosition));
                    }

                    // Each pass builds one AI configuration, registers it on the race and in the
                    // start event, and decrements the count until every slot is filled.
                    while (missingPlayer > 0)
                    {
                        AiPlayerConfigure apc = new AiPlayerConfigure();

                        apc.PlayerId = startRace.getNextAiPlayerId();
                        apc.StartPosition = startRace.getNextStartPosition();
                        apc.Character = startRace.getNextPlayerCharacter();
                        // The vehicle ranges from 0 to LAST_VEHICLE_CODE - 1 because the upper
                        // bound is exclusive.
                        apc.Vehicle = (ushort)new System.Random().Next(0, GameConstants.LAST_VEHICLE_CODE);
                        apc.PrimaryWeapon = apc.SelectPrimaryWeapon();
                        apc.SecondaryWeapon = apc.SelectSecondaryWeapon();
                        apc.Color = startRace.getVehicleColor();
                        apc.DifficultLevel = startRace.GetAiPlayerDifficult();
                        // A fake name needs both a spare name on the race and EnableFakePlayers.
                        // GetUsedFakeNameAndRemove is still called on every pass, whether or not
                        // IsFake is set.
                        apc.IsFake = startRace.HasFakeNameToUse() && EnableFakePlayers;
                        apc.FakeName = startRace.GetUsedFakeNameAndRemove();
                        apc.FakeCharacter = apc.Character;

                        // The AI player is stored on the race as well as being written into the
                        // outgoing event.
                        startRace.RegisterAiPlayer(apc);
                        startRaceImmediately.RegisterAiPlayerConfiguration(apc);

                        missingPlayer--;

                        LogMessage(string.Format("AI Player start position : Player {0} Index {1}", apc.PlayerId, apc.StartPosition));
                    }


                    // The same event object is sent to every player; its ID is switched to the
                    // recipient before each message is created, so each message carries that
                    // recipient's id.
                    foreach (KeyValuePair<IClient, RemoteNetworkPlayer> e in startRace.GetPlayers())
                    {
                        startRaceImmediately.ID = e.Value.ID;

                        using (Message message = Message.Create(MatchTags.STARTRACEIMMEDIATE, startRaceImmediately))
                        {
                            e.Key.SendMessage(message, SendMode.Reliable);
                        }
                    }

                    // Runs through Task.Delay rather than ExecuteDelayedEvent, so it is not
                    // cancelled with the race's delayed task, and it holds no lock while it reads
                    // the race.
                    Task.Delay(DEFAULT_START_RACEFULL_DELAY).ContinueWith(taskOne =>
                    {
                        foreach (RemoteNetworkPlayer e in startRace.GetPlayers().Values)
                        {
                            // Every racer receives the name of the race's current master.
                            using (Message message = Message.Create(PlayerTags.UPDATE_MASTER_HOST, new MasterHostEvent(e.ID, startRace.getCurrentMaster().PlayerName)))
                            {
                                e.Client.SendMessage(message, SendMode.Reliable);
                            }
                        }
                    });
                }
            });

            // Logged as soon as the start is scheduled, not when the delayed callback runs.
            LogMessage(string.Format("Local race started Now [{0}]", startRace.ID));
        }

        /// <summary>
        /// Used only into Balanced and Mixed mode
        /// </summary>
        public void StartRemoteRace(RemoteNetworkRace startRace, int delayToStart = DEFAULT_START_RACE_DELAY)
        {
            // After delayToStart ms, sends CREATE_REMOTE_RACE to the server most players prefer,
            // with the master left out of the vote. CreateRemoteRace also records that server on
            // the race for the later join and finish messages.
            startRace.ExecuteDelayedEvent(delayToStart, () =>
            {

                this.CreateRemoteRace(startRace, SelectBestServer(
                    startRace.GetPlayers().Values.ToArray(), false));

            });

            // Logged at scheduling time; the creation request itself goes out when the delay
            // expires.
            LogMessage(string.Format("Remote race create requested [{0}]", startRace.ID));
        }

        public RemoteNetworkPlayer ReconnectPlayerIntoTheRace(ushort playerId)
        {
            RemoteNetworkPlayer player = null;

            lock (Races)
            {
            }

            return player;
        }

        /// <summary>
        /// Cancels whatever delayed task the race holds, including a pending auto-finish or a
        /// scheduled start. Unknown race ids do nothing.
        /// </summary>
        public void CancelAutoFinishRace(ushort raceId)
        {
            lock (Races)
            {
                if (Races.ContainsKey(raceId))
                {
                    Races[raceId].CancelDelayedTask();
                }
            }
        }

        public void TriggerAutoFinishRaceByIdle()
        {
        }

        /// <summary>
        /// Callers in this file use it while they already hold lock(Races).
        /// </summary>
        public bool RaceExists(ushort raceId)
        {
            return Races.ContainsKey(raceId);
        }

        /// <summary>
        /// Returns null when the id is unknown.
        /// </summary>
        public RemoteNetworkRace LocateRace(ushort raceId)
        {
            return RaceExists(raceId) ? Races[raceId] : null;
        }

        /// <summary>
        /// True when any race in the table lists the player id.
        /// </summary>
        public bool IsPlayerIntoRace(ushort playerId)
        {
            return Races.Where((x) => x.Value.IsPlayerInRace(playerId)).Count() > 0;
        }

        public bool IsMasterOfBalance()
        {
            return IsMaster;
        }

        public ServerSideServiceType GetServiceType()
        {
            return serviceType;
        }

        /// <summary>
        /// With no race given, returns the server-wide mode; with a race, returns the mode
        /// StartRace stored on it.
        /// </summary>
        public ServerSideBalanceMode GetBalanceMode(RemoteNetworkRace race = null)
        {
            return race == null ? balanceMode : race.GetBalanceMode();
        }

        /// <summary>
        /// True only if every player PlayerManager knows is registered in this race, compared with
        /// Equals. With no known players the result stays true, and the outer loop stops at the
        /// first player that is missing.
        /// </summary>
        public bool IsAllPlayersOnRace(RemoteNetworkRace race)
        {
            Boolean result = true;

            foreach (RemoteNetworkPlayer playerToCheck in PlayerManager.Instance().GetPlayers().Values)
            {
                Boolean exists = false;

                foreach (RemoteNetworkPlayer e in race.GetPlayers().Values)
                {
                    exists = e.Equals(playerToCheck);

                    if (exists) break;
                }

                if (!exists)
                {
                    result = false;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Unregisters disconnected racers from PlayerManager but leaves them in the race's own
        /// player map.
        /// </summary>
        public void RemoveDisconnectedPlayers(RemoteNetworkRace raceToClean)
        {
            if (raceToClean.HasDisconnectedPlayers())
            {
                foreach (RemoteNetworkPlayer player in raceToClean.GetPlayers().Values)
                {
                    if (player.Disconnected)
                    {
                        PlayerManager.Instance().UnRegisterPlayer(player);
                    }
                }
            }
        }

        /// <summary>
        /// Adds a player to a race that has not started, under lock(Races). The player is reset,
        /// given a start slot and announced: friends and the player itself get JOINRACE, other
        /// racers get PLAYER_NOT_FRIEND with the profile, and friends see the new playing status.
        /// The player then receives the same two kinds of message about each existing racer. If the
        /// join fills the race and no remote join was sent, the master gets RACE_IS_FULL one second
        /// later, except for repeated joins. A started race answers with a callout instead.
        /// </summary>
        private void JoinPlayerIntoRace(IClient client, ushort raceID, Boolean repeated)
        {
            lock (Races)
            {
                if (Races.ContainsKey(raceID))
                {
                    RemoteNetworkRace race = Races[raceID];
                    if (race != null)
                    {
                        if (!race.IsStarted())
                        {
                            RemoteNetworkPlayer player = PlayerManager.Instance().LocatePlayer(client);
                            if (player != null)
                            {
                                // A client already in the race is neither added again nor
                                // announced again.
                                if (!race.InRace(client))
                                {
                                    player.Reset();
                                    // Playing and RaceId are set after Reset, so Reset cannot undo
                                    // them.
                                    player.Playing = true;
                                    player.RaceId = raceID;
                                    // The out-of-range value is overwritten on the next line with
                                    // the race's next start slot.
                                    player.StartPosition = GameConstants.MAX_PLAYERS_PER_RACE; //Select a non valid start position
                                    player.StartPosition = race.getNextStartPosition();

                                    race.RegisterPlayer(client, player);

                                    // Built once and sent to every racer that is a friend of the
                                    // player or the player itself.
                                    using (Message message = Message.Create(PlayerTags.JOINRACE, new JoinToRaceEvent(player.ID, raceID, player.StartPosition, player.ReadyToStart, race.Casual, repeated)))
                                    {
                                        foreach (RemoteNetworkPlayer p in race.GetPlayers().Values)
                                        {
                                            if (p.IsFriendOrMySelf(player))
                                            {
                                                p.Client.SendMessage(message, SendMode.Reliable);
                                            }
                                            else if (!p.Equals(player))
                                            {
                                                // Racers who are not friends get PLAYER_NOT_FRIEND,
                                                // which carries the player's full profile and race
                                                // flags.
                                                using (Message message2 = Message.Create(PlayerTags.PLAYER_NOT_FRIEND, new PlayerNoFriendMatchEvent(player.ID, player.PlayfabId, player.PlayerName, player.Level, player.Character, player.Vehicle, player.PrimaryWeapon, player.SecondaryWeapon, player.Color, player.RaceId, player.ReadyToStart, race.Casual, repeated)))
                                                {
                                                    p.Client.SendMessage(message2, SendMode.Reliable);
                                                }
                                            }
                                        }
                                    }

                                    // Playing was set to true above, so friends now see the player
                                    // as busy.
                                    using (Message message = Message.Create(PlayerTags.PLAYING_STATUS, new PlayerPlayingStatusEvent(player.ID, player.Playing)))
                                    {
                                        foreach (RemoteNetworkPlayer p in player.GetFriends(true))
                                        {
                                            p.Client.SendMessage(message, SendMode.Reliable);
                                        }
                                    }

                                    // Reverse direction: tells the new player about each racer
                                    // already present, skipping the player itself.
                                    foreach (RemoteNetworkPlayer p in race.GetPlayers().Values)
                                    {
                                        if (p.IsFriend(player))
                                        {
                                            using (Message message = Message.Create(PlayerTags.JOINRACE, new JoinToRaceEvent(p.ID, raceID, p.StartPosition, p.ReadyToStart, race.Casual, repeated)))
                                            {
                                                client.SendMessage(message, SendMode.Reliable);
                                            }
                                        }
                                        else if (!p.Equals(player))
                                        {
                                            using (Message message2 = Message.Create(PlayerTags.PLAYER_NOT_FRIEND, new PlayerNoFriendMatchEvent(p.ID, p.PlayfabId, p.PlayerName, p.Level, p.Character, p.Vehicle, p.PrimaryWeapon, p.SecondaryWeapon, p.Color, p.RaceId, p.ReadyToStart, race.Casual, repeated)))
                                            {
                                                client.SendMessage(message2, SendMode.Reliable);
                                            }
                                        }
                                    }

                                    // IsJoinedSent stops the full-race notice once remote joins
                                    // have already gone out.
                                    if (race.IsFull() && !race.IsJoinedSent())
                                    {
                                        RemoteNetworkPlayer masterPlayer = race.getMasterPlayer();

                                        // Repeated joins come from OnRepeatRace, which runs its
                                        // own countdown check instead of this notice.
                                        if (masterPlayer != null && !repeated)
                                        {
                                            // Replaces the race's pending delayed task with the
                                            // one-second RACE_IS_FULL notice to the master.
                                            race.CancelDelayedTask();
                                            race.ExecuteDelayedEvent(DEFAULT_START_RACEFULL_DELAY, () =>
                                            {
                                                using (DarkRift.Message message = Message.Create(MatchTags.RACE_IS_FULL, new RaceIsCompleteEvent(masterPlayer.ID, raceID)))
                                                {
                                                    masterPlayer.Client.SendMessage(message, SendMode.Reliable);
                                                }
                                            });
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            RemoteNetworkPlayer player = PlayerManager.Instance().LocatePlayer(client);
                            if (player != null)
                            {
                                lock (player)
                                {
                                    // A started race refuses the join with a callout sent only to
                                    // the joining player.
                                    MessageManager.Instance().SendCalloutMessage(player, "JOIN_RACE", "JOIN_RACE_STARTED", true);
                                }
                            }
                        }
                    }
                }
                else
                {
                    LogError(string.Format("Race not found [{0}]", raceID));
                }
            }
        }

        /// <summary>
        /// Handles an explicit race creation: reads the player id, level and track, registers a new
        /// race under a fresh id and makes the sender its master. The creator then gets CREATERACE
        /// with its start slot, MASTER, and the master's name. A sender that PlayerManager does not
        /// know is disconnected.
        /// </summary>
        private void OnCreateRace(IClient client, Message message)
        {
            RemoteNetworkRace race = null;

            lock (Races)
            {
                using (DarkRiftReader reader = message.GetReader())
                {
                    // Read only to move the reader past it; the sender is identified by its client
                    // instead.
                    ushort playerId = reader.ReadUInt16();

                    race = new RemoteNetworkRace(GenerateNextRaceId());
                    race.LevelId = reader.ReadUInt16();
                    race.TrackId = reader.ReadUInt16();
                }

                LogMessage(string.Format("Creation race [{0}] request received", race.ID));

                Races.Add(race.ID, race);

                RemoteNetworkPlayer masterPlayer = PlayerManager.Instance().LocatePlayer(client);
                if (masterPlayer != null)
                {
                    // Reset runs before the master flag and race id are set, so it cannot clear
                    // them.
                    lock (masterPlayer)
                    {
                        masterPlayer.Reset();
                        masterPlayer.IsMaster = true;
                        masterPlayer.RaceId = race.ID;
                        race.RegisterPlayer(client, masterPlayer);
                    }

                    masterPlayer.StartPosition = GameConstants.MAX_PLAYERS_PER_RACE; //Select a non valid start position
                    masterPlayer.StartPosition = race.getNextStartPosition();

                    using (Message messageOut = Message.Create(PlayerTags.CREATERACE, new CreateRaceEvent(masterPlayer.ID, race.ID, masterPlayer.StartPosition, race.Casual, false)))
                    {
                        messageOut.Tag = PlayerTags.CREATERACE;
                        client.SendMessage(messageOut, SendMode.Reliable);
                        LogMessage("Race sucesfully created");
                    }

                    using (Message messageOut = Message.Create(PlayerTags.MASTER, new MasterServerEvent(masterPlayer.ID, true)))
                    {
                        client.SendMessage(messageOut, SendMode.Reliable);
                    };


                    // At this point the creator is the only racer, so only it receives the
                    // master's name.
                    foreach (RemoteNetworkPlayer e in race.GetPlayers().Values)
                    {
                        using (Message masterMessage = Message.Create(PlayerTags.UPDATE_MASTER_HOST, new MasterHostEvent(e.ID, race.getCurrentMaster().PlayerName)))
                        {
                            e.Client.SendMessage(masterMessage, SendMode.Reliable);
                        }
                    }
                }
                else
                {
                    client.Disconnect();
                }
            }
        }

        /// <summary>
        /// Matchmaking for casual play: joins the first casual race that has neither started nor
        /// filled up, or creates one with a random level and track. The player becomes master when
        /// the race is empty or has no connected players; the master gets CREATERACE and MASTER,
        /// and anyone else goes through JoinPlayerIntoRace. Every racer is then told the current
        /// master's name.
        /// </summary>
        private void OnCasualRace(IClient client, Message message)
        {
            LogMessage("Starting casual race request received");

            ushort playerId = 0;
            ushort levelId = 0;
            ushort trackId = 0;

            if (PlayerManager.Instance().PlayerExists(client))
            {

                using (DarkRiftReader reader = message.GetReader())
                {
                    // These values are read off the message but not used below; the level and
                    // track come from the server's own choice.
                    playerId = reader.ReadUInt16();
                    levelId = reader.ReadUInt16();
                    trackId = reader.ReadUInt16();
                }

                RemoteNetworkRace race = null;

                lock (Races)
                {
                    // Filtered under lock(Races); ToArray takes a snapshot, and the first entry in
                    // it is the race that gets picked.
                    KeyValuePair<ushort, RemoteNetworkRace>[] possibleRaces = Races.Where(
                            (raceIterator) => raceIterator.Value.Casual &&
                                              !raceIterator.Value.IsStarted() &&
                                              !raceIterator.Value.IsFull()).ToArray();

                    if (possibleRaces.Length > 0)
                    {
                        race = possibleRaces[0].Value;
                        // A client already listed in the chosen race is removed first, so it
                        // rejoins with a new slot and fresh announcements.
                        if (race.InRace(client))
                        {
                            race.UnregisterPlayer(client);
                        }
                    }
                    else
                    {
                        race = new RemoteNetworkRace(GenerateNextRaceId());
                        // The upper bounds are exclusive: the level ranges from 0 to
                        // TOTAL_OF_LEVELS - 1 and the track from 0 to TOTAL_OF_RACES - 1.
                        race.LevelId = (ushort)new System.Random().Next(0, GameConstants.TOTAL_OF_LEVELS);
                        race.TrackId = (ushort)new System.Random().Next(0, GameConstants.TOTAL_OF_RACES);

                        race.Casual = true;

                        Races.Add(race.ID, race);
                    }


                    RemoteNetworkPlayer player = PlayerManager.Instance().LocatePlayer(client);

                    lock (player)
                    {
                        player.Reset();
                        // The master flag is computed before registration, so the first player of
                        // an empty race becomes master.
                        player.IsMaster = race.GetPlayers().Count == 0 || !race.HasConnectedPlayers();
                        player.RaceId = race.ID;

                        // Only an empty race registers the player directly; otherwise
                        // JoinPlayerIntoRace registers and announces it.
                        if (race.GetPlayers().Count == 0)
                        {
                            race.RegisterPlayer(client, player);
                        }
                    }

                    player.StartPosition = GameConstants.MAX_PLAYERS_PER_RACE; //Select a non valid start position
                    player.StartPosition = race.getNextStartPosition();

                    if (player.IsMaster)
                    {
                        using (Message messageOut = Message.Create(PlayerTags.CREATERACE, new CreateRaceEvent(player.ID, race.ID, player.StartPosition, race.Casual, false)))
                        {
                            messageOut.Tag = PlayerTags.CREATERACE;

                            client.SendMessage(messageOut, SendMode.Reliable);
                            LogMessage("Casual race sucesfully created");
                        }
                    }
                    else
                    {
                        // JoinPlayerIntoRace takes lock(Races) again on the same thread, which
                        // Monitor allows.
                        JoinPlayerIntoRace(client, race.ID, false);
                    }

                    if (player.IsMaster)
                    {
                        using (Message messageOut = Message.Create(PlayerTags.MASTER, new MasterServerEvent(player.ID, true)))
                        {
                            client.SendMessage(messageOut, SendMode.Reliable);
                        }
                    }

                    // The master-name broadcast is sent only once the race has a master.
                    if (race.hasMasterPlayer())
                    {
                        foreach (RemoteNetworkPlayer e in race.GetPlayers().Values)
                        {
                            using (Message masterMessage = Message.Create(PlayerTags.UPDATE_MASTER_HOST, new MasterHostEvent(e.ID, race.getCurrentMaster().PlayerName)))
                            {
                                e.Client.SendMessage(masterMessage, SendMode.Reliable);
                            }
                        }
                    }
                }
            }
            else
            {
                client.Disconnect();
            }
        }

        /// <summary>
        /// Forwards an invitation. The payload names the invited player, the race and an id string
        /// that is passed on unchanged. It goes out only if the invitee exists, is not in a race,
        /// the race is not full and the invitee is not already in it; a full race instead produces
        /// a callout to the invitee.
        /// </summary>
        private void OnInviteRace(IClient client, Message message)
        {
            LogMessage("Player join to race request received");

            if (PlayerManager.Instance().PlayerExists(client))
            {
                using (DarkRiftReader reader = message.GetReader())
                {
                    ushort playerId = reader.ReadUInt16();
                    ushort raceId = reader.ReadUInt16();
                    String playfabId = reader.ReadString();

                    lock (Races)
                    {
                        if (Races.ContainsKey(raceId))
                        {
                            RemoteNetworkRace race = Races[raceId];
                            if (race != null)
                            {
                                // The invitee is looked up by the id in the message, not by the
                                // sending client.
                                RemoteNetworkPlayer player = PlayerManager.Instance().LocatePlayer(playerId);

                                if (player != null && !player.IsIntoRace())
                                {
                                    if (!race.IsFull())
                                    {
                                        // Maps the invitee back to its connection, which is where
                                        // the invitation is sent.
                                        IClient target = PlayerManager.Instance().LocatePlayer(player);
                                        if (target != null)
                                        {
                                            if (!race.InRace(target))
                                            {
                                                using (DarkRiftWriter writer = DarkRiftWriter.Create())
                                                {
                                                    using (Message messageOut = Message.Create(PlayerTags.INVITERACE, new InvitationToRace(player.ID, raceId, playfabId)))
                                                    {
                                                        target.SendMessage(messageOut, SendMode.Reliable);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        MessageManager.Instance().SendCalloutMessage(player, "INVITE_RACE", "RACE_IS_FULL", true);
                                    }
                                }
                            }
                        }
                        else
                        {
                            LogMessage(string.Format("Race not found [{0}]", raceId));
                        }
                    }
                }
            }
            else
            {
                client.Disconnect();
            }
        }

        /// <summary>
        /// Accepting an invitation hands the race id to JoinPlayerIntoRace as a normal,
        /// non-repeated join; the player id is read but not used.
        /// </summary>
        private void OnJoinRace(IClient client, Message message)
        {
            LogMessage("Player joined to race accepted");
            if (PlayerManager.Instance().PlayerExists(client))
            {
                using (DarkRiftReader reader = message.GetReader())
                {
                    ushort playerId = reader.ReadUInt16();
                    ushort raceId = reader.ReadUInt16();

                    JoinPlayerIntoRace(client, raceId, false);
                }
            }
            else
            {
                client.Disconnect();
            }
        }

        /// <summary>
        /// Rebuilds a race for players who want to play again. The player's PreviousRaceId, taken
        /// from the message if none is recorded, names the race. A leftover race with that id that
        /// has started and finished is torn down first. If no race remains, a new one is created
        /// under the same id with this player as master; an unstarted one is joined as a repeat; a
        /// started one produces REPEATRACEFAIL. Then, in two 100 ms steps, the old lineup hears
        /// about the request and the repeat countdown starts once enough players are back.
        /// </summary>
        private void OnRepeatRace(IClient client, Message message)
        {
            LogMessage("Repeat race request received");
            if (PlayerManager.Instance().PlayerExists(client))
            {
                RemoteNetworkRace race = null;

                lock (Races)
                {
                    ushort playerId = 0;
                    ushort previousRaceId = 0;
                    ushort previousLevelId = 0;
                    ushort previousTrackId = 0;

                    using (DarkRiftReader reader = message.GetReader())
                    {
                        playerId = reader.ReadUInt16();
                        previousRaceId = reader.ReadUInt16();
                        previousLevelId = reader.ReadUInt16();
                        previousTrackId = reader.ReadUInt16();
                    }

                    if (PlayerManager.Instance().PlayerExists(client))
                    {

                        RemoteNetworkPlayer player = PlayerManager.Instance().LocatePlayer(client);
                        bool exit = false;

                        // The value in the message is used only when the server has no previous
                        // race on record, so the server's record takes precedence.
                        if (player.PreviousRaceId == 0 && previousRaceId > 0)
                        {
                            player.PreviousRaceId = previousRaceId;
                        }

                        if (player.PreviousRaceId > 0)
                        {
                            if (RaceExists(player.PreviousRaceId))
                            {
                                RemoteNetworkRace raceToClean = LocateRace(player.PreviousRaceId);

                                // Only a race that has both started and finished is torn down. A
                                // started, unfinished race with that id is kept, and the branch
                                // below answers REPEATRACEFAIL for it.
                                if (raceToClean.IsStarted() && raceToClean.IsFinished())
                                {
                                    FinishRace(raceToClean);
                                }
                            }

                            if (!RaceExists(player.PreviousRaceId))
                            {
                                // Reusing the old id lets every player from the previous race
                                // reach the new race through the same PreviousRaceId.
                                race = new RemoteNetworkRace(player.PreviousRaceId);

                                if (!exit)
                                {
                                    race.LevelId = (ushort)new System.Random().Next(0, GameConstants.TOTAL_OF_LEVELS);
                                    race.TrackId = (ushort)new System.Random().Next(0, GameConstants.TOTAL_OF_RACES);

                                    Races.Add(race.ID, race);
                                    lock (player)
                                    {
                                        player.Reset();
                                        player.IsMaster = true;
                                        player.RaceId = race.ID;
                                        race.RegisterPlayer(client, player);
                                    }

                                    player.StartPosition = GameConstants.MAX_PLAYERS_PER_RACE; //Select a non valid start position
                                    player.StartPosition = race.getNextStartPosition();

                                    // The final true marks this CREATERACE as a repeat.
                                    using (Message messageOut = Message.Create(PlayerTags.CREATERACE, new CreateRaceEvent(player.ID, race.ID, player.StartPosition, race.Casual, true)))
                                    {
                                        messageOut.Tag = PlayerTags.CREATERACE;

                                        client.SendMessage(messageOut, SendMode.Reliable);
                                        LogMessage("Race sucesfully created");
                                    }

                                    if (player.IsMaster)
                                    {
                                        // MASTER follows CREATERACE 100 ms later through
                                        // Task.Delay, outside any lock.
                                        Task.Delay(100).ContinueWith(taskOne =>
                                        {
                                            using (Message messageOut = Message.Create(PlayerTags.MASTER, new MasterServerEvent(player.ID, true)))
                                            {
                                                client.SendMessage(messageOut, SendMode.Reliable);
                                            };
                                        });
                                    }
                                }

                            }
                            else
                            {
                                race = LocateRace(player.PreviousRaceId);

                                if (race != null && !race.IsStarted())
                                {
                                    if (!race.IsPlayerInRace(player.ID))
                                    {
                                        // A repeated join skips JoinPlayerIntoRace's RACE_IS_FULL
                                        // notice, because the countdown check below handles the
                                        // start.
                                        JoinPlayerIntoRace(client, player.PreviousRaceId, true);
                                    }
                                }
                                else
                                {
                                    // A started race cannot be rejoined, so the player is told the
                                    // repeat failed, its previous-race data is reset and the
                                    // follow-up steps are skipped.
                                    using (Message message2 = Message.Create(PlayerTags.REPEATRACEFAIL, new RaceRepeatFailEvent(player.ID, player.PreviousRaceId)))
                                    {
                                        client.SendMessage(message2, SendMode.Reliable);
                                    }

                                    player.ResetPreviousData();

                                    exit = true;
                                }
                            }

                            if (!exit)
                            {

                                // Both follow-up steps run on Task.Delay threads without
                                // lock(Races), using the race and player captured here.
                                Task.Delay(100).ContinueWith(taskFinal =>
                                {

                                    if (race.IsPlayerInRace(player.ID))
                                    {
                                        /**
                                         * Avise to players of the previous race that this player want to repeat the match
                                         */

                                        IClient[] players = PlayerManager.Instance().GetPlayersOnSamePreviousRace(client);
                                        // REPEATRACE goes to every client that
                                        // GetPlayersOnSamePreviousRace returns for this player.
                                        using (Message repeatRaceMeesage = Message.Create(PlayerTags.REPEATRACE, new RaceRepeatEvent(player.ID, player.PreviousRaceId)))
                                        {
                                            foreach (IClient target in players)
                                            {
                                                target.SendMessage(repeatRaceMeesage, SendMode.Reliable);
                                            }
                                        }
                                    }
                                    Task.Delay(100).ContinueWith(taskStartRace =>
                                    {
                                        // There are two ways to start: the whole previous lineup
                                        // is back (at least the master's PreviousPlayersCount), or
                                        // at least the minimum has gathered. In either case the
                                        // first caller starts a 15 s countdown for everyone, and
                                        // later arrivals only get the time that remains.
                                        if (race.GetPlayers().Count >= race.getMasterPlayer().PreviousPlayersCount)
                                        {
                                            if (!race.IsCountDownStarted())
                                            {
                                                foreach (KeyValuePair<IClient, RemoteNetworkPlayer> e in race.GetPlayers())
                                                {
                                                    // 15000 / 1000f sends 15.0 seconds; the true flag
                                                    // marks this as a repeat countdown.
                                                    using (Message countDownMessage = Message.Create(MatchTags.STARTRACECOUNTDOWN, new StartRaceCountDownEvent(e.Value.ID, race.ID, DEFAULT_REPEAT_RACE_DELAY / SECONDS_DIVISOR, true)))
                                                    {
                                                        e.Key.SendMessage(countDownMessage, SendMode.Reliable);
                                                    }
                                                }

                                                // Cancelling before StartRace leaves the 15 s start
                                                // as the race's only pending task. The countdown
                                                // flag and start time are recorded after StartRace
                                                // returns.
                                                race.CancelDelayedTask();

                                                StartRace(race, DEFAULT_REPEAT_RACE_DELAY);

                                                race.FlagAsCountDownStarted();
                                                race.SetStartedCountDownTime(TimeUtils.NowInMillisecondsAsInt());
                                            }
                                            else
                                            {
                                                // Remaining seconds for a late arrival: if the
                                                // countdown started at T and it is now T + 4000 ms,
                                                // (15000 - 4000) / 1000 = 11.0 seconds.
                                                using (Message countDownMessage = Message.Create(MatchTags.STARTRACECOUNTDOWN, new StartRaceCountDownEvent(player.ID, race.ID, (DEFAULT_REPEAT_RACE_DELAY - (TimeUtils.NowInMillisecondsAsInt() - race.GetStartedCountDownTime())) / SECONDS_DIVISOR, true)))
                                                {
                                                    player.Client.SendMessage(countDownMessage, SendMode.Reliable);
                                                }
                                            }
                                        }
                                        else if (race.GetPlayers().Count >= MinimunOfPlayersPeerRace)
                                        {
                                            // Same countdown as the branch above, reached when the
                                            // full previous lineup is not back but the minimum is.
                                            if (!race.IsCountDownStarted())
                                            {
                                                foreach (KeyValuePair<IClient, RemoteNetworkPlayer> e in race.GetPlayers())
                                                {
                                                    using (Message countDownMessage = Message.Create(MatchTags.STARTRACECOUNTDOWN, new StartRaceCountDownEvent(e.Value.ID, race.ID, DEFAULT_REPEAT_RACE_DELAY / SECONDS_DIVISOR, true)))
                                                    {
                                                        e.Key.SendMessage(countDownMessage, SendMode.Reliable);
                                                    }
                                                }

                                                race.CancelDelayedTask();

                                                StartRace(race, DEFAULT_REPEAT_RACE_DELAY);

                                                race.FlagAsCountDownStarted();
                                                race.SetStartedCountDownTime(TimeUtils.NowInMillisecondsAsInt());
                                            }
                                            else
                                            {
                                                // A late arrival gets the time left on the running
                                                // repeat countdown, calculated the same way as
                                                // above.
                                                using (Message countDownMessage = Message.Create(MatchTags.STARTRACECOUNTDOWN, new StartRaceCountDownEvent(player.ID, race.ID, (DEFAULT_REPEAT_RACE_DELAY - (TimeUtils.NowInMillisecondsAsInt() - race.GetStartedCountDownTime())) / SECONDS_DIVISOR, true)))
                                                {
                                                    player.Client.SendMessage(countDownMessage, SendMode.Reliable);
                                                }
                                            }
                                        }
                                    });

                                });



                            }
                        }
                        else
                        {
                            // The player has no previous race on record, so it is told the repeat
                            // failed and its previous-race data is reset.
                            using (DarkRift.Message message2 = Message.Create(PlayerTags.REPEATRACEFAIL, new RaceRepeatFailEvent(player.ID, player.PreviousRaceId)))
                            {
                                client.SendMessage(message2, SendMode.Reliable);
                            }

                            player.ResetPreviousData();
                        }
                    }
                    else
                    {
                        // Reached only if the player disappeared between the two existence checks:
                        // the client is pushed out of any race (race id 0) and disconnected.
                        using (Message message1 = Message.Create(PlayerTags.LEAVE_RACE_IMMEDIATE, new ForcedLeaveRaceEvent(client.ID, 0)))
                        {
                            client.SendMessage(message1, SendMode.Reliable);
                        }

                        client.Disconnect();
                    }
                }
            }
            else client.Disconnect();
        }

        /// <summary>
        /// A player declines a repeat. If too few players would be left without the decliner, the
        /// repeat is called off for everyone sharing the previous race, and any leftover race with
        /// that id is finished with results. Otherwise only the decliner is dropped and the others
        /// are told who left.
        /// </summary>
        private void OnRepeatRaceDeny(IClient client, Message message)
        {
            LogMessage("Repeat race deny received");

            if (PlayerManager.Instance().PlayerExists(client))
            {
                using (DarkRiftReader reader = message.GetReader())
                {
                    ushort playerId = reader.ReadUInt16();

                    Dictionary<IClient, RemoteNetworkPlayer> players = PlayerManager.Instance().GetPlayers();

                    // The lock order is Races first, then PlayerManager's player table, the same
                    // order OnLeaveRace uses. Taking them in the opposite order anywhere else
                    // could deadlock.
                    lock (Races)
                    lock (players)
                    {
                        RemoteNetworkPlayer player = PlayerManager.Instance().LocatePlayer(client);
                        ushort previousRaceId = player.PreviousRaceId;

                        IClient[] targetClients = PlayerManager.Instance().GetPlayersOnSamePreviousRace(client);

                        // One is subtracted for the decliner: if the minimum were 2, a list of
                        // three leaves 2 and the repeat goes on, while a list of two leaves 1 and
                        // the repeat is cancelled for all.
                        if (targetClients.Length - 1 < MinimunOfPlayersPeerRace)
                        {
                            foreach (IClient targetClient in targetClients)
                            {
                                RemoteNetworkPlayer p = PlayerManager.Instance().LocatePlayer(targetClient);
                                // Each player receives the deny with its own id, and then its
                                // previous-race data is reset.
                                using (Message message2 = Message.Create(PlayerTags.REPEATRACEDENY, new RaceRepeatDenyEvent(p.ID, p.PreviousRaceId)))
                                {
                                    p.Client.SendMessage(message2, SendMode.Reliable);
                                }
                                p.ResetPreviousData();
                            }

                            if (RaceExists(previousRaceId))
                            {
                                RemoteNetworkRace raceToFinish = LocateRace(previousRaceId);
                                // Same teardown as a normal finish in OnPlayerFinishRace: results
                                // for placements 1 to 6, playing status cleared, disconnected
                                // players unregistered, remote copy ended, race removed.
                                raceToFinish.FlagAsFinished();

                                foreach (var target in raceToFinish.GetPlayers())
                                {
                                    using (Message message2 = Message.Create(RaceTags.FINISH_RACE, new FinishRaceEvent(target.Value.ID, raceToFinish.ID,
                                              new ushort[] { raceToFinish.getPlayerIdByColocation(1),
                                                      raceToFinish.getPlayerIdByColocation(2),
                                                      raceToFinish.getPlayerIdByColocation(3),
                                                      raceToFinish.getPlayerIdByColocation(4),
                                                      raceToFinish.getPlayerIdByColocation(5),
                                                      raceToFinish.getPlayerIdByColocation(6) })))
                                    {
                                        target.Key.SendMessage(message2, SendMode.Reliable);
                                    }

                                    RemoteNetworkPlayer player2 = target.Value;
                                    player2.Playing = false;
                                    using (Message message3 = Message.Create(PlayerTags.PLAYING_STATUS, new PlayerPlayingStatusEvent(player2.ID, player2.Playing)))
                                    {
                                        foreach (RemoteNetworkPlayer p in player2.GetFriends(true))
                                        {
                                            p.Client.SendMessage(message3, SendMode.Reliable);
                                        }
                                    }
                                }

                                RemoveDisconnectedPlayers(raceToFinish);
                                FinishRemoteRace(raceToFinish);
                                raceToFinish.Clean();
                                Races.Remove(raceToFinish.ID);
                                LogMessage(string.Format("Race finished [{0}]", raceToFinish.ID));
                            }
                        }
                        else
                        {
                            foreach (IClient targetClient in targetClients)
                            {
                                RemoteNetworkPlayer p = PlayerManager.Instance().LocatePlayer(targetClient);
                                // Here the deny carries the decliner's id, so the remaining
                                // players know who left.
                                using (Message message2 = Message.Create(PlayerTags.REPEATRACEDENY, new RaceRepeatDenyEvent(player.ID, player.PreviousRaceId)))
                                {
                                    p.Client.SendMessage(message2, SendMode.Reliable);
                                }
                            }

                            // Only the decliner is reset and marked as not playing.
                            player.ResetPreviousData();
                            player.Reset();
                            player.Playing = false;

                            if (RaceExists(previousRaceId))
                            {
                                RemoteNetworkRace raceToClean = LocateRace(previousRaceId);
                                // The decliner is also removed from the leftover race if it still
                                // exists, and that race's disconnected players are unregistered.
                                raceToClean.UnregisterPlayer(player);
                                RemoveDisconnectedPlayers(raceToClean);
                            }
                        }
                    }
                }
            }
            else
            {
                client.Disconnect();
            }
        }

        /// <summary>
        /// Before the start, the leaving player is reset and the race is told with LEAVERACE,
        /// friends get the new playing status, and the player is unregistered; then either the next
        /// master is chosen and announced or, with nobody connected, the race is finished. After
        /// the start, leaving is refused: racers get LEAVERACE with success false and a reason, and
        /// the player stays registered.
        /// </summary>
        private void OnLeaveRace(IClient client, Message message)
        {
            LogMessage("Player leaved race");
            if (PlayerManager.Instance().PlayerExists(client))
            {
                using (DarkRiftReader reader = message.GetReader())
                {
                    ushort playerId = reader.ReadUInt16();
                    ushort raceId = reader.ReadUInt16();

                    lock (Races)
                    {
                        // A race id of 0 means the client's current race.
                        if (raceId == 0)
                        {
                            if (PlayerManager.Instance().PlayerExists(client))
                            {
                                RemoteNetworkPlayer player = PlayerManager.Instance().LocatePlayer(client);
                                if (player != null)
                                {
                                    raceId = player.RaceId;
                                }
                            }
                        }

                        if (Races.ContainsKey(raceId))
                        {
                            RemoteNetworkRace race = Races[raceId];
                            if (race != null)
                            {
                                if (!race.IsStarted())
                                {
                                    Dictionary<IClient, RemoteNetworkPlayer> players = PlayerManager.Instance().GetPlayers();

                                    // Takes the player-table lock inside the race lock, matching
                                    // OnRepeatRaceDeny.
                                    lock (players)
                                    {
                                        RemoteNetworkPlayer player = PlayerManager.Instance().LocatePlayer(client);
                                        if (player != null)
                                        {
                                            player.Reset();

                                            using (Message messageOut = Message.Create(PlayerTags.LEAVERACE, new LeaveRaceEvent(player.ID, raceId, true, "")))
                                            {
                                                // The leaver is still registered at this point, so
                                                // it receives its own LEAVERACE too.
                                                foreach (IClient target in race.GetPlayers().Keys)
                                                {
                                                    target.SendMessage(messageOut, SendMode.Reliable);
                                                }
                                            }

                                            using (Message message2 = Message.Create(PlayerTags.PLAYING_STATUS, new PlayerPlayingStatusEvent(player.ID, player.Playing)))
                                            {
                                                foreach (RemoteNetworkPlayer p in player.GetFriends(true))
                                                {
                                                    p.Client.SendMessage(message2, SendMode.Reliable);
                                                }
                                            }

                                            race.UnregisterPlayer(client);

                                            if (race.HasConnectedPlayers())
                                            {
                                                // SelectNextMaster is called only when at least one
                                                // connected player remains.
                                                RemoteNetworkPlayer selectedMaster = race.SelectNextMaster();
                                                selectedMaster.IsMaster = true;
                                                using (Message messageOut = Message.Create(PlayerTags.MASTER, new MasterServerEvent(selectedMaster.ID, true)))
                                                {
                                                    selectedMaster.Client.SendMessage(messageOut, SendMode.Reliable);
                                                }

                                                foreach (RemoteNetworkPlayer e in race.GetPlayers().Values)
                                                {
                                                    using (Message masterMessage = Message.Create(PlayerTags.UPDATE_MASTER_HOST, new MasterHostEvent(e.ID, race.getCurrentMaster().PlayerName)))
                                                    {
                                                        e.Client.SendMessage(masterMessage, SendMode.Reliable);
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // FinishRace takes lock(Races) again on the same
                                                // thread, which is allowed.
                                                FinishRace(race);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    RemoteNetworkPlayer player = PlayerManager.Instance().LocatePlayer(client);
                                    if (player != null)
                                    {
                                        lock (player)
                                        {
                                            using (Message messageOut = Message.Create(PlayerTags.LEAVERACE, new LeaveRaceEvent(player.ID, raceId, false, "The race was already started")))
                                            {
                                                foreach (IClient target in race.GetPlayers().Keys)
                                                {
                                                    target.SendMessage(messageOut, SendMode.Reliable);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            LogMessage(string.Format("Race not found [{0}]", raceId));
                        }
                    }
                }
            }
            else
            {
                client.Disconnect();
            }
        }

        /// <summary>
        /// Starts the standard countdown when the race has at least the minimum number of players:
        /// everyone gets STARTRACECOUNTDOWN of 10 seconds, matching the 10000 ms passed to
        /// StartRace. With too few players, the requester gets an error callout that carries the
        /// minimum. The delay in the message is read, but the server's own value is used.
        /// </summary>
        private void OnStartCountdown(IClient client, Message message)
        {
            LogMessage("Start race countdown");

            if (PlayerManager.Instance().PlayerExists(client))
            {
                using (DarkRiftReader reader = message.GetReader())
                {
                    ushort playerId = reader.ReadUInt16();
                    ushort raceId = reader.ReadUInt16();
                    float delay = reader.ReadSingle();

                    lock (Races)
                    {
                        if (Races.ContainsKey(raceId))
                        {
                            RemoteNetworkRace race = Races[raceId];
                            if (race != null)
                            {
                                if (race.GetPlayers().Count >= MinimunOfPlayersPeerRace)
                                {
                                    foreach (KeyValuePair<IClient, RemoteNetworkPlayer> e in race.GetPlayers())
                                    {
                                        using (Message countDownMessage = Message.Create(MatchTags.STARTRACECOUNTDOWN, new StartRaceCountDownEvent(e.Value.ID, raceId, 10f, false)))
                                        {
                                            e.Key.SendMessage(countDownMessage, SendMode.Reliable);
                                        }
                                    }

                                    // Cancelling first replaces any queued start or pending
                                    // RACE_IS_FULL notice with this start.
                                    race.CancelDelayedTask();
                                    StartRace(race, DEFAULT_START_RACE_DELAY);
                                }
                                else
                                {
                                    RemoteNetworkPlayer player = PlayerManager.Instance().LocatePlayer(client);
                                    if (player != null)
                                    {
                                        lock (player)
                                        {
                                            MessageManager.Instance().SendCalloutMessage(player, "START_RACE", "NOT_ENOUGHT_PLAYERS", true, MinimunOfPlayersPeerRace.ToString(), MessageStyles.Error);
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            LogMessage(string.Format("Race not found [{0}]", raceId));
                        }
                    }
                }
            }
            else
            {
                client.Disconnect();
            }
        }

        /// <summary>
        /// Cancels a countdown only while the race has not started: race.Stop runs, then every
        /// racer gets CANCELRACECOUNTDOWN. A started race ignores the request, and a race id of 0
        /// means the client's current race.
        /// </summary>
        private void OnCancelCountdown(IClient client, Message message)
        {
            LogMessage("Cancel race countdown");

            if (PlayerManager.Instance().PlayerExists(client))
            {
                using (DarkRiftReader reader = message.GetReader())
                {
                    ushort playerId = reader.ReadUInt16();
                    ushort raceId = reader.ReadUInt16();

                    lock (Races)
                    {
                        if (raceId == 0)
                        {
                            if (PlayerManager.Instance().PlayerExists(client))
                            {
                                RemoteNetworkPlayer player = PlayerManager.Instance().LocatePlayer(client);
                                if (player != null)
                                {
                                    raceId = player.RaceId;
                                }
                            }
                        }

                        if (Races.ContainsKey(raceId))
                        {
                            RemoteNetworkRace race = Races[raceId];
                            if (race != null)
                            {
                                if (!race.IsStarted())
                                {
                                    race.Stop();

                                    LogMessage(string.Format("Send race cancel [{0}]", race.ID));
                                    foreach (KeyValuePair<IClient, RemoteNetworkPlayer> e in race.GetPlayers())
                                    {
                                        using (Message message2 = Message.Create(MatchTags.CANCELRACECOUNTDOWN, new CancelRaceCountDownEvent(e.Value.ID, race.ID)))
                                        {
                                            e.Key.SendMessage(message2, SendMode.Reliable);
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            LogMessage(string.Format("Race not found [{0}]", raceId));
                        }
                    }
                }
            }
            else
            {
                client.Disconnect();
            }
        }

        /// <summary>
        /// Answers a friend refresh without taking lock(Races). With refreshAll, the client gets
        /// one PLAYER_UPDATE_LIST holding the friend ids and their count; otherwise it gets one
        /// PLAYER_UPDATE_RESPONSE with profile data per friend. The player is looked up by the id
        /// in the message, not by the client.
        /// </summary>
        private void OnFriendsRefreshRequest(IClient client, Message message)
        {
            LogMessage("Friends refresh request");

            if (PlayerManager.Instance().PlayerExists(client))
            {
                using (DarkRiftReader reader = message.GetReader())
                {
                    ushort playerId = reader.ReadUInt16();
                    bool refreshAll = reader.ReadBoolean();

                    if (PlayerManager.Instance().PlayerKeyExists(playerId))
                    {
                        RemoteNetworkPlayer player = PlayerManager.Instance().LocatePlayer(playerId);

                        // Kept as a ushort that always equals onlineFriends.Count.
                        ushort friendsCounter = 0;
                        List<ushort> onlineFriends = new List<ushort>();

                        foreach (RemoteNetworkPlayer p in player.GetFriends(false))
                        {
                            if (!refreshAll)
                            {
                                using (Message message2 = Message.Create(MatchTags.PLAYER_UPDATE_RESPONSE, new PlayerIdentifyEvent(p.ID, p.PlayfabId, p.PlayerName, p.Level, p.Character, p.Vehicle, p.PrimaryWeapon, p.SecondaryWeapon, p.Color)))
                                {
                                    client.SendMessage(message2, SendMode.Reliable);
                                }
                            }

                            onlineFriends.Add(p.ID);

                            friendsCounter++;
                        }

                        if (refreshAll)
                        {
                            using (Message message4 = Message.Create(MatchTags.PLAYER_UPDATE_LIST, new PlayersConnectedList(player.ID, friendsCounter, onlineFriends.ToArray())))
                            {
                                client.SendMessage(message4, SendMode.Reliable);
                            }
                        }
                    }
                }
            }
            else
            {
                client.Disconnect();
            }
        }

        /// <summary>
        /// A player reports that it has joined this server's copy of a remote race. It is marked
        /// Joined and told the race's balance mode. If it is not registered yet, it takes the id,
        /// id string, name and master flag from the message and is registered. Once every
        /// registered racer is Joined, the local start is scheduled one second later.
        /// </summary>
        private void OnJoinedIntoRemoteRace(IClient client, Message message)
        {
            LogMessage("Joined into remote race");

            if (PlayerManager.Instance().PlayerExists(client))
            {
                using (DarkRiftReader reader = message.GetReader())
                {
                    ushort playerId = reader.ReadUInt16();
                    ushort raceId = reader.ReadUInt16();
                    string playfabId = reader.ReadString();
                    string playerName = reader.ReadString();
                    bool isRaceMaster = reader.ReadBoolean();

                    lock (Races)
                    {
                        if (Races.ContainsKey(raceId))
                        {
                            RemoteNetworkRace race = Races[raceId];
                            if (race != null)
                            {
                                if (!race.IsStarted())
                                {
                                    RemoteNetworkPlayer player = PlayerManager.Instance().LocatePlayer(client);
                                    if (player != null)
                                    {
                                        player.Joined = true;

                                        using (Message message2 = Message.Create(MatchTags.REMOTE_RACE_BALANCE, new RaceServerModeEvent(player.ID, race.ID, race.GetBalanceModeCode())))
                                        {
                                            player.Client.SendMessage(message2, SendMode.Reliable);
                                        }

                                        if (!race.InRace(client))
                                        {
                                            ushort prevPlayerId = player.ID;

                                            // Identity fields are overwritten with the values from
                                            // the message; the old id is kept only for the log
                                            // line.
                                            player.ID = playerId;
                                            player.PlayfabId = playfabId;
                                            player.PlayerName = playerName;
                                            player.RaceId = raceId;
                                            player.IsMaster = isRaceMaster;

                                            race.RegisterPlayer(client, player);

                                            LogMessage(string.Format("[NO-STARTED] Player [{0}] : Previous ID [{1}] New ID [{2}]", playerName, prevPlayerId, playerId));
                                        }

                                        // Checks every registered racer, so the start waits until
                                        // the last one has reported.
                                        Boolean allPlayersAreReady = true;
                                        foreach (KeyValuePair<IClient, RemoteNetworkPlayer> e in race.GetPlayers())
                                        {
                                            allPlayersAreReady &= e.Value.Joined;
                                        }

                                        if (allPlayersAreReady)
                                        {
                                            // Clears any pending task so that the one-second local
                                            // start is the only one queued.
                                            race.CancelDelayedTask();
                                            StartLocalRace(race, DEFAULT_START_REMOTE_RACE_DELAY);
                                        }
                                    }
                                }
                                else
                                {
                                    RemoteNetworkPlayer player = PlayerManager.Instance().LocatePlayer(client);

                                    if (player != null)
                                    {
                                        if (ServerSideBalanceMode.Balanced.Equals(balanceMode))
                                        {
                                            if (ServerSideBalanceMode.Individual.Equals(race.GetBalanceMode()) && !IsMaster)
                                            {
                                                ushort prevPlayerId = player.ID;

                                                player.ID = playerId;
                                                player.PlayfabId = playfabId;
                                                player.PlayerName = playerName;
                                                player.RaceId = raceId;
                                                player.IsMaster = isRaceMaster;

                                                race.RegisterPlayer(client, player);

                                                if (!race.InRace(client))
                                                {
                                                    race.RegisterPlayer(client, player);
                                                }

                                                LogMessage(string.Format("[STARTED] Player [{0}] : Previous ID [{1}] New ID [{2}]", playerName, prevPlayerId, playerId));
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                client.Disconnect();
                            }
                        }
                        else
                        {
                            LogMessage(string.Format("Race not found [{0}]", raceId));
                        }
                    }
                }
            }
            else
            {
                client.Disconnect();
            }
        }

        /// <summary>
        /// After the start, each player reports that it is ready; once every registered racer is
        /// Ready, all of them get RACE_IS_READY. Reports for races that have not started are
        /// ignored.
        /// </summary>
        private void OnPlayerIsReady(IClient client, Message message)
        {
            LogMessage("Player is ready");

            if (PlayerManager.Instance().PlayerExists(client))
            {
                using (DarkRiftReader reader = message.GetReader())
                {
                    ushort playerId = reader.ReadUInt16();
                    ushort raceId = reader.ReadUInt16();

                    lock (Races)
                    {
                        if (Races.ContainsKey(raceId))
                        {
                            RemoteNetworkRace race = Races[raceId];
                            if (race != null)
                            {
                                if (race.IsStarted())
                                {
                                    RemoteNetworkPlayer p = PlayerManager.Instance().LocatePlayer(client);
                                    if (p != null)
                                    {
                                        p.Ready = true;
                                        Boolean allReady = true;
                                        foreach (KeyValuePair<IClient, RemoteNetworkPlayer> e in race.GetPlayers())
                                        {
                                            allReady &= e.Value.Ready;
                                        }

                                        if (allReady)
                                        {
                                            LogMessage(string.Format("Send race ready [{0}]", race.ID));
                                            foreach (KeyValuePair<IClient, RemoteNetworkPlayer> e in race.GetPlayers())
                                            {
                                                using (Message message2 = Message.Create(RaceTags.RACE_IS_READY, new RaceIsReadyEvent(e.Value.ID, race.ID)))
                                                {
                                                    e.Key.SendMessage(message2, SendMode.Reliable);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            LogMessage(string.Format("Race not found [{0}]", raceId));
                        }
                    }
                }
            }
            else
            {
                client.Disconnect();
            }
        }

        /// <summary>
        /// Records a finisher. When every racer has finished, results are sent and the race is torn
        /// down immediately. Otherwise the first finisher who did not give up starts a 30 s finish
        /// countdown, after which the race is ended with the standings as they stand.
        /// </summary>
        private void OnPlayerFinishRace(IClient client, Message message)
        {
            LogMessage("Player finished the race");
            if (PlayerManager.Instance().PlayerExists(client))
            {
                using (DarkRiftReader reader = message.GetReader())
                {
                    ushort playerId = reader.ReadUInt16();
                    ushort raceId = reader.ReadUInt16();
                    bool gaveUp = reader.ReadBoolean();

                    lock (Races)
                    {
                        // A race id of 0 means the client's current race.
                        if (raceId == 0)
                        {
                            if (PlayerManager.Instance().PlayerExists(client))
                            {
                                RemoteNetworkPlayer player = PlayerManager.Instance().LocatePlayer(client);
                                if (player != null)
                                {
                                    raceId = player.RaceId;
                                }
                            }
                        }

                        if (Races.ContainsKey(raceId))
                        {
                            RemoteNetworkRace race = Races[raceId];
                            if (race != null)
                            {
                                if (race.IsStarted())
                                {
                                    if (PlayerManager.Instance().PlayerExists(client))
                                    {
                                        RemoteNetworkPlayer p = PlayerManager.Instance().LocatePlayer(client);
                                        if (p != null)
                                        {
                                            p.GivedUp = gaveUp;
                                        }
                                    }

                                    // Computed before this player is marked, so it is true only
                                    // for the first finisher of the race.
                                    Boolean waitCountDown = !race.AnyPlayerHasFinishedRace();

                                    // The finisher is marked by the id in the message, not by the
                                    // client.
                                    race.FinishedRaceToPlayer(playerId);

                                    if (race.AllPlayerHasFinishedRace())
                                    {
                                        if (!race.IsFinished())
                                        {
                                            LogMessage(string.Format("Send race finished [{0}]", race.ID));
                                            // Cancelling removes the pending 30 s forced finish if
                                            // one was scheduled.
                                            race.CancelDelayedTask();
                                            race.FlagAsFinished();
                                            foreach (KeyValuePair<IClient, RemoteNetworkPlayer> e in race.GetPlayers())
                                            {
                                                // Standings are sent as the player ids at placements
                                                // 1 to 6, in order.
                                                using (Message message2 = Message.Create(RaceTags.FINISH_RACE, new FinishRaceEvent(e.Value.ID, race.ID,
                                                    new ushort[]{   race.getPlayerIdByColocation(1),
                                                                race.getPlayerIdByColocation(2),
                                                                race.getPlayerIdByColocation(3),
                                                                race.getPlayerIdByColocation(4),
                                                                race.getPlayerIdByColocation(5),
                                                                race.getPlayerIdByColocation(6)})))
                                                {
                                                    e.Key.SendMessage(message2, SendMode.Reliable);
                                                }

                                                RemoteNetworkPlayer player2 = e.Value;
                                                player2.Playing = false;
                                                using (Message message3 = Message.Create(PlayerTags.PLAYING_STATUS, new PlayerPlayingStatusEvent(player2.ID, player2.Playing)))
                                                {
                                                    foreach (RemoteNetworkPlayer p in player2.GetFriends(true))
                                                    {
                                                        p.Client.SendMessage(message3, SendMode.Reliable);
                                                    }
                                                }
                                            }

                                            // Same teardown order as the end of FinishRace:
                                            // unregister disconnected players, end the remote
                                            // copy, clean the race, remove it.
                                            RemoveDisconnectedPlayers(race);
                                            FinishRemoteRace(race);
                                            race.Clean();
                                            Races.Remove(race.ID);
                                            LogMessage(string.Format("Race finished [{0}]", race.ID));
                                        }
                                    }
                                    else if (waitCountDown && !gaveUp)
                                    {
                                        foreach (KeyValuePair<IClient, RemoteNetworkPlayer> e in race.GetPlayers())
                                        {
                                            // The countdown value is sent in milliseconds (30000),
                                            // unlike the start countdowns, which are converted to
                                            // seconds.
                                            using (Message message2 = Message.Create(RaceTags.FINISH_COUNTDOWN,
                                                    new FinishRaceCountDownEvent(e.Value.ID, race.ID, DEFAULT_RACE_FINISH_COUNTDOWN_DELAY)))
                                            {
                                                e.Key.SendMessage(message2, SendMode.Reliable);
                                            }
                                        }

                                        // Runs later without the outer lock. IsFinished guards
                                        // against a finish that happened in the meantime, and only
                                        // the final removal takes lock(Races).
                                        race.ExecuteDelayedEvent(DEFAULT_RACE_FINISH_COUNTDOWN_DELAY, () =>
                                        {
                                            if (!race.IsFinished())
                                            {
                                                LogMessage(string.Format("Send race finished by time [{0}]", race.ID));
                                                race.FlagAsFinished();

                                                foreach (KeyValuePair<IClient, RemoteNetworkPlayer> e in race.GetPlayers())
                                                {
                                                    using (Message message2 = Message.Create(RaceTags.FINISH_RACE, new FinishRaceEvent(e.Value.ID, race.ID,
                                                        new ushort[]{   race.getPlayerIdByColocation(1),
                                                                race.getPlayerIdByColocation(2),
                                                                race.getPlayerIdByColocation(3),
                                                                race.getPlayerIdByColocation(4),
                                                                race.getPlayerIdByColocation(5),
                                                                race.getPlayerIdByColocation(6)})))
                                                    {
                                                        e.Key.SendMessage(message2, SendMode.Reliable);
                                                    }

                                                    RemoteNetworkPlayer player2 = e.Value;
                                                    player2.Playing = false;
                                                    using (Message message3 = Message.Create(PlayerTags.PLAYING_STATUS, new PlayerPlayingStatusEvent(player2.ID, player2.Playing)))
                                                    {
                                                        foreach (RemoteNetworkPlayer p in player2.GetFriends(true))
                                                        {
                                                            p.Client.SendMessage(message3, SendMode.Reliable);
                                                        }
                                                    }
                                                }

                                                RemoveDisconnectedPlayers(race);
                                                FinishRemoteRace(race);
                                                race.Clean();
                                                lock (Races)
                                                {
                                                    Races.Remove(race.ID);
                                                }
                                                LogMessage(string.Format("Race finished [{0}]", race.ID));
                                            }
                                        });
                                    }
                                }
                            }
                        }
                        else
                        {
                            LogMessage(string.Format("Race not found [{0}]", raceId));
                        }
                    }
                }
            }
            else
            {
                client.Disconnect();
            }
        }

        /// <summary>
        /// Once the race has started, relays the original message unchanged to every racer, the
        /// sender included. The fields are read only to reach the race id.
        /// </summary>
        private void OnCreatePowerUp(IClient client, Message message)
        {
            LogMessage("Create Power-Up");
            using (DarkRiftReader reader = message.GetReader())
            {
                ushort playerId = reader.ReadUInt16();
                ushort raceId = reader.ReadUInt16();
                ushort powerUpId = reader.ReadUInt16();
                ushort typeId = reader.ReadUInt16();
                Vector3Network pos = reader.ReadSerializable<Vector3Network>();

                lock (Races)
                {
                    if (Races.ContainsKey(raceId))
                    {
                        RemoteNetworkRace race = Races[raceId];
                        if (race != null)
                        {
                            if (race.IsStarted())
                            {
                                LogMessage(string.Format("Send power-up [{0}]", race.ID));
                                foreach (KeyValuePair<IClient, RemoteNetworkPlayer> target in race.GetPlayers())
                                {
                                    target.Key.SendMessage(message, SendMode.Reliable);
                                }
                            }
                        }
                    }
                    else
                    {
                        LogMessage(string.Format("Race not found [{0}]", raceId));
                    }
                }
            }
        }

        /// <summary>
        /// Relays to every racer except the sender, and only for races that have started.
        /// </summary>
        private void OnDestroyPowerUp(IClient client, Message message)
        {
            LogMessage("Destroy Power-Up");
            using (DarkRiftReader reader = message.GetReader())
            {
                ushort playerId = reader.ReadUInt16();
                ushort raceId = reader.ReadUInt16();
                ushort powerUpId = reader.ReadUInt16();

                lock (Races)
                {
                    if (Races.ContainsKey(raceId))
                    {
                        RemoteNetworkRace race = Races[raceId];
                        if (race != null)
                        {
                            if (race.IsStarted())
                            {
                                LogMessage(string.Format("Send power-up destroy [{0}]", race.ID));
                                foreach (IClient target in race.GetPlayers().Keys.Except(new IClient[] { client }))
                                {
                                    target.SendMessage(message, SendMode.Reliable);
                                }
                            }
                        }
                    }
                    else
                    {
                        LogMessage(string.Format("Race not found [{0}]", raceId));
                    }
                }
            }
        }

        /// <summary>
        /// Same rule as power-up destruction: started races only, and the sender is excluded.
        /// </summary>
        private void OnDestroyWeapon(IClient client, Message message)
        {
            LogMessage("Destroy Weapon");
            using (DarkRiftReader reader = message.GetReader())
            {
                ushort playerId = reader.ReadUInt16();
                ushort raceId = reader.ReadUInt16();
                ushort weaponId = reader.ReadUInt16();

                lock (Races)
                {
                    if (Races.ContainsKey(raceId))
                    {
                        RemoteNetworkRace race = Races[raceId];
                        if (race != null)
                        {
                            if (race.IsStarted())
                            {
                                LogMessage(string.Format("Send weapon destroy Race [{0}] WeaponId [{1}]", raceId, weaponId));
                                foreach (IClient target in race.GetPlayers().Keys.Except(new IClient[] { client }))
                                {
                                    target.SendMessage(message, SendMode.Reliable);
                                }
                            }
                        }
                    }
                    else
                    {
                        LogMessage(string.Format("Race not found [{0}]", raceId));
                    }
                }
            }
        }

        /// <summary>
        /// Stores the voice mode by casting the raw number to ServerVoiceChatMode. C# enum casts do
        /// not check the range, so an undefined number is stored as it is.
        /// </summary>
        private void OnVoiceModeChanged(IClient client, Message message)
        {
            LogMessage("Voice mode changed");
            using (DarkRiftReader reader = message.GetReader())
            {
                ushort playerId = reader.ReadUInt16();
                ushort voceMode = reader.ReadUInt16();

                    if (PlayerManager.Instance().PlayerExists(client))
                    {
                        RemoteNetworkPlayer player = PlayerManager.Instance().LocatePlayer(client);
                        lock (player)
                        {
                            player.voiceMode = (GameObjects.Enums.ServerVoiceChatMode)voceMode;
                        }
                    }

            }
        }

        /// <summary>
        /// Blocks until GetIPAddress returns a non-blank address, then makes this server the
        /// balancing master in Individual mode. InitializationComplete stays false for the whole
        /// call.
        /// </summary>
        public void Initialize()
        {
            InitializationComplete = false;
            ServerIP = GetIPAddress();
            IsMaster = true;
            balanceMode = ServerSideBalanceMode.Individual;
            InitializationComplete = true;
        }

        public bool isInitialized()
        {
            return InitializationComplete;
        }

        /// <summary>
        /// Reconnect pass. It acts only in Balanced mode on the master: each non-master race server
        /// whose client is neither connecting nor connected, or that is flagged offline, gets a
        /// retry at most once every RECONNECTION_SLAVE_INTERVAL (5 s).
        /// </summary>
        public void Update()
        {
            if (ServerSideBalanceMode.Balanced.Equals(balanceMode))
            {
                if (IsMaster)
                {
                    foreach (ServerSideAddressEntry server in servers.Values)
                    {
                        if (!server.Master)
                        {
                            if ((!DarkRift.ConnectionState.Connecting.Equals(server.client.ConnectionState) &&
                                 !DarkRift.ConnectionState.Connected.Equals(server.client.ConnectionState)) ||
                                !server.Online)
                            {
                                // LastReconnection is stamped before connecting, so a failed
                                // attempt still waits the full 5 s before the next one.
                                if ((DateTime.Now - server.LastReconnection).TotalMilliseconds > (RECONNECTION_SLAVE_INTERVAL))
                                {
                                    try
                                    {
                                        LogWarning(string.Format("- > Trying to connected at server [{0}.{1}] Ip [{2}]", server.Provider, server.Location, server.Address));
                                        server.LastReconnection = DateTime.Now;
                                        // The same port is passed for both transport ports. A
                                        // successful Connect marks the server Online; an exception
                                        // marks it offline and is logged.
                                        server.client.Connect(IPAddress.Parse(server.Address), server.Port, server.Port, false);
                                        server.Online = true;
                                        LogMessage(string.Format("Race server connected [{0}.{1}] Ip [{2}]", server.Provider, server.Location, server.Address));
                                    }
                                    catch (Exception ex)
                                    {
                                        server.Online = false;
                                        LogMessage(string.Format("Race server reconnection fail [{0}.{1}] Ip [{2}]", server.Provider, server.Location, server.Address));
                                        LogMessage(string.Format("  -> Error : {0}", ex.Message));
                                    }
                                    // Pauses 50 ms after each attempt, which also holds up the
                                    // rest of the pass.
                                    Thread.Sleep(50);
                                }
                            }
                        }
                    }

                }
            }
        }

        private void OnRaceServerDisconnected(object sender, DarkRift.Client.DisconnectedEventArgs e)
        {
        }

        /// <summary>
        /// Passes messages from a race-server connection to ConsumeReceiveMessage inherited from
        /// ManagerBase.
        /// </summary>
        private void OnRaceServerMessageReceive(object sender, DarkRift.Client.MessageReceivedEventArgs e)
        {
            ConsumeReceiveMessage(sender, e);
        }

        private void FlagMasterServer(RemoteNetworkPlayer[] players, byte masterServerCode)
        {
            foreach (RemoteNetworkPlayer player in players)
            {
                player.FlagMasterServer(masterServerCode);
            }
        }

        private void FlagServerConnectionStatus(RemoteNetworkPlayer[] players, Byte serverId, Boolean status)
        {
            foreach (RemoteNetworkPlayer player in players)
            {
                player.FlagServerOnlineStatus(serverId, status);
            }
        }

        /// <summary>
        /// Majority vote: each player names its own best server (the master is left out when
        /// includeMaster is false), the ids are grouped and the most common wins; for example,
        /// votes 2, 3, 2 pick server 2. On a tie the id seen first among the votes wins, because
        /// GroupBy keeps first-seen order and OrderByDescending is stable. An empty player list
        /// makes First throw, and an id missing from servers throws KeyNotFoundException.
        /// </summary>
        private ServerSideAddressEntry SelectBestServer(RemoteNetworkPlayer[] players, Boolean includeMaster = true)
        {
            byte code;
            List<RemoteNetworkServerInfo> serversList = new List<RemoteNetworkServerInfo>();

            foreach (RemoteNetworkPlayer player in players)
            {
                serversList.Add(player.GetBestServer(includeMaster));
            }

            code = serversList.GroupBy(s => s.ServerID).OrderByDescending(x => x.Count()).First().Key;

            return servers[code];
        }

        /// <summary>
        /// Sends the race's id, level, track, song and casual flag to the target server, then
        /// records that server on the race. OnRemoteRaceCreated and FinishRemoteRace later read it
        /// back through GetRaceServer.
        /// </summary>
        private void CreateRemoteRace(RemoteNetworkRace race, ServerSideAddressEntry targetServer)
        {
            using (Message messageOut = Message.Create(RaceTags.CREATE_REMOTE_RACE,
                    new RaceRemoteCreateEvent(race.ID, race.LevelId, race.TrackId, race.SongId, race.Casual)))
            {
                targetServer.client.SendMessage(messageOut, SendMode.Reliable);
            }

            race.SetRaceServer(targetServer);
        }

        /// <summary>
        /// Sends FINISH_REMOTE_RACE at most once per race: the race is flagged remote-finished
        /// before sending, and the server is released afterwards.
        /// </summary>
        private void FinishRemoteRace(RemoteNetworkRace race)
        {
            if (race.IsRemoteRace())
            {
                if (!race.IsRemoteRaceFinished())
                {
                    race.FlagAsRemoteRaceFinished();

                    using (Message messageOut = Message.Create(RaceTags.FINISH_REMOTE_RACE,
                            new RaceRemoteFinishEvent(race.ID)))
                    {
                        race.GetRaceServer().client.SendMessage(messageOut, SendMode.Reliable);
                    }

                    race.ReleaseRaceServer();
                }
            }
        }

        /// <summary>
        /// Race-server side of CREATE_REMOTE_RACE: builds the race with the id and settings from
        /// the message, already flagged started and remote-started, and remembers the sending
        /// connection. An id already in the table keeps its existing entry. The sender always gets
        /// REMOTE_RACE_CREATED back.
        /// </summary>
        private void OnCreateRemoteRace(IClient client, Message message)
        {
            RemoteNetworkRace race = null;

            lock (Races)
            {
                using (DarkRiftReader reader = message.GetReader())
                {
                    race = new RemoteNetworkRace(reader.ReadUInt16());
                    race.LevelId = reader.ReadUInt16();
                    race.TrackId = reader.ReadUInt16();
                    race.SongId = reader.ReadUInt16();
                    race.Casual = reader.ReadBoolean();

                    race.FlagAsStarted();
                    race.FlagAsRemoteStarted();

                    race.SetMasterServerConnection(client);
                }
                LogMessage(string.Format("Creation remote race [{0}] request received", race.ID));

                if (!Races.ContainsKey(race.ID))
                {
                    Races.Add(race.ID, race);
                }

                using (Message messageOut = Message.Create(RaceTags.REMOTE_RACE_CREATED, new RaceRemoteConfirmationEvent(race.ID)))
                {
                    client.SendMessage(messageOut, SendMode.Reliable);
                    LogMessage("Remote race sucesfully created");
                }
            }
        }

        /// <summary>
        /// Master side of the confirmation: marks the race remote-created and, if it has not
        /// started and no joins were sent, sends REMOTE_RACE_JOIN with the hosting server id to
        /// each racer. Joins are then flagged as sent, so later confirmations only log, and
        /// StartRace covers racers added afterwards.
        /// </summary>
        private void OnRemoteRaceCreated(IClient client, Message message)
        {
            LogMessage(string.Format("Remote race created on target server"));

            using (DarkRiftReader reader = message.GetReader())
            {
                ushort raceId = reader.ReadUInt16();
                RemoteNetworkRace race = null;

                lock (Races)
                {
                    if (Races.ContainsKey(raceId))
                    {
                        race = Races[raceId];
                        if (race != null)
                        {
                            race.FlagAsRemoteCreated();


                            if (!race.IsStarted() && !race.IsJoinedSent())
                            {
                                LogMessage(string.Format("Race [{0}] created, sending join to players", raceId));
                                foreach (RemoteNetworkPlayer e in race.GetPlayers().Values)
                                {
                                    using (Message joinMessage = Message.Create(MatchTags.REMOTE_RACE_JOIN, new RaceRemoteJoinEvent(e.ID, race.ID, race.GetRaceServer().ServerID, e.IsMaster, false)))
                                    {
                                        e.Client.SendMessage(joinMessage, SendMode.Reliable);
                                        LogMessage(string.Format("Player [{0}] joined into the race", e.PlayerName));
                                    }
                                }
                                race.FlagAsJoinedSent();
                            }
                            else if (race.IsStarted())
                            {
                                LogMessage(string.Format("Race [{0}] already started", raceId));
                            }
                            else if (race.IsJoinedSent())
                            {
                                LogMessage(string.Format("Race [{0}] already joined", raceId));
                            }
                        }
                    }
                    else
                    {
                        LogMessage(string.Format("Race not found [{0}]", raceId));
                    }
                }
            }
        }

        /// <summary>
        /// Race-server side of FINISH_REMOTE_RACE: each racer gets REMOTE_RACE_FINISHED, and 2 s
        /// later the race is disconnected, its disconnected players are unregistered, and it is
        /// cleaned and removed. A race id of 0 falls back to the sender's current race, and
        /// exceptions are logged, not rethrown.
        /// </summary>
        private void OnFinishRemoteRace(IClient client, Message message)
        {
            RemoteNetworkRace race = null;

            lock (Races)
            {
                ushort raceId = 0;

                using (DarkRiftReader reader = message.GetReader())
                {
                    raceId = reader.ReadUInt16();
                }
                LogMessage(string.Format("Finish remote race request received [{0}]", raceId));

                try
                {
                    if (raceId == 0)
                    {
                        if (PlayerManager.Instance().PlayerExists(client))
                        {
                            RemoteNetworkPlayer player = PlayerManager.Instance().LocatePlayer(client);
                            if (player != null)
                            {
                                raceId = player.RaceId;
                            }
                        }
                    }

                    if (Races.ContainsKey(raceId))
                    {
                        race = Races[raceId];
                    }

                    if (race != null)
                    {
                        foreach (RemoteNetworkPlayer p in race.GetPlayers().Values)
                        {
                            using (Message forcedLeaveMessage = Message.Create(MatchTags.REMOTE_RACE_FINISHED, new RaceServerFinished(p.ID,  race.ID)))
                            {
                                p.Client.SendMessage(forcedLeaveMessage, SendMode.Reliable);
                            }
                        }



                        // The delayed removal takes lock(Races) itself because it runs after this
                        // handler has released the lock.
                        race.ExecuteDelayedEvent(DEFAULT_FINISH_REMOTE_RACE_DELAY, () =>
                        {
                            race.Disconnect();
                            RemoveDisconnectedPlayers(race);
                            race.Clean();
                            lock (Races)
                            {
                                Races.Remove(race.ID);
                            }
                            LogMessage(string.Format("Race finished [{0}]", race.ID));
                        });
                    }
                }
                catch (System.Exception e)
                {
                    LogMessage(string.Format("Remote race finish exception found [{0}]", e.Message));
                }
            }
        }

        /// <summary>
        /// Sends a player to the race server of a race it belongs to, with the master flag cleared
        /// and the forced flag set. If the race exists but does not list the player, or the race is
        /// unknown but a non-zero id was given, the player is told to abandon instead. A race id of
        /// 0 with no matching race does nothing.
        /// </summary>
        private void OnForcePlayerToConnectOnRemoteRace(IClient client, Message message)
        {
            lock (Races)
            {
                ushort playerId = 0;
                ushort raceId = 0;

                using (DarkRiftReader reader = message.GetReader())
                {
                    playerId = reader.ReadUInt16();
                    raceId = reader.ReadUInt16();
                }
                LogMessage(string.Format("Force Player to connect : Player [{0}] Race [{1}]", playerId, raceId));
                if (Races.ContainsKey(raceId))
                {
                    if (PlayerManager.Instance().PlayerIdExists(playerId))
                    {
                        RemoteNetworkPlayer player = PlayerManager.Instance().LocatePlayer(playerId);
                        RemoteNetworkRace race = LocateRace(raceId);
                        if (race == null)
                        {
                            race = this.LocateRace(player.RaceId);
                        }

                        if (race != null && race.IsPlayerInRace(playerId))
                        {
                            // Without an assigned race server there is nowhere to send the player,
                            // so the case is only logged.
                            if (race.HasRaceServer())
                            {
                                player.IsMaster = false;
                                using (Message joinMessage = Message.Create(MatchTags.REMOTE_RACE_JOIN, new RaceRemoteJoinEvent(player.ID, race.ID, race.GetRaceServer().ServerID, player.IsMaster, true)))
                                {
                                    // SendMessage's result only decides whether the success line
                                    // is logged.
                                    if (player.Client.SendMessage(joinMessage, SendMode.Reliable))
                                    {
                                        LogMessage(string.Format("Player [{0}] joined into the race delayed and forced", player.PlayerName));
                                    }
                                }
                            }
                            else
                            {
                                LogMessage(string.Format("Player [{0}] joined into the race [{1}] without assigned server", player.PlayerName, race.ID));
                            }
                        }
                        else 
                        {
                            using (Message message1 = Message.Create(PlayerTags.FORCE_TO_ABANDON, new ForcePlayerAbandonEvent(player.ID)))
                            {
                                if (player.Client.SendMessage(message1, SendMode.Reliable))
                                {
                                    LogMessage(string.Format("Player [{0}] forced was forced to abandon race", player.PlayerName));
                                }
                            }
                        }
                    }
                }
                else if (raceId > 0 && PlayerManager.Instance().PlayerIdExists(playerId))
                {
                    RemoteNetworkPlayer player = PlayerManager.Instance().LocatePlayer(playerId);
                    using (Message message1 = Message.Create(PlayerTags.FORCE_TO_ABANDON, new ForcePlayerAbandonEvent(player.ID)))
                    {
                        if (player.Client.SendMessage(message1, SendMode.Reliable))
                        {
                            LogMessage(string.Format("Player [{0}] forced was forced to abandon race", player.PlayerName));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Relay pattern shared by the drone, item and track handlers below: read the leading id
        /// and the race id, then pass the original message to every racer except the sender,
        /// logging any exception. The race does not need to have started, and the sender is not
        /// checked against PlayerManager.
        /// </summary>
        private void OnDroneInstantiate(IClient client, Message message)
        {
            RemoteNetworkRace race = null;

            lock (Races)
            {

                using (DarkRiftReader reader = message.GetReader())
                {
                    ushort droneId = reader.ReadUInt16();
                    ushort raceId = reader.ReadUInt16();
                    LogMessage(string.Format("Drone instantiate received [{0}]", raceId));

                    try {
                        if (Races.ContainsKey(raceId))
                        {
                            race = Races[raceId];
                        }

                        if (race != null)
                        {


                            foreach (IClient target in race.GetPlayers().Keys.Except(new IClient[] { client }))
                            {
                                target.SendMessage(message, SendMode.Reliable);
                            }
                        }
                    }
                    catch (System.Exception e)
                    {
                        LogMessage(string.Format("Drone instantiate exception. Race found [{0}]", e.Message));
                    }
                }
            }
        }

        private void OnDroneDestroy(IClient client, Message message)
        {
            RemoteNetworkRace race = null;

            lock (Races)
            {

                using (DarkRiftReader reader = message.GetReader())
                {
                    ushort droneId = reader.ReadUInt16();
                    ushort raceId = reader.ReadUInt16();
                    LogMessage(string.Format("Drone destroy received [{0}]", raceId));

                    try {
                        if (Races.ContainsKey(raceId))
                        {
                            race = Races[raceId];
                        }

                        if (race != null)
                        {


                            foreach (IClient target in race.GetPlayers().Keys.Except(new IClient[] { client }))
                            {
                                target.SendMessage(message, SendMode.Reliable);
                            }
                        }
                    }
                    catch (System.Exception e)
                    {
                        LogMessage(string.Format("Drone destroy exception. Race found [{0}]", e.Message));
                    }
                }
            }
        }

        /// <summary>
        /// Moves use SendMode.Unreliable, so a lost update is not resent; the other relays use
        /// Reliable. No per-message log line is written.
        /// </summary>
        private void OnDroneMove(IClient client, Message message)
        {
            RemoteNetworkRace race = null;

            lock (Races)
            {

                using (DarkRiftReader reader = message.GetReader())
                {
                    ushort droneId = reader.ReadUInt16();
                    ushort raceId = reader.ReadUInt16();

                    try {
                        if (Races.ContainsKey(raceId))
                        {
                            race = Races[raceId];
                        }

                        if (race != null)
                        {


                            foreach (IClient target in race.GetPlayers().Keys.Except(new IClient[] { client }))
                            {
                                target.SendMessage(message, SendMode.Unreliable);
                            }
                        }
                    }
                    catch (System.Exception e)
                    {
                        LogMessage(string.Format("Drone move exception. Race found [{0}]", e.Message));
                    }
                }
            }
        }
        /// <summary>
        /// Same relay, applied to dropped items.
        /// </summary>
        private void OnDropItem(IClient client, Message message)
        {
            RemoteNetworkRace race = null;

            lock (Races)
            {

                using (DarkRiftReader reader = message.GetReader())
                {
                    ushort droneId = reader.ReadUInt16();
                    ushort raceId = reader.ReadUInt16();
                    LogMessage(string.Format("Drone destroy received [{0}]", raceId));

                    try {
                        if (Races.ContainsKey(raceId))
                        {
                            race = Races[raceId];
                        }

                        if (race != null)
                        {


                            foreach (IClient target in race.GetPlayers().Keys.Except(new IClient[] { client }))
                            {
                                target.SendMessage(message, SendMode.Reliable);
                            }
                        }
                    }
                    catch (System.Exception e)
                    {
                        LogMessage(string.Format("Drone drop item exception. Race found [{0}]", e.Message));
                    }
                }
            }
        }

        /// <summary>
        /// Same relay, applied to power-up removal.
        /// </summary>
        private void OnPowerUpRemove(IClient client, Message message)
        {
            RemoteNetworkRace race = null;

            lock (Races)
            {

                using (DarkRiftReader reader = message.GetReader())
                {
                    ushort droneId = reader.ReadUInt16();
                    ushort raceId = reader.ReadUInt16();
                    LogMessage(string.Format("PowerUp remove received [{0}]", raceId));

                    try {
                        if (Races.ContainsKey(raceId))
                        {
                            race = Races[raceId];
                        }

                        if (race != null)
                        {


                            foreach (IClient target in race.GetPlayers().Keys.Except(new IClient[] { client }))
                            {
                                target.SendMessage(message, SendMode.Reliable);
                            }
                        }
                    }
                    catch (System.Exception e)
                    {
                        LogMessage(string.Format("Drone power up remove exception. Race found [{0}]", e.Message));
                    }
                }
            }
        }

        /// <summary>
        /// Unlike the other relays, only the racer whose id matches the third field receives the
        /// message. The loop stops at the first match, and nobody receives it if no id matches.
        /// </summary>
        private void OnPoweUpCollected(IClient client, Message message)
        {
            RemoteNetworkRace race = null;

            lock (Races)
            {

                using (DarkRiftReader reader = message.GetReader())
                {
                    ushort droneId = reader.ReadUInt16();
                    ushort raceId = reader.ReadUInt16();
                    ushort playerId = reader.ReadUInt16();
                    LogMessage(string.Format("PowerUp collected received [{0}]", raceId));

                    try {
                        if (Races.ContainsKey(raceId))
                        {
                            race = Races[raceId];
                        }

                        if (race != null)
                        {


                            foreach (RemoteNetworkPlayer e in race.GetPlayers().Values)
                            {
                                if (e.ID.Equals(playerId))
                                {
                                    e.Client.SendMessage(message, SendMode.Reliable);
                                    break;
                                }
                            }
                        }
                    }
                    catch (System.Exception e)
                    {
                        LogMessage(string.Format("Drone power up collected exception. Race found [{0}]", e.Message));
                    }
                }
            }
        }


        /// <summary>
        /// Same relay, applied to destroyed track items.
        /// </summary>
        private void OnTrackItemDestroy(IClient client, Message message)
        {
            RemoteNetworkRace race = null;

            lock (Races)
            {

                using (DarkRiftReader reader = message.GetReader())
                {
                    ushort droneId = reader.ReadUInt16();
                    ushort raceId = reader.ReadUInt16();
                    LogMessage(string.Format("Track item remove received [{0}]", raceId));

                    try {
                        if (Races.ContainsKey(raceId))
                        {
                            race = Races[raceId];
                        }

                        if (race != null)
                        {


                            foreach (IClient target in race.GetPlayers().Keys.Except(new IClient[] { client }))
                            {
                                target.SendMessage(message, SendMode.Reliable);
                            }
                        }
                    }
                    catch (System.Exception e)
                    {
                        LogMessage(string.Format("Track item remove remove exception. Race found [{0}]", e.Message));
                    }
                }
            }
        }

        /// <summary>
        /// Loops until a lookup yields a non-blank address, trying GetIPAddressCheckIP first and
        /// GetIPAddressIpFy only when the first throws, with a 100 ms pause each round. It never
        /// gives up, so Initialize waits for as long as the lookups keep failing.
        /// </summary>
        public String GetIPAddress()
        {
            Boolean obteined = false;
            String ipAddress = "";

            while (!obteined)
            {
                try
                {
                    ipAddress = GetIPAddressCheckIP();
                    // A blank answer that does not throw skips the fallback and simply retries on
                    // the next round.
                    obteined = !string.IsNullOrEmpty(ipAddress.Trim());
                }
                catch
                {
                    try
                    {
                        ipAddress = GetIPAddressIpFy();
                        obteined = !string.IsNullOrEmpty(ipAddress.Trim());
                    }
                    catch { obteined = false; }
                }

                Thread.Sleep(100);
            }
            return ipAddress;
        }

        /// <summary>
        /// Fetches a text page and keeps what lies between the first colon and the next '&lt;'. For
        /// example, 'Label: A.B.C.D&lt;/tag&gt;' splits on ':' into ' A.B.C.D&lt;/tag&gt;',
        /// Substring(1) drops the space and the '&lt;' split leaves 'A.B.C.D'. A response with no
        /// colon throws, which sends GetIPAddress to the fallback.
        /// </summary>
        public String GetIPAddressCheckIP()
        {
            string url = "http://checkip.dyndns.org";
            System.Net.WebRequest req = System.Net.WebRequest.Create(url);
            using System.Net.WebResponse resp = req.GetResponse();
            using System.IO.StreamReader sr = new System.IO.StreamReader(resp.GetResponseStream());
            string response = sr.ReadToEnd().Trim();
            string[] responseParts = response.Split(':');
            string addressPart = responseParts[1].Substring(1);
            string[] addressParts = addressPart.Split('<');
            return addressParts[0];
        }

        /// <summary>
        /// Returns the whole trimmed response body as the address, without any parsing.
        /// </summary>
        public String GetIPAddressIpFy()
        {
            string url = "http://checkip.dyndns.org";
            System.Net.WebRequest req = System.Net.WebRequest.Create(url);
            using System.Net.WebResponse resp = req.GetResponse();
            using System.IO.StreamReader sr = new System.IO.StreamReader(resp.GetResponseStream());
            string response = sr.ReadToEnd().Trim();
            string address = response.Trim();
            return address;
        }
    }
}
