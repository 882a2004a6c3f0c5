// Stand-in for Steam's API as the game and the plug-in call it (Steamworks: SteamAPI, SteamUser, SteamFriends,
// SteamMatchmaking, ids, callbacks and call results). No Steam client: the API reports itself initialised;
// the local user's id and name come from the settings LORVINEX_STEAM_ID and LORVINEX_STEAM_NAME
// (environment variables, defaults 76561190000000001 and "Player"); an auth ticket is the UTF-8 bytes of
// "steam:<id>:<name>", which the online server replacement accepts as a sign-in; lobbies, invites and
// the overlay are not available, and their calls report failure through their callbacks and call results.
using System;
using System.Collections.Generic;
using System.Text;

namespace Steamworks
{
    public enum EResult
    {
        k_EResultNone = 0, k_EResultOK = 1, k_EResultFail = 2, k_EResultNoConnection = 3, k_EResultInvalidParam = 8,
        k_EResultAccessDenied = 15, k_EResultTimeout = 16, k_EResultServiceUnavailable = 20, k_EResultNotLoggedOn = 21,
    }

    public enum ELobbyType { k_ELobbyTypePrivate = 0, k_ELobbyTypeFriendsOnly = 1, k_ELobbyTypePublic = 2, k_ELobbyTypeInvisible = 3, k_ELobbyTypePrivateUnique = 4 }

    public enum EChatRoomEnterResponse
    {
        k_EChatRoomEnterResponseSuccess = 1, k_EChatRoomEnterResponseDoesntExist = 2, k_EChatRoomEnterResponseNotAllowed = 3,
        k_EChatRoomEnterResponseFull = 4, k_EChatRoomEnterResponseError = 5, k_EChatRoomEnterResponseBanned = 6,
        k_EChatRoomEnterResponseLimited = 7, k_EChatRoomEnterResponseClanDisabled = 8, k_EChatRoomEnterResponseCommunityBan = 9,
        k_EChatRoomEnterResponseMemberBlockedYou = 10, k_EChatRoomEnterResponseYouBlockedMember = 11,
        k_EChatRoomEnterResponseRatelimitExceeded = 15,
    }

    public enum EPersonaState { k_EPersonaStateOffline = 0, k_EPersonaStateOnline = 1 }

    public enum EFriendFlags { k_EFriendFlagNone = 0x00, k_EFriendFlagImmediate = 0x04, k_EFriendFlagAll = 0xFFFF }

    public enum ESteamNetworkingIdentityType { k_ESteamNetworkingIdentityType_Invalid = 0, k_ESteamNetworkingIdentityType_SteamID = 16, k_ESteamNetworkingIdentityType_GenericString = 2 }

    [Serializable]
    public struct CSteamID : IEquatable<CSteamID>, IComparable<CSteamID>
    {
        public static readonly CSteamID Nil = new CSteamID();

        public ulong m_SteamID;

        public CSteamID(ulong ulSteamID) { m_SteamID = ulSteamID; }

        public bool IsValid() => m_SteamID != 0;
        public AccountID_t GetAccountID() => new AccountID_t((uint)(m_SteamID & 0xFFFFFFFFul));

        public static explicit operator ulong(CSteamID that) => that.m_SteamID;
        public static explicit operator CSteamID(ulong value) => new CSteamID(value);
        public static bool operator ==(CSteamID x, CSteamID y) => x.m_SteamID == y.m_SteamID;
        public static bool operator !=(CSteamID x, CSteamID y) => !(x == y);
        public override bool Equals(object other) => other is CSteamID id && this == id;
        public bool Equals(CSteamID other) => m_SteamID == other.m_SteamID;
        public int CompareTo(CSteamID other) => m_SteamID.CompareTo(other.m_SteamID);
        public override int GetHashCode() => m_SteamID.GetHashCode();
        public override string ToString() => m_SteamID.ToString();
    }

    [Serializable]
    public struct AccountID_t : IEquatable<AccountID_t>
    {
        public uint m_AccountID;

        public AccountID_t(uint value) { m_AccountID = value; }

        public bool Equals(AccountID_t other) => m_AccountID == other.m_AccountID;
        public override bool Equals(object other) => other is AccountID_t a && Equals(a);
        public override int GetHashCode() => m_AccountID.GetHashCode();
        public override string ToString() => m_AccountID.ToString();
    }

    [Serializable]
    public struct AppId_t : IEquatable<AppId_t>
    {
        public static readonly AppId_t Invalid = new AppId_t(0);

        public uint m_AppId;

        public AppId_t(uint value) { m_AppId = value; }

        public bool Equals(AppId_t other) => m_AppId == other.m_AppId;
        public override bool Equals(object other) => other is AppId_t a && Equals(a);
        public override int GetHashCode() => m_AppId.GetHashCode();
        public override string ToString() => m_AppId.ToString();
    }

    [Serializable]
    public struct SteamAPICall_t : IEquatable<SteamAPICall_t>
    {
        public static readonly SteamAPICall_t Invalid = new SteamAPICall_t(0);

        public ulong m_SteamAPICall;

        public SteamAPICall_t(ulong value) { m_SteamAPICall = value; }

        public static bool operator ==(SteamAPICall_t x, SteamAPICall_t y) => x.m_SteamAPICall == y.m_SteamAPICall;
        public static bool operator !=(SteamAPICall_t x, SteamAPICall_t y) => !(x == y);
        public bool Equals(SteamAPICall_t other) => m_SteamAPICall == other.m_SteamAPICall;
        public override bool Equals(object other) => other is SteamAPICall_t c && Equals(c);
        public override int GetHashCode() => m_SteamAPICall.GetHashCode();
        public override string ToString() => m_SteamAPICall.ToString();
    }

    [Serializable]
    public struct HAuthTicket : IEquatable<HAuthTicket>
    {
        public static readonly HAuthTicket Invalid = new HAuthTicket(0);

        public uint m_HAuthTicket;

        public HAuthTicket(uint value) { m_HAuthTicket = value; }

        public static bool operator ==(HAuthTicket x, HAuthTicket y) => x.m_HAuthTicket == y.m_HAuthTicket;
        public static bool operator !=(HAuthTicket x, HAuthTicket y) => !(x == y);
        public bool Equals(HAuthTicket other) => m_HAuthTicket == other.m_HAuthTicket;
        public override bool Equals(object other) => other is HAuthTicket t && Equals(t);
        public override int GetHashCode() => m_HAuthTicket.GetHashCode();
        public override string ToString() => m_HAuthTicket.ToString();
    }

    /// <summary>Whom an auth ticket is meant for.</summary>
    public struct SteamNetworkingIdentity
    {
        public ESteamNetworkingIdentityType m_eType;
        private ulong steamId;
        private string genericString;

        public void Clear() { this = default; }
        public bool IsInvalid() => m_eType == ESteamNetworkingIdentityType.k_ESteamNetworkingIdentityType_Invalid;
        public void SetSteamID(CSteamID id) { m_eType = ESteamNetworkingIdentityType.k_ESteamNetworkingIdentityType_SteamID; steamId = id.m_SteamID; }
        public CSteamID GetSteamID() => new CSteamID(steamId);
        public void SetSteamID64(ulong id) => SetSteamID(new CSteamID(id));
        public ulong GetSteamID64() => steamId;
        public bool SetGenericString(string pszString) { m_eType = ESteamNetworkingIdentityType.k_ESteamNetworkingIdentityType_GenericString; genericString = pszString; return true; }
        public string GetGenericString() => genericString;
    }

    // === Callback structures ================================================

    public struct LobbyDataUpdate_t
    {
        public const int k_iCallback = 505;
        public ulong m_ulSteamIDLobby;
        public ulong m_ulSteamIDMember;
        public byte m_bSuccess;
    }

    public struct LobbyCreated_t
    {
        public const int k_iCallback = 513;
        public EResult m_eResult;
        public ulong m_ulSteamIDLobby;
    }

    public struct LobbyEnter_t
    {
        public const int k_iCallback = 504;
        public ulong m_ulSteamIDLobby;
        public uint m_rgfChatPermissions;
        public bool m_bLocked;
        public uint m_EChatRoomEnterResponse;
    }

    public struct LobbyChatUpdate_t
    {
        public const int k_iCallback = 506;
        public ulong m_ulSteamIDLobby;
        public ulong m_ulSteamIDUserChanged;
        public ulong m_ulSteamIDMakingChange;
        public uint m_rgfChatMemberStateChange;
    }

    public struct LobbyMatchList_t
    {
        public const int k_iCallback = 510;
        public uint m_nLobbiesMatching;
    }

    public struct GameLobbyJoinRequested_t
    {
        public const int k_iCallback = 333;
        public CSteamID m_steamIDLobby;
        public CSteamID m_steamIDFriend;
    }

    public struct GameRichPresenceJoinRequested_t
    {
        public const int k_iCallback = 337;
        public CSteamID m_steamIDFriend;
        public string m_rgchConnect;
    }

    public struct GameOverlayActivated_t
    {
        public const int k_iCallback = 331;
        public byte m_bActive;
    }

    public struct PersonaStateChange_t
    {
        public const int k_iCallback = 304;
        public ulong m_ulSteamID;
        public int m_nChangeFlags;
    }

    public struct GetAuthSessionTicketResponse_t
    {
        public const int k_iCallback = 163;
        public HAuthTicket m_hAuthTicket;
        public EResult m_eResult;
    }

    public struct GetTicketForWebApiResponse_t
    {
        public const int k_iCallback = 168;
        public HAuthTicket m_hAuthTicket;
        public EResult m_eResult;
        public int m_cubTicket;
        public byte[] m_rgubTicket;
    }

    // === Callbacks and call results =========================================

    /// <summary>Callback and call-result deliveries waiting for SteamAPI.RunCallbacks.</summary>
    internal static class CallbackQueue
    {
        private static readonly Queue<Action> pending = new Queue<Action>();
        private static ulong lastCall;

        internal static void Post(Action deliver)
        {
            pending.Enqueue(deliver);
            SteamCallbackRunner.Ensure();
        }

        internal static SteamAPICall_t NewCall() => new SteamAPICall_t(++lastCall);

        /// <summary>Delivers a callback to every registered Callback&lt;T&gt; and a call's result to its CallResult&lt;T&gt;.</summary>
        internal static SteamAPICall_t Complete<T>(T result, bool ioFailure = false)
        {
            SteamAPICall_t call = NewCall();
            Post(() =>
            {
                Callback<T>.Dispatch(result);
                CallResult<T>.Dispatch(call, result, ioFailure);
            });
            return call;
        }

        internal static void Broadcast<T>(T result) => Post(() => Callback<T>.Dispatch(result));

        internal static void Run()
        {
            int count = pending.Count;
            while (count-- > 0 && pending.Count > 0)
            {
                Action deliver = pending.Dequeue();
                try { deliver(); }
                catch (Exception e) { UnityEngine.Debug.LogException(e); }
            }
        }
    }

    /// <summary>Hidden behaviour (created on first use) that runs SteamAPI.RunCallbacks each frame.</summary>
    internal sealed class SteamCallbackRunner : UnityEngine.MonoBehaviour
    {
        private static SteamCallbackRunner instance;

        internal static void Ensure()
        {
            if (instance != null) return;
            var go = new UnityEngine.GameObject("SteamCallbacks") { hideFlags = UnityEngine.HideFlags.HideInHierarchy };
            DontDestroyOnLoad(go);
            instance = go.AddComponent<SteamCallbackRunner>();
        }

        private void Update() => SteamAPI.RunCallbacks();
    }

    public sealed class Callback<T> : IDisposable
    {
        public delegate void DispatchDelegate(T param);

        private static readonly List<Callback<T>> registered = new List<Callback<T>>();
        private event DispatchDelegate m_Func;
        private bool isRegistered;

        public Callback(DispatchDelegate func, bool bGameServer = false)
        {
            m_Func = func;
            Register(func);
        }

        public static Callback<T> Create(DispatchDelegate func) => new Callback<T>(func);

        public static Callback<T> CreateGameServer(DispatchDelegate func) => new Callback<T>(func, true);

        public void Register(DispatchDelegate func)
        {
            if (func == null) throw new Exception("Callback function must not be null.");
            m_Func = func;
            if (!isRegistered) registered.Add(this);
            isRegistered = true;
        }

        public void Unregister()
        {
            registered.Remove(this);
            isRegistered = false;
        }

        public void Dispose() => Unregister();

        internal static void Dispatch(T param)
        {
            foreach (Callback<T> callback in registered.ToArray()) callback.m_Func?.Invoke(param);
        }
    }

    public sealed class CallResult<T> : IDisposable
    {
        public delegate void APIDispatchDelegate(T param, bool bIOFailure);

        private static readonly List<CallResult<T>> active = new List<CallResult<T>>();
        private event APIDispatchDelegate m_Func;
        private SteamAPICall_t m_hAPICall = SteamAPICall_t.Invalid;

        public CallResult(APIDispatchDelegate func = null) { m_Func = func; }

        public static CallResult<T> Create(APIDispatchDelegate func = null) => new CallResult<T>(func);

        public SteamAPICall_t Handle => m_hAPICall;

        public void Set(SteamAPICall_t hAPICall, APIDispatchDelegate func = null)
        {
            if (func != null) m_Func = func;
            if (m_Func == null) throw new Exception("CallResult function was null, you must either set it in the CallResult Constructor or via Set()");
            m_hAPICall = hAPICall;
            if (!active.Contains(this)) active.Add(this);
        }

        public bool IsActive() => m_hAPICall != SteamAPICall_t.Invalid;

        public void Cancel()
        {
            m_hAPICall = SteamAPICall_t.Invalid;
            active.Remove(this);
        }

        public void Dispose() => Cancel();

        internal static void Dispatch(SteamAPICall_t call, T param, bool ioFailure)
        {
            foreach (CallResult<T> result in active.ToArray())
                if (result.m_hAPICall == call)
                {
                    result.Cancel();
                    result.m_Func?.Invoke(param, ioFailure);
                }
        }
    }

    // === The API ============================================================

    public static class SteamAPI
    {
        private static bool initialized;

        public static bool Init()
        {
            initialized = true;
            return true;
        }

        public static bool InitSafe() => Init();

        public static void Shutdown() { initialized = false; }

        public static bool RestartAppIfNecessary(AppId_t unOwnAppID) => false;

        public static bool IsSteamRunning() => true;

        public static bool IsInitialized => initialized;

        public static void RunCallbacks() => CallbackQueue.Run();

        public static void ReleaseCurrentThreadMemory() { }
    }

    /// <summary>The local user, from the settings LORVINEX_STEAM_ID and LORVINEX_STEAM_NAME.</summary>
    internal static class LocalUser
    {
        internal const ulong DefaultId = 76561190000000001UL;
        internal const string DefaultName = "Player";

        internal static ulong Id => ulong.TryParse(Environment.GetEnvironmentVariable("LORVINEX_STEAM_ID"), out ulong id) && id != 0 ? id : DefaultId;

        internal static string Name
        {
            get
            {
                string name = Environment.GetEnvironmentVariable("LORVINEX_STEAM_NAME");
                return string.IsNullOrWhiteSpace(name) ? DefaultName : name;
            }
        }

        /// <summary>The auth ticket: UTF-8 of "steam:&lt;id&gt;:&lt;name&gt;", which the online server replacement accepts.</summary>
        internal static byte[] Ticket() => Encoding.UTF8.GetBytes("steam:" + Id + ":" + Name);
    }

    public static class SteamUser
    {
        private static uint lastTicket;

        public static CSteamID GetSteamID() => new CSteamID(LocalUser.Id);

        public static bool BLoggedOn() => true;

        public static int GetPlayerSteamLevel() => 0;

        /// <summary>
        /// Writes the auth ticket (UTF-8 of "steam:&lt;id&gt;:&lt;name&gt;") into pTicket; GetAuthSessionTicketResponse_t
        /// follows with k_EResultOK.
        /// </summary>
        public static HAuthTicket GetAuthSessionTicket(byte[] pTicket, int cbMaxTicket, out uint pcbTicket, ref SteamNetworkingIdentity pSteamNetworkingIdentity)
        {
            byte[] ticket = LocalUser.Ticket();
            if (pTicket == null || cbMaxTicket < ticket.Length || pTicket.Length < ticket.Length)
            {
                pcbTicket = 0;
                return HAuthTicket.Invalid;
            }
            Buffer.BlockCopy(ticket, 0, pTicket, 0, ticket.Length);
            pcbTicket = (uint)ticket.Length;
            var handle = new HAuthTicket(++lastTicket);
            CallbackQueue.Broadcast(new GetAuthSessionTicketResponse_t { m_hAuthTicket = handle, m_eResult = EResult.k_EResultOK });
            return handle;
        }

        /// <summary>Requests a ticket for a web API; GetTicketForWebApiResponse_t brings its bytes (see GetAuthSessionTicket).</summary>
        public static HAuthTicket GetAuthTicketForWebApi(string pchIdentity)
        {
            byte[] ticket = LocalUser.Ticket();
            var handle = new HAuthTicket(++lastTicket);
            CallbackQueue.Broadcast(new GetTicketForWebApiResponse_t
            {
                m_hAuthTicket = handle, m_eResult = EResult.k_EResultOK, m_cubTicket = ticket.Length, m_rgubTicket = ticket,
            });
            return handle;
        }

        public static void CancelAuthTicket(HAuthTicket hAuthTicket) { }
    }

    public static class SteamFriends
    {
        public static string GetPersonaName() => LocalUser.Name;

        public static EPersonaState GetPersonaState() => EPersonaState.k_EPersonaStateOnline;

        public static string GetFriendPersonaName(CSteamID steamIDFriend) => steamIDFriend.m_SteamID == LocalUser.Id ? LocalUser.Name : "[unknown]";

        public static int GetFriendCount(EFriendFlags iFriendFlags) => 0;

        public static CSteamID GetFriendByIndex(int iFriend, EFriendFlags iFriendFlags) => CSteamID.Nil;

        public static bool SetRichPresence(string pchKey, string pchValue) => true;

        public static void ClearRichPresence() { }

        public static bool RequestUserInformation(CSteamID steamIDUser, bool bRequireNameOnly) => false;

        /// <summary>The overlay is not available: nothing opens.</summary>
        public static void ActivateGameOverlay(string pchDialog) { }

        public static void ActivateGameOverlayToUser(string pchDialog, CSteamID steamID) { }

        public static void ActivateGameOverlayToWebPage(string pchURL) { }

        public static void ActivateGameOverlayInviteDialog(CSteamID steamIDLobby) { }

        public static bool InviteUserToGame(CSteamID steamIDFriend, string pchConnectString) => false;
    }

    /// <summary>Lobbies are not available: creating, joining and looking up lobbies report failure.</summary>
    public static class SteamMatchmaking
    {
        public static SteamAPICall_t CreateLobby(ELobbyType eLobbyType, int cMaxMembers) =>
            CallbackQueue.Complete(new LobbyCreated_t { m_eResult = EResult.k_EResultNoConnection });

        public static SteamAPICall_t JoinLobby(CSteamID steamIDLobby) =>
            CallbackQueue.Complete(new LobbyEnter_t
            {
                m_ulSteamIDLobby = steamIDLobby.m_SteamID,
                m_EChatRoomEnterResponse = (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseDoesntExist,
            });

        public static SteamAPICall_t RequestLobbyList() => CallbackQueue.Complete(new LobbyMatchList_t { m_nLobbiesMatching = 0 });

        public static CSteamID GetLobbyByIndex(int iLobby) => CSteamID.Nil;

        public static bool RequestLobbyData(CSteamID steamIDLobby)
        {
            if (!steamIDLobby.IsValid()) return false;
            CallbackQueue.Broadcast(new LobbyDataUpdate_t { m_ulSteamIDLobby = steamIDLobby.m_SteamID, m_ulSteamIDMember = steamIDLobby.m_SteamID, m_bSuccess = 0 });
            return true;
        }

        public static string GetLobbyData(CSteamID steamIDLobby, string pchKey) => "";

        public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue) => false;

        public static bool DeleteLobbyData(CSteamID steamIDLobby, string pchKey) => false;

        public static int GetLobbyDataCount(CSteamID steamIDLobby) => 0;

        public static void LeaveLobby(CSteamID steamIDLobby) { }

        public static bool InviteUserToLobby(CSteamID steamIDLobby, CSteamID steamIDInvitee) => false;

        public static int GetNumLobbyMembers(CSteamID steamIDLobby) => 0;

        public static CSteamID GetLobbyMemberByIndex(CSteamID steamIDLobby, int iMember) => CSteamID.Nil;

        public static CSteamID GetLobbyOwner(CSteamID steamIDLobby) => CSteamID.Nil;

        public static bool SetLobbyOwner(CSteamID steamIDLobby, CSteamID steamIDNewOwner) => false;

        public static bool SetLobbyJoinable(CSteamID steamIDLobby, bool bLobbyJoinable) => false;

        public static bool SetLobbyType(CSteamID steamIDLobby, ELobbyType eLobbyType) => false;

        public static bool SetLobbyMemberLimit(CSteamID steamIDLobby, int cMaxMembers) => false;

        public static int GetLobbyMemberLimit(CSteamID steamIDLobby) => 0;

        public static void SetLobbyMemberData(CSteamID steamIDLobby, string pchKey, string pchValue) { }

        public static string GetLobbyMemberData(CSteamID steamIDLobby, CSteamID steamIDUser, string pchKey) => "";

        public static void AddRequestLobbyListStringFilter(string pchKeyToMatch, string pchValueToMatch, int eComparisonType) { }

        public static void AddRequestLobbyListResultCountFilter(int cMaxResults) { }
    }

    public static class SteamUtils
    {
        public static AppId_t GetAppID() => AppId_t.Invalid;

        public static bool IsOverlayEnabled() => false;

        public static uint GetServerRealTime() => (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        public static string GetIPCountry() => "";
    }

    public static class SteamApps
    {
        public static string GetCurrentGameLanguage() => "english";

        public static bool BIsSubscribed() => true;

        public static bool BIsSubscribedApp(AppId_t appID) => true;

        public static int GetAppBuildId() => 0;
    }
}
