// Stand-in for the game's networking layer over Photon and Steam (Peak.Network): the room options a
// host uses, connecting, lobbies (Matchmaking), the local seat and kicks (Session); the Steam lobby
// handler (no Steam lobbies exist here: joins by lobby fail plainly); and Quicksave.
using System;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using Steamworks;
using UnityEngine;
using Zorro.Core;

namespace Peak.Network
{
    public static class NetworkingUtilities
    {
        /// <summary>True from a menu start until the room is entered.</summary>
        public static bool EnteringRoom;

        /// <summary>The options a host's room is made with.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static RoomOptions HostRoomOptions()
        {
            return new RoomOptions { MaxPlayers = 4, IsVisible = false, IsOpen = true, PublishUserId = true };
        }

        /// <summary>
        /// Connects to the name server (or the given app settings) as the Steam user: Photon's user
        /// id is the SteamID64.
        /// </summary>
        public static void ConnectToNetwork(AppSettings appSettings)
        {
            PhotonNetwork.OfflineMode = false;
            PhotonNetwork.AuthValues = new AuthenticationValues(SteamUser.GetSteamID().ToString());
            PhotonNetwork.NickName = SteamFriends.GetPersonaName();
            PhotonNetwork.AutomaticallySyncScene = true;
            if (appSettings != null) PhotonNetwork.ConnectUsingSettings(appSettings);
            else PhotonNetwork.ConnectUsingSettings();
        }
    }
}

namespace Peak.Network.NetCode
{
    /// <summary>Hosting: a room for friends, entered into the airport.</summary>
    public static class Matchmaking
    {
        static LobbyTypeSetting.LobbyType _pending;
        static Host _host;

        public static void CreateLobby(LobbyTypeSetting.LobbyType lobbyType)
        {
            _pending = lobbyType;
            if (_host == null)
            {
                var go = new GameObject("Matchmaking");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _host = go.AddComponent<Host>();
            }
            if (PhotonNetwork.IsConnectedAndReady && !PhotonNetwork.OfflineMode) _host.OnConnectedToMaster();
            else NetworkingUtilities.ConnectToNetwork(null);
        }

        sealed class Host : MonoBehaviourPunCallbacks
        {
            bool _creating;

            public override void OnConnectedToMaster()
            {
                if (!NetworkingUtilities.EnteringRoom || _creating || PhotonNetwork.InRoom) return;
                _creating = true;
                var options = NetworkingUtilities.HostRoomOptions();
                options.IsVisible = _pending == LobbyTypeSetting.LobbyType.Public;
                PhotonNetwork.CreateRoom(Guid.NewGuid().ToString("N").Substring(0, 8), options);
            }

            public override void OnCreateRoomFailed(short returnCode, string message)
            {
                _creating = false;
                NetworkingUtilities.EnteringRoom = false;
                Debug.LogWarning("[Matchmaking] room not created: " + message);
            }

            public override void OnDisconnected(DisconnectCause cause) { _creating = false; }

            public override void OnJoinedRoom()
            {
                // Only the room this host was creating is entered into the airport; a room reached any
                // other way (a solo or direct start, a join) is none of its business.
                if (!_creating) return;
                _creating = false;
                if (!PhotonNetwork.IsMasterClient) return;
                GameHandler.GetService<SteamLobbyHandler>().SetLobbyData();
                var handler = RetrievableResourceSingleton<LoadingScreenHandler>.Instance;
                handler.Load(LoadingScreen.LoadingScreenType.Basic, () => NetworkingUtilities.EnteringRoom = false,
                    handler.LoadSceneProcess(GameFlow.AirportScene, true));
            }
        }
    }

    /// <summary>The local player's seat and the host's kick.</summary>
    public static class Session
    {
        public static int SeatNumber => PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : 1;

        public static void Kick(string userId)
        {
            if (PhotonNetwork.CurrentRoom == null) return;
            foreach (var p in PhotonNetwork.PlayerList)
                if (p.UserId == userId) PlayerHandler.Kick(p.ActorNumber);
        }
    }
}

/// <summary>The Steam lobby that goes with a room: none exist here.</summary>
public class SteamLobbyHandler : GameService
{
    public bool _joiningFromSession;
    public Optionable<CSteamID> m_currentlyFetchingGameVersion;
    public CSteamID m_currentLobby;

    public bool InSteamLobby(ref CSteamID lobbyID)
    {
        lobbyID = m_currentLobby;
        return m_currentLobby.m_SteamID != 0;
    }

    public void TryJoinLobby(CSteamID lobbyID)
    {
        m_currentlyFetchingGameVersion = Optionable<CSteamID>.Some(lobbyID);
        OnLobbyDataUpdate(new LobbyDataUpdate_t { m_ulSteamIDLobby = lobbyID.m_SteamID, m_bSuccess = 0 });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnLobbyDataUpdate(LobbyDataUpdate_t param)
    {
        m_currentlyFetchingGameVersion = Optionable<CSteamID>.None;
        if (param.m_bSuccess != 1) Debug.LogWarning("[Steam] lobby " + param.m_ulSteamIDLobby + " not found");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLobbyData()
    {
    }
}

namespace Peak
{
    /// <summary>Saves the run at a campfire so it can be continued.</summary>
    public static class Quicksave
    {
        public static string LastSavedScene;
        public static int LastSavedSegment;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SaveNow()
        {
            LastSavedScene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
            LastSavedSegment = MapHandler.Instance != null ? MapHandler.Instance.currentSegment : 0;
        }
    }
}
