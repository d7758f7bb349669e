/*
 * Defines the payloads exchanged for player lookup, friend requests, friendship answers and
 * unfriending, plus plain serializable records describing server configuration, providers and
 * server addresses. Each NetworkObject subclass writes its inherited data first and then its own
 * fields in declaration order. Its Deserialize reads the same fields in the same order, so the two
 * methods of a class must change together. The record classes have public fields and no DarkRift
 * methods. ServerSideAddressEntry also keeps a client connection and a reconnection time that are
 * excluded from serialization.
 */
using DarkRift;
using DarkRift.Client;
using OverShootGeneralPlugin.Base;
using System;

namespace OverShootGeneralPlugin.PlayFabElements
{
    #region IS_FRIEND_NEAR
    /// <summary>
    /// Answer to a player search. The flag, the three names and ErrorMessage are written on every
    /// send whatever Found holds, so the reader always consumes all five.
    /// </summary>
    public class FindPlayerResponse : NetworkObject
    {
        #region Parameters
        public bool Found { get; set; }
        public string PlayFabID { get; set; }
        public string PlayFabUserName { get; set; }
        public string PlatformUserName { get; set; }
        public string ErrorMessage { get; set; }
        #endregion

        public FindPlayerResponse()
        {
        }

        public FindPlayerResponse(ushort ID, bool found, string playfabId, string playfabUserName, string platformUserName, string errorMessage) : base(ID)
        {
            this.ID = ID;
            this.Found = found;
            this.PlayFabID = playfabId;
            this.PlayFabUserName = playfabUserName;
            this.PlatformUserName = platformUserName;
            this.ErrorMessage = errorMessage;
        }
        #region
        public override void Deserialize(DeserializeEvent e)
        {
            base.Deserialize(e);
            Found = e.Reader.ReadBoolean();
            PlayFabID = e.Reader.ReadString();
            PlayFabUserName = e.Reader.ReadString();
            PlatformUserName = e.Reader.ReadString();
            ErrorMessage = e.Reader.ReadString();
        }

        public override void Serialize(SerializeEvent e)
        {
            base.Serialize(e);
            e.Writer.Write(Found);
            e.Writer.Write(PlayFabID);
            e.Writer.Write(PlayFabUserName);
            e.Writer.Write(PlatformUserName);
            e.Writer.Write(ErrorMessage);
        }

        #endregion
    }
    #endregion

    #region GET REGIONS
    /// <summary>
    /// Settings record handled as a whole; unlike the NetworkObject types it has no read or write
    /// methods of its own.
    /// </summary>
    [Serializable]
    public class ServerSideConfigurationResponse
    {
        public ushort MinimunPlayersOnRace;
        public bool EnableFakePlayers;
    }

    /// <summary>
    /// One server entry. Until set otherwise an entry counts as offline and not master, with
    /// ResponseTime at 65535, the largest ushort value.
    /// </summary>
    [Serializable]
    public class ServerSideAddressEntry
    {
        public byte ServerID;
        public bool Online = false;
        public ushort ResponseTime = UInt16.MaxValue;
        public string Provider;
        public string Location;
        public bool Master = false;
        public string Address;
        public int Port;

        /// <summary>
        /// Runtime-only connection state. NonSerialized keeps it out of a serialized copy, so such
        /// a copy starts with no client and a default LastReconnection.
        /// </summary>
        [NonSerialized]
        public DarkRiftClient client;

        [NonSerialized]
        public DateTime LastReconnection;
    }

    /// <summary>
    /// Groups server entries under the provider name they belong to.
    /// </summary>
    [Serializable]
    public class ServerSideProviderResponse
    {
        public string ServiceProvider;
        public ServerSideAddressEntry[] Servers;
    }

    /// <summary>
    /// Two plain strings naming a server type and a balance mode; nothing in this file interprets
    /// them.
    /// </summary>
    [Serializable]
    public class ServerSideProviderTypeResponse
    {
        public string ServerType;
        public string BalanceMode;
    }
    #endregion

    #region FRIEND_NOTIFY
    /// <summary>
    /// Tells a player about a pending friend request: the request id and then the requesting user,
    /// written and read in that order.
    /// </summary>
    public class PendingFriendNotify : NetworkObject
    {
        public string PlayFabRequestId { get; set; }
        public string PlayFabRequestUser { get; set; }

        public PendingFriendNotify()
        {
        }
        public PendingFriendNotify(ushort ID, string playfabRequestId, string playfabRequestUser) : base(ID)
        {
            this.ID = ID;
            this.PlayFabRequestId = playfabRequestId;
            this.PlayFabRequestUser = playfabRequestUser;
        }
        #region
        public override void Deserialize(DeserializeEvent e)
        {
            base.Deserialize(e);
            PlayFabRequestId = e.Reader.ReadString();
            PlayFabRequestUser = e.Reader.ReadString();
        }

        public override void Serialize(SerializeEvent e)
        {
            base.Serialize(e);
            e.Writer.Write(PlayFabRequestId);
            e.Writer.Write(PlayFabRequestUser);
        }
        #endregion
    }
    #endregion FRIEND_NOTIFY

    #region ANSWER
    /// <summary>
    /// Friendship answer naming the request and both users; the request id goes first, then origin,
    /// then destination, on write and read alike.
    /// </summary>
    public class FriendShipRequest : NetworkObject
    {
        public string PlayFabRequestId { get; set; }
        public string PlayFabUserOrigin { get; set; }
        public string PlayFabUserDestination { get; set; }

        public FriendShipRequest()
        {
        }
        public FriendShipRequest(ushort ID, string playfabRequestId, string playfabUserOrigin, string playfabUserDestination) : base(ID)
        {
            this.ID = ID;
            this.PlayFabRequestId = playfabRequestId;
            this.PlayFabUserOrigin = playfabUserOrigin;
            this.PlayFabUserDestination = playfabUserDestination;
        }
        #region
        public override void Deserialize(DeserializeEvent e)
        {
            base.Deserialize(e);
            PlayFabRequestId = e.Reader.ReadString();
            PlayFabUserOrigin = e.Reader.ReadString();
            PlayFabUserDestination = e.Reader.ReadString();
        }

        public override void Serialize(SerializeEvent e)
        {
            base.Serialize(e);
            e.Writer.Write(PlayFabRequestId);
            e.Writer.Write(PlayFabUserOrigin);
            e.Writer.Write(PlayFabUserDestination);
        }
        #endregion
    }
    #endregion

    #region UNFRIEND
    /// <summary>
    /// Unfriend message with two strings, PlayFabIfUnfriend then PlayFabUserUnfriend, in the same
    /// order in both methods.
    /// </summary>
    public class UnfriendRequest : NetworkObject
    {
        public string PlayFabIfUnfriend { get; set; }
        public string PlayFabUserUnfriend { get; set; }

        public UnfriendRequest()
        {
        }
        public UnfriendRequest(ushort ID, string playfabIfUnfriend, string playfabUserUnfriend) : base(ID)
        {
            this.ID = ID;
            this.PlayFabIfUnfriend = playfabIfUnfriend;
            this.PlayFabUserUnfriend = playfabUserUnfriend;
        }
        #region
        public override void Deserialize(DeserializeEvent e)
        {
            base.Deserialize(e);
            PlayFabIfUnfriend = e.Reader.ReadString();
            PlayFabUserUnfriend = e.Reader.ReadString();
        }

        public override void Serialize(SerializeEvent e)
        {
            base.Serialize(e);
            e.Writer.Write(PlayFabIfUnfriend);
            e.Writer.Write(PlayFabUserUnfriend);
        }
        #endregion
    }
    #endregion
}
