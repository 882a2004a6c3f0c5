// Stand-in for Photon Realtime (Photon.Realtime): codes, enums, options and plain value types that the
// client, its callbacks and the plug-in name. Values follow the service's numbering.
using System;
using System.Collections;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace Photon.Realtime
{
    public enum ClientState
    {
        PeerCreated, Authenticating, Authenticated, JoiningLobby, JoinedLobby, DisconnectingFromMasterServer,
        ConnectingToGameServer, ConnectedToGameServer, Joining, Joined, Leaving, DisconnectingFromGameServer,
        ConnectingToMasterServer, Disconnecting, Disconnected, ConnectedToMasterServer, ConnectingToNameServer,
        ConnectedToNameServer, DisconnectingFromNameServer, ConnectWithFallbackProtocol
    }

    public enum DisconnectCause
    {
        None, ExceptionOnConnect, DnsExceptionOnConnect, ServerAddressInvalid, Exception, ServerTimeout, ClientTimeout,
        DisconnectByServerLogic, DisconnectByServerReasonUnknown, InvalidAuthentication, CustomAuthenticationFailed,
        AuthenticationTicketExpired, MaxCcuReached, InvalidRegion, OperationNotAllowedInCurrentState,
        DisconnectByClientLogic, DisconnectByOperationLimit, DisconnectByDisconnectMessage, ApplicationQuit
    }

    public enum ServerConnection { MasterServer, GameServer, NameServer }

    public enum ReceiverGroup : byte { Others = 0, All = 1, MasterClient = 2 }

    public enum EventCaching : byte
    {
        DoNotCache = 0, MergeCache = 1, ReplaceCache = 2, RemoveCache = 3, AddToRoomCache = 4, AddToRoomCacheGlobal = 5,
        RemoveFromRoomCache = 6, RemoveFromRoomCacheForActorsLeft = 7, SliceIncreaseIndex = 10, SliceSetIndex = 11,
        SlicePurgeIndex = 12, SlicePurgeUpToIndex = 13
    }

    public enum LobbyType : byte { Default = 0, SqlLobby = 2, AsyncRandomLobby = 3 }

    public enum MatchmakingMode : byte { FillRoom = 0, SerialMatching = 1, RandomMatching = 2 }

    public enum CustomAuthenticationType : byte { Custom = 0, Steam = 1, Facebook = 2, Oculus = 3, PlayStation4 = 4, Xbox = 5, Viveport = 10, NintendoSwitch = 11, PlayStation5 = 12, Epic = 13, FacebookGaming = 15, None = byte.MaxValue }

    public enum AuthModeOption { Auth, AuthOnce, AuthOnceWss }

    /// <summary>Return codes of the service's operations.</summary>
    public class ErrorCode
    {
        public const int Ok = 0;
        public const int OperationNotAllowedInCurrentState = -3;
        public const int InvalidOperation = -2;
        public const int InternalServerError = -1;
        public const int InvalidAuthentication = 0x7FFF;
        public const int GameIdAlreadyExists = 0x7FFF - 1;
        public const int GameFull = 0x7FFF - 2;
        public const int GameClosed = 0x7FFF - 3;
        public const int ServerFull = 0x7FFF - 5;
        public const int UserBlocked = 0x7FFF - 6;
        public const int NoRandomMatchFound = 0x7FFF - 7;
        public const int GameDoesNotExist = 0x7FFF - 9;
        public const int MaxCcuReached = 0x7FFF - 10;
        public const int InvalidRegion = 0x7FFF - 11;
        public const int CustomAuthenticationFailed = 0x7FFF - 12;
        public const int AuthenticationTicketExpired = 0x7FF1;
        public const int PluginReportedError = 0x7FFF - 15;
        public const int PluginMismatch = 0x7FFF - 16;
        public const int JoinFailedPeerAlreadyJoined = 0x7FFF - 17;
        public const int JoinFailedFoundInactiveJoiner = 0x7FFF - 18;
        public const int JoinFailedWithRejoinerNotFound = 0x7FFF - 19;
        public const int JoinFailedFoundExcludedUserId = 0x7FFF - 20;
        public const int JoinFailedFoundActiveJoiner = 0x7FFF - 21;
        public const int HttpLimitReached = 0x7FFF - 22;
        public const int ExternalHttpCallFailed = 0x7FFF - 23;
        public const int OperationLimitReached = 0x7FFF - 24;
        public const int SlotError = 0x7FFF - 25;
        public const int InvalidEncryptionParameters = 0x7FFF - 26;
    }

    /// <summary>Operation codes of the service.</summary>
    public class OperationCode
    {
        public const byte ExchangeKeysForEncryption = 250;
        public const byte Join = 255;
        public const byte AuthenticateOnce = 231;
        public const byte Authenticate = 230;
        public const byte JoinLobby = 229;
        public const byte LeaveLobby = 228;
        public const byte CreateGame = 227;
        public const byte JoinGame = 226;
        public const byte JoinRandomGame = 225;
        public const byte Leave = 254;
        public const byte RaiseEvent = 253;
        public const byte SetProperties = 252;
        public const byte GetProperties = 251;
        public const byte ChangeGroups = 248;
        public const byte FindFriends = 222;
        public const byte GetLobbyStats = 221;
        public const byte GetRegions = 220;
        public const byte WebRpc = 219;
        public const byte ServerSettings = 218;
        public const byte GetGameList = 217;
    }

    /// <summary>Event codes the service itself sends.</summary>
    public class EventCode
    {
        public const byte GameList = 230;
        public const byte GameListUpdate = 229;
        public const byte QueueState = 228;
        public const byte Match = 227;
        public const byte AppStats = 226;
        public const byte LobbyStats = 224;
        public const byte AuthEvent = 223;
        public const byte Join = 255;
        public const byte Leave = 254;
        public const byte PropertiesChanged = 253;
        public const byte Disconnect = 252;
        public const byte ErrorInfo = 251;
        public const byte CacheSliceChanged = 250;
    }

    /// <summary>Parameter keys of operations, responses and events.</summary>
    public class ParameterCode
    {
        public const byte RoomName = 255;
        public const byte ActorNr = 254;
        public const byte TargetActorNr = 253;
        public const byte ActorList = 252;
        public const byte Properties = 251;
        public const byte Broadcast = 250;
        public const byte PlayerProperties = 249;
        public const byte GameProperties = 248;
        public const byte Cache = 247;
        public const byte ReceiverGroup = 246;
        public const byte Data = 245;
        public const byte Code = 244;
        public const byte CleanupCacheOnLeave = 241;
        public const byte Info = 218;
        public const byte MasterClientId = 203;
        public const byte UserId = 225;
        public const byte ExpectedValues = 231;
    }

    /// <summary>Keys of the room's well-known properties.</summary>
    public class GamePropertyKey
    {
        public const byte MaxPlayers = 255;
        public const byte IsVisible = 254;
        public const byte IsOpen = 253;
        public const byte PlayerCount = 252;
        public const byte Removed = 251;
        public const byte PropsListedInLobby = 250;
        public const byte CleanupCacheOnLeave = 249;
        public const byte MasterClientId = 248;
        public const byte ExpectedUsers = 247;
        public const byte PlayerTtl = 246;
        public const byte EmptyRoomTtl = 245;
    }

    /// <summary>Keys of a player's well-known properties.</summary>
    public class ActorProperties
    {
        public const byte PlayerName = 255;
        public const byte IsInactive = 254;
        public const byte UserId = 253;
    }

    public class RaiseEventOptions
    {
        public static readonly RaiseEventOptions Default = new RaiseEventOptions();

        public EventCaching CachingOption;
        public byte InterestGroup;
        public int[] TargetActors;
        public ReceiverGroup Receivers;
        public byte SequenceChannel;
        public WebFlags Flags = WebFlags.Default;
    }

    public class WebFlags
    {
        public static readonly WebFlags Default = new WebFlags(0);
        public byte WebhookFlags;

        public WebFlags(byte webhookFlags) { WebhookFlags = webhookFlags; }

        /// <summary>
        /// The four switches are plain properties and leave WebhookFlags untouched in this stub,
        /// unlike Photon, where each one reads and sets its own bit of WebhookFlags. Setting
        /// HttpForward here therefore changes nothing that is sent.
        /// </summary>
        public bool HttpForward { get; set; }
        public bool SendAuthCookie { get; set; }
        public bool SendSync { get; set; }
        public bool SendState { get; set; }
    }

    public class TypedLobby
    {
        public static readonly TypedLobby Default = new TypedLobby();

        public string Name;
        public LobbyType Type;

        public TypedLobby() { }

        public TypedLobby(string name, LobbyType type) { Name = name; Type = type; }

        public bool IsDefault => string.IsNullOrEmpty(Name);

        public override string ToString() => "lobby '" + Name + "'[" + Type + "]";
    }

    public class TypedLobbyInfo : TypedLobby
    {
        public int PlayerCount;
        public int RoomCount;
    }

    public class RoomOptions
    {
        public bool IsVisible { get; set; } = true;
        public bool IsOpen { get; set; } = true;
        public int MaxPlayers;
        public int PlayerTtl;
        public int EmptyRoomTtl;
        public bool CleanupCacheOnLeave { get; set; } = true;
        public Hashtable CustomRoomProperties;
        public string[] CustomRoomPropertiesForLobby = new string[0];
        public string[] Plugins;
        public bool SuppressRoomEvents { get; set; }
        public bool? SuppressPlayerInfo { get; set; }
        public bool PublishUserId { get; set; }
        public bool DeleteNullProperties { get; set; }
        public bool BroadcastPropsChangeToAll { get; set; } = true;
    }

    public class EnterRoomParams
    {
        public string RoomName;
        public RoomOptions RoomOptions;
        public TypedLobby Lobby;
        public Hashtable PlayerProperties;
        public bool OnGameServer = true;
        public bool CreateIfNotExists;
        public bool RejoinOnly;
        public string[] ExpectedUsers;
        public object Ticket;
    }

    public class OpJoinRandomRoomParams
    {
        public Hashtable ExpectedCustomRoomProperties;
        public int ExpectedMaxPlayers;
        public MatchmakingMode MatchingType;
        public TypedLobby TypedLobby;
        public string SqlLobbyFilter;
        public string[] ExpectedUsers;
        public object Ticket;
    }

    public class AuthenticationValues
    {
        public AuthenticationValues() { }

        public AuthenticationValues(string userId) { UserId = userId; }

        public CustomAuthenticationType AuthType { get; set; } = CustomAuthenticationType.None;
        public string AuthGetParameters { get; set; }
        public object AuthPostData { get; private set; }
        public object Token { get; set; }
        public string UserId { get; set; }

        public virtual void SetAuthPostData(string stringData) { AuthPostData = string.IsNullOrEmpty(stringData) ? null : stringData; }

        public virtual void SetAuthPostData(byte[] byteData) { AuthPostData = byteData; }

        public virtual void SetAuthPostData(Dictionary<string, object> dictData) { AuthPostData = dictData; }

        public virtual void AddAuthParameter(string key, string value)
        {
            string ampersand = string.IsNullOrEmpty(AuthGetParameters) ? "" : "&";
            AuthGetParameters = AuthGetParameters + ampersand + Uri.EscapeDataString(key) + "=" + Uri.EscapeDataString(value);
        }

        public override string ToString() => "AuthenticationValues Type: " + AuthType + " UserId: " + UserId;
    }

    public class AppSettings
    {
        public string AppIdRealtime;
        public string AppIdFusion;
        public string AppIdChat;
        public string AppIdVoice;
        public string AppVersion;
        public bool UseNameServer = true;
        public string FixedRegion;
        public string BestRegionSummaryFromStorage;
        public string Server;
        public int Port;
        public string ProxyServer;
        public ConnectionProtocol Protocol = ConnectionProtocol.Udp;
        public bool EnableProtocolFallback = true;
        public AuthModeOption AuthMode = AuthModeOption.Auth;
        public bool EnableLobbyStatistics;
        public DebugLevel NetworkLogging = DebugLevel.ERROR;

        public bool IsMasterServerAddress => !UseNameServer;
        public bool IsBestRegion => UseNameServer && string.IsNullOrEmpty(FixedRegion);
        public bool IsDefaultNameServer => UseNameServer && string.IsNullOrEmpty(Server);

        public AppSettings CopyTo(AppSettings d)
        {
            d.AppIdRealtime = AppIdRealtime; d.AppIdFusion = AppIdFusion; d.AppIdChat = AppIdChat; d.AppIdVoice = AppIdVoice;
            d.AppVersion = AppVersion; d.UseNameServer = UseNameServer; d.FixedRegion = FixedRegion;
            d.BestRegionSummaryFromStorage = BestRegionSummaryFromStorage; d.Server = Server; d.Port = Port;
            d.ProxyServer = ProxyServer; d.Protocol = Protocol; d.EnableProtocolFallback = EnableProtocolFallback;
            d.AuthMode = AuthMode; d.EnableLobbyStatistics = EnableLobbyStatistics; d.NetworkLogging = NetworkLogging;
            return d;
        }

        public override string ToString() => "AppSettings AppVersion: " + AppVersion + " FixedRegion: " + FixedRegion;
    }

    public class Region
    {
        public Region(string code, int ping) { Code = code; Ping = ping; }

        public string Code { get; private set; }
        public string Cluster { get; private set; }
        public string HostAndPort { get; protected internal set; }
        public int Ping { get; set; }

        public override string ToString() => Code + ": " + Ping + "ms";
    }

    /// <summary>The regions the name server offers: here the single region of the local service.</summary>
    public class RegionHandler
    {
        public List<Region> EnabledRegions { get; protected internal set; } = new List<Region>();
        /// <summary>
        /// BestRegion is the first enabled region whatever its ping in this stub, unlike Photon,
        /// which picks the region with the lowest ping. No pinging happens here, so IsPinging stays
        /// false.
        /// </summary>
        public Region BestRegion => EnabledRegions.Count > 0 ? EnabledRegions[0] : null;
        public string SummaryToCache => BestRegion != null ? BestRegion.Code + ";" + BestRegion.Ping : null;
        public bool IsPinging { get; private set; }

        public string GetResults() => string.Join(", ", EnabledRegions);
    }

    public class FriendInfo
    {
        public string UserId { get; protected internal set; }
        public bool IsOnline { get; protected internal set; }
        public string Room { get; protected internal set; }
        public bool IsInRoom => IsOnline && !string.IsNullOrEmpty(Room);

        public override string ToString() => UserId + "\t is: " + (IsOnline ? "on" : "off") + (IsInRoom ? " in room " + Room : "");
    }

    public class ErrorInfo
    {
        public readonly string Info;

        public ErrorInfo(EventData eventData) { Info = eventData[ParameterCode.Info] as string; }

        public override string ToString() => "ErrorInfo: " + Info;
    }

    /// <summary>Helpers for property tables.</summary>
    public static class Extensions
    {
        public static void Merge(this IDictionary target, IDictionary addHash)
        {
            if (addHash == null || target.Equals(addHash)) return;
            foreach (object key in addHash.Keys) target[key] = addHash[key];
        }

        public static void MergeStringKeys(this IDictionary target, IDictionary addHash)
        {
            if (addHash == null || target.Equals(addHash)) return;
            foreach (object key in addHash.Keys)
                if (key is string) target[key] = addHash[key];
        }

        public static Hashtable StripToStringKeys(this IDictionary original)
        {
            var target = new Hashtable();
            if (original != null)
                foreach (object key in original.Keys)
                    if (key is string) target[key] = original[key];
            return target;
        }

        public static void StripKeysWithNullValues(this IDictionary original)
        {
            var remove = new List<object>();
            foreach (DictionaryEntry e in original)
                if (e.Value == null) remove.Add(e.Key);
            foreach (object key in remove) original.Remove(key);
        }

        public static string ToStringFull(this IDictionary origin) => origin == null ? "null" : new Hashtable().MergeFrom(ToGeneric(origin)).ToString();

        private static Dictionary<object, object> ToGeneric(IDictionary d)
        {
            var r = new Dictionary<object, object>();
            foreach (DictionaryEntry e in d) r[e.Key] = e.Value;
            return r;
        }
    }
}
