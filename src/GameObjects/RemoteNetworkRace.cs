/*
 * Holds the server-side state of one race: human players keyed by their client connection, AI
 * entries, pools of generated player names, lifecycle flags, the assigned race server and the
 * balance mode. Race logic queries it for readiness and finish state. It also uses it to hand out
 * player IDs, characters, start positions and vehicle colors that no human or AI already holds.
 * Delayed actions run as thread-pool tasks that Stop or the Cancel methods can cancel. The lists
 * and dictionary are plain, unsynchronized collections, and those delayed callbacks run on other
 * threads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DarkRift;
using DarkRift.Server;
using OverShootGeneralPlugin.Base;
using OverShootGeneralPlugin.GameEvents.Objects;
using OverShootGeneralPlugin.PlayFabElements;
using OverShootGeneralPlugin.PlayFabElements.Internal;
using OverShootGeneralPlugin.GameEvents.EvenTags;

namespace OverShootGeneralPlugin.GameObjects
{
    public class RemoteNetworkRace :NetworkObject
    {
        public ushort LevelId { get; set; }
        public ushort TrackId { get; set; }
        public ushort SongId { get; set; }
        public Boolean Casual { get; set; }

        private IClient masterServerConnection;

        /// <summary>
        /// Players are keyed by connection, so every lookup by player ID (IsPlayerInRace,
        /// LocatePlayerInRace) is a linear scan over the values.
        /// </summary>
        private Dictionary<IClient, RemoteNetworkPlayer> players = new Dictionary<IClient, RemoteNetworkPlayer>();
        private List<AiPlayerConfigure> aiPlayers = new List<AiPlayerConfigure>();
        /// <summary>
        /// IDs here are only added, tested and cleared by Clean; nothing in this class removes a
        /// single entry.
        /// </summary>
        private List<ushort> pendingPlayersToConnect = new List<ushort>();
        /// <summary>
        /// usedFakeNames is consumed from the front by GetUsedFakeNameAndRemove and trimmed from
        /// the back by RemoveLastUsedFakeName; its count also feeds AllPlayerIsReadyToPlay.
        /// </summary>
        private List<String> usedFakeNames = new List<String>();
        /// <summary>
        /// pendingFakeNames is the pool checked for exact and near-duplicate names and is consumed
        /// first-in, first-out.
        /// </summary>
        private List<String> pendingFakeNames = new List<String>();

        private bool started = false;
        private bool finished = false;

        private bool countdownStarted = false;
        private bool remoteJoinSent = false;
        private bool remoteCreationRequested = false;
        private bool remoteCreated = false;

        private long startedCountDownTime = 0;

        // Cancelation token source for Delayed tasks.
        private Task delayerEventTask;
        /// <summary>
        /// Replaced on every ExecuteDelayedEvent call, so CancelDelayedTask can reach only the most
        /// recently scheduled action.
        /// </summary>
        private System.Threading.CancellationTokenSource cancelationTask;

        // Cancelation token source for Fake Players tasks.
        private Task delayerFakePlayersEventTask;
        private System.Threading.CancellationTokenSource cancelationFakePlayersTask;

        private ServerSideAddressEntry remoteRaceServer = null;
        private bool remoteRaceStarted = false;
        private bool remoteRaceFinished = false;

        // Random generator instance.
        private Random randomSeed;

        private ServerSideBalanceMode balanceMode = ServerSideBalanceMode.Individual;

        // Constructor
        public RemoteNetworkRace(ushort ID) : base(ID) {
            // One shared generator picks characters, start positions and AI difficulty.
            this.randomSeed = new Random();
        }

        public bool IsPlayerInRace(ushort playerId)
        {
            return players.Where(x => x.Value.ID.Equals(playerId)).Count() > 0;
        }

        public RemoteNetworkPlayer LocatePlayerInRace(ushort playerId)
        {
            RemoteNetworkPlayer player = null;

            foreach (RemoteNetworkPlayer p in players.Values)
            {
                if (p.ID.Equals(playerId))
                {
                    player = p;
                    break;
                }
            }

            return player;
        }

        public void RegisterPlayer(IClient client, RemoteNetworkPlayer player)
        {
            // A second registration for the same client is ignored, so the first player object
            // stays bound to that connection.
            if (!players.ContainsKey(client))
            {
                players.Add(client, player);
            }
        }

        public void UnregisterPlayer(IClient client)
        {
            if (players.ContainsKey(client))
            {
                players.Remove(client);
            }
        }

        public void UnregisterPlayer(RemoteNetworkPlayer player)
        {
            // Removal is keyed by player.Client, so this only works if that is the same client the
            // player was registered under.
            if (players.ContainsKey(player.Client))
            {
                players.Remove(player.Client);
            }
        }

        public void RegisterAiPlayer(AiPlayerConfigure player)
        {
            // Contains uses the type's equality, so the same entry is never added twice.
            if (!aiPlayers.Contains(player))
            {
                aiPlayers.Add(player);
            }
        }

        public bool InRace(IClient client)
        {
            return players.ContainsKey(client);
        }

        public bool HasPlayers()
        {
            return players.Count > 0;
        }

        public bool HasConnectedPlayers()
        {
            return players.Where(x => x.Value.Disconnected == false).Count() > 0;
        }

        public bool HasEnoughtConnectedPlayersToRace()
        {
            // Only humans not flagged Disconnected count toward the RaceManager minimum; AI
            // entries are not counted here.
            return players.Where(x => x.Value.Disconnected == false).Count() >= RaceManager.Instance().GetMinimunOfPlayersPeerRace();
        }
        public bool HasDisconnectedPlayers()
        {
            return players.Where(x => x.Value.Disconnected == true).Count() > 0;
        }

        public Dictionary<IClient, RemoteNetworkPlayer> GetPlayers()
        {
            // Returns the internal dictionary itself, so callers that modify it change this race's
            // state directly.
            return players;
        }

        public List<AiPlayerConfigure> GetAiPlayers()
        {
            return aiPlayers;
        }

        public bool HasAiPlayerId(ushort playerID)
        {
            return aiPlayers.Where(x => x.PlayerId.Equals(playerID)).Count() > 0;
        }

        public AiPlayerConfigure LocateAiPlayer(ushort playerID)
        {
            // Find returns null when no AI has that ID.
            return aiPlayers.Find(x => x.PlayerId.Equals(playerID));
        }

        public RemoteNetworkPlayer getMasterPlayer()
        {
            RemoteNetworkPlayer master = null;

            // Returns the first IsMaster player in dictionary enumeration order, or null when
            // there is none.
            foreach (RemoteNetworkPlayer rnp in players.Values)
            {
                if (rnp.IsMaster)
                {
                    master = rnp;
                    break;
                }
            }

            return master;
        }

        public ushort getPlayerIdByColocation(ushort colocation)
        {
            bool found = false;
            // MAX_PLAYERS_PER_RACE is returned as the not-found value when no human or AI holds
            // that colocation.
            ushort value = GameConstants.MAX_PLAYERS_PER_RACE;

            foreach (RemoteNetworkPlayer rnp in this.GetPlayers().Values)
            {
                if (rnp.Colocation.Equals(colocation))
                {
                    value = rnp.ID;
                    found = true;
                    break;
                }
            }

            if (!found)
            {
                // AI entries are searched only when no human matched, so a human wins when both
                // share a colocation.
                foreach (AiPlayerConfigure fakePlayer in this.GetAiPlayers())
                {
                    if (fakePlayer.Colocation.Equals(colocation))
                    {
                        value = fakePlayer.PlayerId;
                        found = true;
                        break;
                    }
                }
            }

            return value;
        }

        public void FinishedRaceToPlayer(ushort playerId)
        {
            bool isAlone = true;
            bool validFinish = true;
            bool isGivedUnRace = true;

            // isAlone drops to false once any other human is seen, whether connected or not;
            // isGivedUnRace stays true when playerId belongs to no human.
            foreach (RemoteNetworkPlayer rnp in this.GetPlayers().Values)
            {
                if (rnp.ID.Equals(playerId))
                {
                    rnp.Finished = true;
                    isGivedUnRace = rnp.GivedUp;
                }
                else
                {
                    isAlone = false;
                }

                // validFinish starts as true only if every human, including the finishing one, has
                // GivedUp set.
                validFinish = validFinish && rnp.GivedUp;
            }

            foreach (AiPlayerConfigure fakePlayer in this.GetAiPlayers())
            {
                if (fakePlayer.IsFake)
                {
                    if (!fakePlayer.Finished)
                    {
                        if (fakePlayer.PlayerId.Equals(playerId))
                        {
                            fakePlayer.Finished = true;
                        }
                    }
                }
            }

            // Any unfinished IsFake AI makes validFinish false.
            foreach (AiPlayerConfigure fakePlayer in this.GetAiPlayers())
            {
                if (fakePlayer.IsFake)
                {
                    if (!fakePlayer.Finished)
                    {
                        validFinish = false;
                    }
                }
            }

            // All AIs, including non-fake ones, are marked finished when another human is present
            // and the finisher did not give up, or when validFinish holds. Example: with humans A
            // and B, A finishing normally gives isAlone false and isGivedUnRace false, so the
            // condition is true. With A alone, it is true only if A gave up and every IsFake AI is
            // finished.
            if (!(isAlone || isGivedUnRace) || validFinish)
            {
                foreach (AiPlayerConfigure fakePlayer in this.GetAiPlayers())
                {
                    if (!fakePlayer.Finished)
                    {
                        fakePlayer.Finished = true;
                    }
                }
            }
        }

        public bool AnyPlayerHasFinishedRace()
        {
            bool haveFinished = false;

            foreach (RemoteNetworkPlayer rnp in this.GetPlayers().Values)
            {
                // A human counts here only when Finished without having given up.
                if (rnp.Finished && !rnp.GivedUp)
                {
                    haveFinished = true;
                    break;
                }
            }

            if (!haveFinished)
            {
                // Any finished AI entry counts here, whether IsFake or not.
                foreach (AiPlayerConfigure fakePlayer in this.GetAiPlayers())
                {
                    if (fakePlayer.Finished)
                    {
                        haveFinished = true;
                        break;
                    }
                }
            }

            return haveFinished;
        }
        public bool AllPlayerHasFinishedRace()
        {
            // Starts true, so a race with no humans and no IsFake AI reports everyone finished.
            Boolean arePlayersFinished = true;

            foreach (RemoteNetworkPlayer rnp in this.GetPlayers().Values)
            {
                if (!rnp.Finished)
                {
                    arePlayersFinished = false;
                    break;
                }
            }

            foreach (AiPlayerConfigure acp in this.GetAiPlayers())
            {
                // AI entries that are not IsFake are ignored, so they never hold the race open.
                if (!acp.Finished && acp.IsFake)
                {
                    arePlayersFinished = false;
                    break;
                }
            }

            return arePlayersFinished;
        }

        public Boolean AllPlayerIsReadyToPlay()
        {
            bool ready = true;
            foreach (RemoteNetworkPlayer rnp in this.GetPlayers().Values)
            {
                if (!rnp.ReadyToStart)
                {
                    ready = false;
                    break;
                }
            }

            // Every human must be ReadyToStart, disconnected ones included. The size test reduces
            // to humans plus used fake names reaching the minimum. Example: minimum 4, two humans
            // and two used names gives 2 + 2 = 4, so it passes. With no humans the ready check is
            // true, but the size test still applies.
            return ready && (this.GetPlayers().Count >= RaceManager.Instance().GetMinimunOfPlayersPeerRace() || !(this.GetPlayers().Count + this.GetUsedFakeNameCount() < RaceManager.Instance().GetMinimunOfPlayersPeerRace()));
        }

        public bool IsFull()
        {
            // Uses equality, so only humans count toward full; AI entries do not.
            return this.players.Count == GameConstants.MAX_PLAYERS_PER_RACE;
        }

        // Delayed execution of a syncronization calling a method after a defined time.
        public void ExecuteDelayedEvent(int delayTime, System.Action method)
        {
            // Cancelation task...
            cancelationTask = new System.Threading.CancellationTokenSource();

            // The action runs on a thread-pool thread, not the caller's thread.
            delayerEventTask = Task.Run(async () => {
                // If the token is cancelled during the wait, Task.Delay throws inside the task and
                // method is never called.
                await Task.Delay(delayTime, cancelationTask.Token); // Non Blocking Delay
                method(); // Here we CALL the method...
            });
        }

        // Fake players joining thread...
        public void JoinFakePlayers(int delayTime, System.Action method)
        {
            // Cancelation task...
            cancelationFakePlayersTask = new System.Threading.CancellationTokenSource();

            delayerFakePlayersEventTask = Task.Run(async () => {
                await Task.Delay(delayTime, cancelationFakePlayersTask.Token); // Non Blocking Delay
                method(); // Here we CALL the method...
            });
        }

        public void FlagAsStarted()
        {
            this.started = true;
        }

        public void FlagAsCountDownStarted()
        {
            this.countdownStarted = true;
        }

        public void FlagAsFinished()
        {
            this.finished = true;
        }

        public void FlagAsJoinedSent()
        {
            this.remoteJoinSent = true;
        }

        public void FlagAsRemoteCreated()
        {
            this.remoteCreated = true;
        }

        public void FlagAsRemoteCreationRequested()
        {
            this.remoteCreationRequested = true;
        }

        public void SetStartedCountDownTime(Int64 value)
        {
            this.startedCountDownTime = value;
        }

        // Set balance mode used on race server side.
        public void SetBalanceMode(ServerSideBalanceMode mode)
        {
            this.balanceMode = mode;
        }

        // Get balance mode used on race server side.
        public ServerSideBalanceMode GetBalanceMode()
        {
            return this.balanceMode;
        }

        // Get code of balance mode used on race server side.
        public byte GetBalanceModeCode()
        {
            byte balanceModeCode = ServerTags.INDIVIDUAL;
            // Mixed and Balanced both map to the BALANCED code; any other mode yields INDIVIDUAL.
            if(ServerSideBalanceMode.Mixed.Equals(this.balanceMode) || ServerSideBalanceMode.Balanced.Equals(this.balanceMode))
            {
                balanceModeCode = ServerTags.BALANCED;
            }else if (ServerSideBalanceMode.Individual.Equals(this.balanceMode))
            {
                balanceModeCode = ServerTags.INDIVIDUAL;
            }

            return balanceModeCode;
        }

        public Int64 GetStartedCountDownTime()
        {
            return this.startedCountDownTime;
        }

        public void SetRaceServer(ServerSideAddressEntry server)
        {
            this.remoteRaceServer = server;
        }

        public void ReleaseRaceServer()
        {
            this.remoteRaceServer = null;
        }

        public bool HasRaceServer()
        {
            return this.remoteRaceServer != null;
        }

        public ServerSideAddressEntry GetRaceServer()
        {
            return this.remoteRaceServer;
        }

        public IClient GetMasterServerConnection()
        {
            return masterServerConnection;
        }

        public void SetMasterServerConnection(IClient client)
        {
            this.masterServerConnection = client;
        }

        public Boolean IsRemoteRace()
        {
            // Same test as HasRaceServer: a race counts as remote exactly while a server entry is
            // assigned.
            return remoteRaceServer != null;
        }

        public void FlagAsRemoteStarted()
        {
            this.remoteRaceStarted = true;
        }

        public Boolean IsRemoteRaceStarted()
        {
            return this.remoteRaceStarted;
        }
        
        public void FlagAsRemoteRaceFinished()
        {
            this.remoteRaceFinished = true;
        }

        public Boolean IsRemoteRaceFinished()
        {
            return this.remoteRaceFinished;
        }

        /// <summary>
        /// Only started is reset; the other flags, players and server assignment are left
        /// untouched.
        /// </summary>
        public void Stop()
        {
            this.started = false;
            this.CancelDelayedTask();
            this.CancelFakePlayersTask();
        }

        public void CancelDelayedTask()
        {
            if(cancelationTask!= null)
            {
                // With false, every registered cancellation callback runs even if one throws, and
                // the exceptions are collected afterwards.
                cancelationTask.Cancel(false);
            }
        }

        public void CancelFakePlayersTask()
        {
            if (cancelationFakePlayersTask != null)
            {
                cancelationFakePlayersTask.Cancel(false);
            }
        }

        public Boolean IsStarted()
        {
            return this.started;
        }

        public Boolean IsCountDownStarted()
        {
            return this.countdownStarted;
        }

        public Boolean IsFinished()
        {
            return this.finished;
        }

        public Boolean IsJoinedSent()
        {
            return this.remoteJoinSent;
        }

        public Boolean IsRemoteCreated()
        {
            return this.remoteCreated;
        }

        public Boolean IsRemoteCreationRequested()
        {
            return this.remoteCreationRequested;
        }

        public void RegisterPlayerPending(ushort playerId)
        {
            if (!pendingPlayersToConnect.Contains(playerId))
            {
                pendingPlayersToConnect.Add(playerId);
            }
        }

        public Boolean IsPlayerPending(ushort playerId)
        {
            return pendingPlayersToConnect.Contains(playerId);
        }

        public void RegisterFakeName(String name)
        {
            if (!this.pendingFakeNames.Contains(name))
            {
                pendingFakeNames.Add(name);
            }
        }

        public Boolean FakeNameExists(String name)
        {
            return pendingFakeNames.Contains(name);
        }

        public Boolean SimilarFakeNameExists(String name)
        {
            Boolean simillarFound = false;

            foreach(String registred in pendingFakeNames)
            {
                // A name counts as similar when it is fewer than 3 single-character edits away
                // from any pending name, so exact matches count too.
                if (Compute(registred, name) < 3)
                {
                    simillarFound = true;
                    break;
                }
            }

            return simillarFound;
        }

        /// <summary>
        /// Computes the Levenshtein edit distance with a full (n+1)×(m+1) table. Each cell holds
        /// the cheapest number of insertions, deletions and substitutions that turns the first i
        /// characters of s into the first j of t. Example: "kitten" to "sitting" is 3, which is not
        /// below the similarity threshold.
        /// </summary>
        private int Compute(string s, string t)
        {
            // An empty or null side costs the full length of the other side, with no table built.
            if (String.IsNullOrEmpty(s))
            {
                if (String.IsNullOrEmpty(t))
                    return 0;
                return t.Length;
            }

            if (String.IsNullOrEmpty(t))
            {
                return s.Length;
            }

            int n = s.Length;
            int m = t.Length;
            int[,] d = new int[n + 1, m + 1];

            // initialize the top and right of the table to 0, 1, 2, ...
            for (int i = 0; i <= n; d[i, 0] = i++) ;
            for (int j = 1; j <= m; d[0, j] = j++) ;

            for (int i = 1; i <= n; i++)
            {
                for (int j = 1; j <= m; j++)
                {
                    // A substitution is free when the characters match; min1 is a deletion, min2
                    // an insertion and min3 a substitution or match.
                    int cost = (t[j - 1] == s[i - 1]) ? 0 : 1;
                    int min1 = d[i - 1, j] + 1;
                    int min2 = d[i, j - 1] + 1;
                    int min3 = d[i - 1, j - 1] + cost;
                    d[i, j] = Math.Min(Math.Min(min1, min2), min3);
                }
            }

            return d[n, m];
        }

        public String GetFakeNameAndRemove()
        {
            // Returns an empty string when the pool is empty rather than throwing.
            String result = pendingFakeNames.Count > 0 ? pendingFakeNames[0] : "";

            if(pendingFakeNames.Count > 0)
            {
                pendingFakeNames.RemoveAt(0);
            }

            return result;
        }

        public void RegisterUsedFakeName(String name)
        {
            if (!usedFakeNames.Contains(name))
            {
                usedFakeNames.Add(name);
            }
        }

        public String GetUsedFakeNameAndRemove()
        {
            String result = usedFakeNames.Count > 0 ? usedFakeNames[0] : "";

            if (usedFakeNames.Count > 0)
            {
                usedFakeNames.RemoveAt(0);
            }

            return result;
        }

        public void RemoveLastUsedFakeName()
        {
            if (usedFakeNames.Count > 0)
            {
                // Removes from the opposite end to GetUsedFakeNameAndRemove, which takes from the
                // front.
                usedFakeNames.RemoveAt(usedFakeNames.Count - 1);
            }
        }

        public Boolean HasFakeNameToUse()
        {
            return usedFakeNames.Count > 0;
        }

        public int GetUsedFakeNameCount()
        {
            return usedFakeNames.Count;
        }

        public List<string> GetUsedFakeNames()
        {
            return usedFakeNames;
        }

        public Boolean HasFakePlayersOnRace()
        {
            Boolean result = false;

            foreach(AiPlayerConfigure player in this.aiPlayers)
            {
                if (player.IsFake)
                {
                    result = true;
                    break;
                }
            }

            return result;
        }

        public Byte GetAiPlayerDifficult()
        {
            Byte skillLevel = 0;

            // EasyBot (0.4)
            // NormalBot (0.3)
            // HardBot (0.3)
            double[] probilities = new double[] { 0.4f, 0.7f, 1.0f };

            // NextDouble returns a value in [0, 1), and each threshold it does not exceed adds 1.
            // So a draw of 0.4 or less gives 3 (about 40%), above 0.4 up to 0.7 gives 2, and above
            // 0.7 gives 1. The result is therefore always 1 to 3, never 0.
            double prob = randomSeed.NextDouble();
            for (int i = 0; i < 3; i++)
            {
                if(prob <= probilities[i])
                {
                    skillLevel += 1;
                }
            }

            return skillLevel;
        }

        public void Clean()
        {
            // Each human is Reset before the collections are cleared; the fake name pools, flags
            // and server assignment survive Clean.
            foreach (RemoteNetworkPlayer rnp in this.players.Values)
            {
                rnp.Reset();
            }

            this.players.Clear();
            this.aiPlayers.Clear();

            this.pendingPlayersToConnect.Clear();
        }

        public void Disconnect()
        {
            foreach (RemoteNetworkPlayer rnp in this.players.Values)
            {
                // Only connected clients are disconnected, and exceptions are swallowed so one
                // failing client does not stop the rest; the players dictionary is not modified.
                try
                {
                    if (rnp.Client.ConnectionState.Equals(ConnectionState.Connected))
                    {
                        rnp.Client.Disconnect();
                    }
                }
                catch { }
            }
        }

        public RemoteNetworkPlayer SelectNextMaster()
        {
            // Picks the first non-disconnected player in enumeration order. ElementAt throws when
            // none is connected, so callers need HasConnectedPlayers first.
            return players.Where(x => ! x.Value.Disconnected).ElementAt(0).Value;
        }

        public RemoteNetworkPlayer getCurrentMaster()
        {
            // Throws when no player is master; hasMasterPlayer is the matching check.
            return players.Where(x => x.Value.IsMaster).ElementAt(0).Value;
        }

        public Boolean hasMasterPlayer()
        {
            return players.Where(x => x.Value.IsMaster).Count() > 0;
        }

        // Since we have paritial information about AI in many events...
        // We have to sync PlayerIDs between Players and AIs
        public ushort getNextAiPlayerId()
        {
            // Takes the highest ID among humans and AIs, lifts it past ID_OFFSET_AI_PLAYER when
            // below it, then adds one. Example: a highest ID of 3 gives ID_OFFSET_AI_PLAYER + 4. A
            // highest ID already at or above the offset just gets 1 added.
            ushort playerId = 0;

            foreach (KeyValuePair<IClient, RemoteNetworkPlayer> entry in this.players)
            {
                playerId = Math.Max(playerId, entry.Value.ID);
            }

            foreach(AiPlayerConfigure ai in this.aiPlayers)
            {
                playerId = Math.Max(playerId, ai.PlayerId);
            }

            if(playerId < GameConstants.ID_OFFSET_AI_PLAYER)
            {
                playerId += GameConstants.ID_OFFSET_AI_PLAYER;
            }

            return ++playerId;
        }

        // Since we have paritial information about AI in many events...
        // We have to sync CharacterID between Players and AIs
        public ushort getNextPlayerCharacter()
        {
            List<UInt16> used = new List<UInt16>();
            // Collects every character code from 0 up to, but not including,
            // LAST_CHARACTER_CODE_FOR_NPC that no human and no AI currently uses.
            for(ushort i = 0; i < GameConstants.LAST_CHARACTER_CODE_FOR_NPC; i++)
            {
                if(this.players.Where(p=>p.Value.Character.Equals(i)).Count() == 0)
                {
                    if (this.aiPlayers.Where(p => p.Character.Equals(i)).Count() == 0)
                    {
                        used.Add(i);
                    }
                }
            }

            // The fallback is 0 when nothing is free.
            return used.Count > 0 ? used[this.randomSeed.Next(0, used.Count)] : (ushort)0;
        }

        // Since we have paritial information about AI in many events...
        // We have to sync StartPosition between Players and AIs
        public ushort getNextStartPosition()
        {
            List<UInt16> used = new List<UInt16>();
            // Collects the start slots 0 to MAX_PLAYERS_PER_RACE - 1 that neither a human nor an
            // AI occupies, then picks one at random; 0 is returned when none is left.
            for (ushort i = 0; i < GameConstants.MAX_PLAYERS_PER_RACE; i++)
            {
                if (this.players.Where(p => p.Value.StartPosition.Equals(i)).Count() == 0)
                {
                    if (this.aiPlayers.Where(p => p.StartPosition.Equals(i)).Count() == 0)
                    {
                        used.Add(i);
                    }
                }
            }

            return used.Count > 0 ? used[this.randomSeed.Next(0, used.Count)] : (ushort)0; 
        }

        // Since we have paritial information about AI in many events...
        // We have to sync VehicleColor between Players and AIs
        public ColorNetwork getVehicleColor()
        {
            List<int> used = new List<int>();
            // Gathers the color indexes, from 0 to MAX_PLAYERS_PER_RACE - 1, that no human or AI
            // Color equals; a random one selects an entry in AVAIABLE_VEHICLE_COLORS.
            for (ushort i = 0; i < GameConstants.MAX_PLAYERS_PER_RACE; i++)
            {
                if (this.players.Where(p => p.Value.Color.Equals(i)).Count() == 0)
                {
                    if (this.aiPlayers.Where(p => p.Color.Equals(i)).Count() == 0)
                    {
                        used.Add(i);
                    }
                }
            }

            int secretColor = GameConstants.AVAIABLE_VEHICLE_COLORS[used[new Random().Next(0, used.Count)]];
            // The entry is read as a packed 0xRRGGBB integer, and each channel is scaled to 0..1.
            // Example: 0x336699 gives r = 51/255 = 0.2, g = 102/255 = 0.4 and b = 153/255 = 0.6.
            float r = ( (secretColor & 0xff0000) >> 16 ) / 255f;
            float g = ( (secretColor & 0x00ff00) >> 8) / 255f; ;
            float b = (secretColor & 0x0000ff) / 255f;

            return new ColorNetwork(r, g, b);

        }
    }
}
