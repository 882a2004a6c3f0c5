// Stand-in for Photon PUN's entry point (Photon.Pun.PhotonNetwork): connection and offline mode, rooms,
// the local player, networked objects (prefabs registered by name, view ids), RPCs and events. One
// process and its local player: the client talks to the in-process LocalService, so rooms this process
// creates exist (offline and hosted), RPCs and events reach the local receivers they address, and
// joining any other room fails as the service reports it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using Debug = UnityEngine.Debug;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public const string PunVersion = "2.45";
        public const int MAX_VIEW_IDS = 10000;
        public const string CurrentSceneProperty = "curScn";

        // PUN's event codes for RPCs, instantiation, destruction and closing a connection.
        internal const byte RpcEventCode = 200, InstantiationEventCode = 202, DestroyEventCode = 204, CloseConnectionEventCode = 203;

        public static LoadBalancingClient NetworkingClient;
        public static ServerSettings PhotonServerSettings = new ServerSettings();
        public static PunLogLevel LogLevel = PunLogLevel.ErrorsOnly;
        public static bool UseRpcMonoBehaviourCache;
        public static bool RunRpcCoroutines = true;
        public static bool EnableCloseConnection = false;
        public static int ObjectsInOneUpdate = 20;
        public static float MinimalTimeScaleToDispatchInFixedUpdate = -1f;
        public static int SendRate = 30;
        public static int SerializationRate = 10;
        public static bool IsMessageQueueRunning = true;
        public static ConnectMethod ConnectMethod = ConnectMethod.NotCalled;

        private static readonly Dictionary<int, PhotonView> photonViewList = new Dictionary<int, PhotonView>();
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static IPunPrefabPool prefabPool;
        private static string gameVersion;
        private static bool automaticallySyncScene;
        private static int lastUsedViewSubId, lastUsedViewSubIdStatic;

        static PhotonNetwork()
        {
            NetworkingClient = new LoadBalancingClient(PhotonServerSettings.AppSettings.Protocol);
            NetworkingClient.LeftRoomCleanup = LeftRoomCleanup;
            NetworkingClient.EventReceived += OnEvent;
            PhotonPeer.Queued = PhotonHandler.Ensure;
        }

        // === Settings and state =============================================

        public static string GameVersion
        {
            get { return gameVersion; }
            set
            {
                gameVersion = value;
                NetworkingClient.AppVersion = value + "_" + PunVersion;
            }
        }

        public static string AppVersion => NetworkingClient.AppVersion;
        public static string ServerAddress => NetworkingClient?.CurrentServerAddress ?? "<not connected>";
        public static string CloudRegion => NetworkingClient != null && IsConnected && Server != ServerConnection.NameServer ? NetworkingClient.CloudRegion : null;
        public static string CurrentCluster => NetworkingClient?.CurrentCluster;
        public static string BestRegionSummaryInPreferences { get; set; }
        public static ServerConnection Server => NetworkingClient.Server;
        public static ClientState NetworkClientState => NetworkingClient.State;
        public static bool IsConnected => OfflineMode || (NetworkingClient != null && NetworkingClient.IsConnected);
        public static bool IsConnectedAndReady => OfflineMode || (NetworkingClient != null && NetworkingClient.IsConnectedAndReady);
        public static bool InLobby => NetworkingClient.InLobby;
        public static TypedLobby CurrentLobby => NetworkingClient.CurrentLobby;
        public static bool InRoom => NetworkClientState == ClientState.Joined;
        public static Room CurrentRoom => NetworkingClient?.CurrentRoom;
        public static Player LocalPlayer => NetworkingClient?.LocalPlayer;
        public static bool EnableLobbyStatistics => NetworkingClient.EnableLobbyStatistics;

        public static AuthenticationValues AuthValues
        {
            get { return NetworkingClient?.AuthValues; }
            set { if (NetworkingClient != null) NetworkingClient.AuthValues = value; }
        }

        public static string NickName
        {
            get { return NetworkingClient.NickName; }
            set { NetworkingClient.NickName = value; }
        }

        public static Player[] PlayerList => CurrentRoom == null ? new Player[0] : CurrentRoom.Players.Values.OrderBy(p => p.ActorNumber).ToArray();

        public static Player[] PlayerListOthers => CurrentRoom == null ? new Player[0] : CurrentRoom.Players.Values.Where(p => !p.IsLocal).OrderBy(p => p.ActorNumber).ToArray();

        public static bool IsMasterClient => OfflineMode || (CurrentRoom != null && CurrentRoom.MasterClientId == LocalPlayer.ActorNumber);

        public static Player MasterClient => CurrentRoom?.GetPlayer(CurrentRoom.MasterClientId);

        public static int CountOfPlayersOnMaster => NetworkingClient.PlayersOnMasterCount;
        public static int CountOfPlayersInRooms => NetworkingClient.PlayersInRoomsCount;
        public static int CountOfPlayers => NetworkingClient.PlayersInRoomsCount + NetworkingClient.PlayersOnMasterCount;
        public static int CountOfRooms => NetworkingClient.RoomsCount;

        public static bool NetworkStatisticsEnabled
        {
            get { return NetworkingClient.LoadBalancingPeer.TrafficStatsEnabled; }
            set { NetworkingClient.LoadBalancingPeer.TrafficStatsEnabled = value; }
        }

        public static int ResentReliableCommands => NetworkingClient.LoadBalancingPeer.ResentReliableCommands;

        /// <summary>Without a server the process's own clock is the server time: milliseconds since start.</summary>
        public static int ServerTimestamp => unchecked((int)clock.ElapsedMilliseconds);

        /// <summary>Server time in seconds.</summary>
        public static double Time => (uint)ServerTimestamp / 1000.0;

        public static int GetPing() => NetworkingClient.LoadBalancingPeer.RoundTripTime;

        /// <summary>
        /// Empty in this stub, so the clock is never synced; PUN asks the server for its current
        /// timestamp here.
        /// </summary>
        public static void FetchServerTimestamp() { }

        public static void SendAllOutgoingCommands() => NetworkingClient.LoadBalancingPeer.SendOutgoingCommands();

        public static bool AutomaticallySyncScene
        {
            get { return automaticallySyncScene; }
            set
            {
                automaticallySyncScene = value;
                if (automaticallySyncScene && CurrentRoom != null) LoadLevelIfSynced();
            }
        }

        /// <summary>
        /// Offline mode: no service; rooms are created (and "joined") at once by this client alone and
        /// the callbacks follow at the next dispatch.
        /// </summary>
        public static bool OfflineMode
        {
            get { return NetworkingClient.IsOffline; }
            set
            {
                if (value == NetworkingClient.IsOffline) return;
                // A disconnect that was asked for is finished here, so a client may disconnect and go
                // offline in one step.
                if (value && NetworkingClient.State == ClientState.Disconnecting) NetworkingClient.FinishDisconnect();
                if (value && NetworkingClient.IsConnected)
                {
                    Debug.LogError("Can't start OFFLINE mode while connected!");
                    return;
                }
                NetworkingClient.SetOffline(value);
            }
        }

        public static IPunPrefabPool PrefabPool
        {
            get { return prefabPool ?? (prefabPool = new DefaultPool()); }
            set
            {
                if (value == null) { Debug.LogWarning("PhotonNetwork.PrefabPool cannot be set to null. It will default back to using the 'DefaultPool' Pool"); prefabPool = new DefaultPool(); }
                else prefabPool = value;
            }
        }

        // === Connection =====================================================

        public static bool ConnectUsingSettings() => ConnectUsingSettings(PhotonServerSettings.AppSettings, PhotonServerSettings.StartInOfflineMode);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ConnectUsingSettings(AppSettings appSettings, bool startInOfflineMode = false)
        {
            if (NetworkingClient.LoadBalancingPeer.PeerState != PeerStateValue.Disconnected)
            {
                Debug.LogWarning("ConnectUsingSettings() failed. This can only be called while disconnected. Current state: " + NetworkingClient.LoadBalancingPeer.PeerState);
                return false;
            }
            if (appSettings == null) { Debug.LogError("Can't connect: ConnectUsingSettings() got null AppSettings."); return false; }
            if (startInOfflineMode)
            {
                OfflineMode = true;
                return true;
            }
            if (OfflineMode)
            {
                OfflineMode = false;
                Debug.LogWarning("ConnectUsingSettings() disabled the offline mode. No longer offline.");
            }
            ConnectMethod = ConnectMethod.ConnectToBest;
            if (!string.IsNullOrEmpty(appSettings.AppVersion)) GameVersion = appSettings.AppVersion;
            else if (string.IsNullOrEmpty(NetworkingClient.AppVersion)) GameVersion = "1";
            var copy = appSettings.CopyTo(new AppSettings());
            copy.AppVersion = NetworkingClient.AppVersion;
            return NetworkingClient.ConnectUsingSettings(copy);
        }

        public static bool ConnectToMaster(string masterServerAddress, int port, string appID)
        {
            var settings = PhotonServerSettings.AppSettings.CopyTo(new AppSettings());
            settings.UseNameServer = false;
            settings.Server = masterServerAddress;
            settings.Port = port;
            settings.AppIdRealtime = appID;
            ConnectMethod = ConnectMethod.ConnectToMaster;
            return ConnectUsingSettings(settings);
        }

        public static bool ConnectToRegion(string region)
        {
            var settings = PhotonServerSettings.AppSettings.CopyTo(new AppSettings());
            settings.FixedRegion = region;
            ConnectMethod = ConnectMethod.ConnectToRegion;
            return ConnectUsingSettings(settings);
        }

        public static bool ConnectToBestCloudServer() => ConnectUsingSettings();

        public static void Disconnect()
        {
            if (OfflineMode)
            {
                OfflineMode = false;
                NetworkingClient.Deliver(() => NetworkingClient.ConnectionCallbackTargets.OnDisconnected(DisconnectCause.DisconnectByClientLogic));
                return;
            }
            NetworkingClient?.Disconnect();
        }

        public static bool Reconnect() => !IsConnected && ConnectUsingSettings(NetworkingClient.AppSettings ?? PhotonServerSettings.AppSettings);

        /// <summary>
        /// Always false in this stub; PUN reconnects to the last game server and rejoins the room.
        /// </summary>
        public static bool ReconnectAndRejoin() => false;

        // === Rooms ==========================================================

        public static bool CreateRoom(string roomName, RoomOptions roomOptions = null, TypedLobby typedLobby = null, string[] expectedUsers = null) =>
            NetworkingClient.OpCreateRoom(new EnterRoomParams { RoomName = roomName, RoomOptions = roomOptions, Lobby = typedLobby, ExpectedUsers = expectedUsers });

        public static bool JoinOrCreateRoom(string roomName, RoomOptions roomOptions, TypedLobby typedLobby, string[] expectedUsers = null)
        {
            if (string.IsNullOrEmpty(roomName)) { Debug.LogError("JoinOrCreateRoom failed. A roomname is required. If you don't know one, how will you join?"); return false; }
            return NetworkingClient.OpJoinOrCreateRoom(new EnterRoomParams { RoomName = roomName, RoomOptions = roomOptions, Lobby = typedLobby, ExpectedUsers = expectedUsers });
        }

        public static bool JoinRoom(string roomName, string[] expectedUsers = null)
        {
            if (string.IsNullOrEmpty(roomName)) { Debug.LogError("JoinRoom failed. A roomname is required. If you don't know one, how will you join?"); return false; }
            return NetworkingClient.OpJoinRoom(new EnterRoomParams { RoomName = roomName, ExpectedUsers = expectedUsers });
        }

        public static bool RejoinRoom(string roomName) => NetworkingClient.OpRejoinRoom(roomName);

        public static bool JoinRandomRoom() => JoinRandomRoom(null, 0, MatchmakingMode.FillRoom, null, null);

        public static bool JoinRandomRoom(Hashtable expectedCustomRoomProperties, int expectedMaxPlayers) =>
            JoinRandomRoom(expectedCustomRoomProperties, expectedMaxPlayers, MatchmakingMode.FillRoom, null, null);

        public static bool JoinRandomRoom(Hashtable expectedCustomRoomProperties, int expectedMaxPlayers, MatchmakingMode matchingType, TypedLobby typedLobby, string sqlLobbyFilter, string[] expectedUsers = null) =>
            NetworkingClient.OpJoinRandomRoom(new OpJoinRandomRoomParams
            {
                ExpectedCustomRoomProperties = expectedCustomRoomProperties, ExpectedMaxPlayers = expectedMaxPlayers, MatchingType = matchingType,
                TypedLobby = typedLobby, SqlLobbyFilter = sqlLobbyFilter, ExpectedUsers = expectedUsers,
            });

        public static bool JoinRandomOrCreateRoom(Hashtable expectedCustomRoomProperties = null, int expectedMaxPlayers = 0, MatchmakingMode matchingType = MatchmakingMode.FillRoom,
            TypedLobby typedLobby = null, string sqlLobbyFilter = null, string roomName = null, RoomOptions roomOptions = null, string[] expectedUsers = null) =>
            NetworkingClient.OpJoinRandomOrCreateRoom(
                new OpJoinRandomRoomParams { ExpectedCustomRoomProperties = expectedCustomRoomProperties, ExpectedMaxPlayers = expectedMaxPlayers, MatchingType = matchingType, TypedLobby = typedLobby, SqlLobbyFilter = sqlLobbyFilter },
                new EnterRoomParams { RoomName = roomName, RoomOptions = roomOptions, Lobby = typedLobby, ExpectedUsers = expectedUsers });

        public static bool LeaveRoom(bool becomeInactive = true)
        {
            if (CurrentRoom == null)
            {
                Debug.LogWarning("PhotonNetwork.CurrentRoom is null. You don't have to call LeaveRoom() when you're not in one. State: " + NetworkClientState);
                return false;
            }
            return NetworkingClient.OpLeaveRoom(becomeInactive);
        }

        public static bool JoinLobby() => JoinLobby(null);

        public static bool JoinLobby(TypedLobby typedLobby) => IsConnectedAndReady && NetworkingClient.OpJoinLobby(typedLobby);

        public static bool LeaveLobby() => IsConnectedAndReady && NetworkingClient.OpLeaveLobby();

        public static bool FindFriends(string[] friendsToFind) => NetworkingClient != null && !OfflineMode && NetworkingClient.OpFindFriends(friendsToFind);

        public static bool SetPlayerCustomProperties(Hashtable customProperties)
        {
            if (customProperties == null) customProperties = new Hashtable();
            return LocalPlayer.SetCustomProperties(customProperties);
        }

        public static void RemovePlayerCustomProperties(string[] customPropertiesToDelete)
        {
            if (customPropertiesToDelete == null || customPropertiesToDelete.Length == 0 || LocalPlayer.CustomProperties == null)
            {
                LocalPlayer.CustomProperties = new Hashtable();
                return;
            }
            foreach (string key in customPropertiesToDelete) LocalPlayer.CustomProperties.Remove(key);
        }

        /// <summary>Makes another player the master client (only the master may do this).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool SetMasterClient(Player masterClientPlayer)
        {
            if (!InRoom || !IsMasterClient || masterClientPlayer == null) return false;
            if (OfflineMode) return masterClientPlayer.IsLocal;
            return CurrentRoom.SetMasterClient(masterClientPlayer);
        }

        /// <summary>The master asks the service to drop a player: the addressed client leaves the room.</summary>
        public static bool CloseConnection(Player kickPlayer)
        {
            if (!IsConnected || !IsMasterClient || kickPlayer == null) return false;
            var options = new RaiseEventOptions { TargetActors = new[] { kickPlayer.ActorNumber } };
            return NetworkingClient.OpRaiseEvent(CloseConnectionEventCode, null, options, SendOptions.SendReliable);
        }

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom || eventCode >= 200)
            {
                Debug.LogWarning("RaiseEvent(" + eventCode + ") failed. Your event is not being sent! Check if your are in a Room and the eventCode must be less than 200 (0..199).");
                return false;
            }
            return NetworkingClient.OpRaiseEvent(eventCode, eventContent, raiseEventOptions, sendOptions);
        }

        public static bool SetInterestGroups(byte[] disableGroups, byte[] enableGroups) => NetworkingClient.OpChangeGroups(disableGroups, enableGroups);

        /// <summary>
        /// Empty in this stub, so the group setting is ignored; PUN turns receiving from that
        /// interest group on or off.
        /// </summary>
        public static void SetInterestGroups(byte group, bool enabled) { }

        /// <summary>
        /// Empty in this stub; PUN turns sending to that interest group on or off.
        /// </summary>
        public static void SetSendingEnabled(byte group, bool enabled) { }

        public static void AddCallbackTarget(object target)
        {
            if (target is PhotonView) return;
            NetworkingClient.AddCallbackTarget(target);
        }

        public static void RemoveCallbackTarget(object target)
        {
            if (target is PhotonView || NetworkingClient == null) return;
            NetworkingClient.RemoveCallbackTarget(target);
        }

        // === Scenes =========================================================

        public static void LoadLevel(string levelName)
        {
            if (automaticallySyncScene && IsMasterClient && CurrentRoom != null && !OfflineMode)
                CurrentRoom.SetCustomProperties(new Hashtable { { CurrentSceneProperty, levelName } });
            SceneManager.LoadScene(levelName);
        }

        public static void LoadLevel(int levelNumber)
        {
            if (automaticallySyncScene && IsMasterClient && CurrentRoom != null && !OfflineMode)
                CurrentRoom.SetCustomProperties(new Hashtable { { CurrentSceneProperty, levelNumber } });
            SceneManager.LoadScene(levelNumber);
        }

        /// <summary>A client that follows the master's scene loads the scene named in the room.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void LoadLevelIfSynced()
        {
            if (!automaticallySyncScene || IsMasterClient || CurrentRoom == null) return;
            object scene = CurrentRoom.CustomProperties[CurrentSceneProperty];
            if (scene is string name && name != SceneManager.GetActiveScene().name) SceneManager.LoadScene(name);
            else if (scene is int index && index != SceneManager.GetActiveScene().buildIndex) SceneManager.LoadScene(index);
        }

        // === Networked objects ==============================================

        public static IEnumerable<PhotonView> PhotonViewCollection => photonViewList.Values;

        public static int ViewCount => photonViewList.Count;

        public static PhotonView GetPhotonView(int viewID)
        {
            photonViewList.TryGetValue(viewID, out PhotonView result);
            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RegisterPhotonView(PhotonView netView)
        {
            if (netView.ViewID == 0)
            {
                Debug.Log("PhotonView register is ignored, because viewID is 0. No id assigned yet to: " + netView);
                return;
            }
            if (photonViewList.TryGetValue(netView.ViewID, out PhotonView listedView) && !ReferenceEquals(listedView, netView) && listedView != null)
                Debug.LogError($"PhotonView ID duplicate found: {netView.ViewID}. New: {netView} old: {listedView}. Maybe one wasn't destroyed on scene load?! Check for 'DontDestroyOnLoad'. Destroying old entry, adding new.");
            photonViewList[netView.ViewID] = netView;
        }

        /// <summary>Removes a view from the list of registered views; true if it was listed.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool LocalCleanPhotonView(PhotonView view)
        {
            view.removedFromLocalViewList = true;
            if (photonViewList.TryGetValue(view.ViewID, out PhotonView listed) && ReferenceEquals(listed, view))
                return photonViewList.Remove(view.ViewID);
            return false;
        }

        /// <summary>
        /// Sends the observed state of this client's views to the others. Alone in a room there is nobody
        /// to send to, so nothing is written.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void RunViewUpdate()
        {
            // In this stub view state is never serialized or sent, even with other players in the
            // room; PUN calls OnPhotonSerializeView on the observed components and sends the
            // result.
            if (OfflineMode || CurrentRoom == null || CurrentRoom.Players.Count <= 1) return;
        }

        public static int AllocateViewID(bool roomObject)
        {
            if (roomObject && !LocalPlayer.IsMasterClient && !OfflineMode)
            {
                Debug.LogError("Only the Master Client can AllocateViewID() for room objects. This client/player is not a Master Client. Returning an invalid viewID: -1.");
                return 0;
            }
            return AllocateViewID(roomObject ? 0 : LocalPlayer.ActorNumber);
        }

        public static int AllocateViewID(int ownerId)
        {
            if (ownerId == 0)
            {
                for (int i = 1; i < MAX_VIEW_IDS; i++)
                {
                    int id = (lastUsedViewSubIdStatic + i) % MAX_VIEW_IDS;
                    if (id == 0 || photonViewList.ContainsKey(id)) continue;
                    lastUsedViewSubIdStatic = id;
                    return id;
                }
                throw new Exception($"AllocateViewID() failed. The room (user {ownerId}) is out of 'room' viewIDs. It seems all available are in use.");
            }
            if (ownerId < 0) throw new Exception("AllocateViewID() failed. The local player has no actor number: not in a room.");
            for (int i = 1; i < MAX_VIEW_IDS; i++)
            {
                int sub = (lastUsedViewSubId + i) % MAX_VIEW_IDS;
                if (sub == 0) continue;
                int id = ownerId * MAX_VIEW_IDS + sub;
                if (photonViewList.ContainsKey(id)) continue;
                lastUsedViewSubId = sub;
                return id;
            }
            throw new Exception($"AllocateViewID() failed. User {ownerId} is out of viewIDs. It seems all available are in use.");
        }

        public static bool AllocateViewID(PhotonView view)
        {
            if (view.ViewID != 0) { Debug.LogError("AllocateViewID() can't be used for PhotonViews that already have a viewID. This view is: " + view); return false; }
            view.ViewID = AllocateViewID(LocalPlayer.ActorNumber);
            return true;
        }

        public static bool AllocateRoomViewID(PhotonView view)
        {
            if (view.ViewID != 0) { Debug.LogError("AllocateRoomViewID() can't be used for PhotonViews that already have a viewID. This view is: " + view); return false; }
            view.ViewID = AllocateViewID(true);
            return true;
        }

        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            if (CurrentRoom == null)
            {
                Debug.LogError("PhotonNetwork.Instantiate() can only instantiate objects when connected to a Game Server (must be in room). Client state: " + NetworkClientState);
                return null;
            }
            return NetworkInstantiate(prefabName, position, rotation, group, data, false);
        }

        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            if (CurrentRoom == null)
            {
                Debug.LogError("PhotonNetwork.InstantiateRoomObject() can only instantiate objects when connected to a Game Server (must be in room). Client state: " + NetworkClientState);
                return null;
            }
            if (!LocalPlayer.IsMasterClient)
            {
                Debug.LogError("PhotonNetwork.InstantiateRoomObject() can only be called by the Master Client. Client state: " + NetworkClientState);
                return null;
            }
            return NetworkInstantiate(prefabName, position, rotation, group, data, true);
        }

        /// <summary>The game's helper for items: a room object created by the master client.</summary>
        public static GameObject InstantiateItemRoom(string prefabName, Vector3 position, Quaternion rotation, bool isItem = true) =>
            InstantiateRoomObject(prefabName, position, rotation);

        private static GameObject NetworkInstantiate(string prefabName, Vector3 position, Quaternion rotation, byte group, object[] data, bool roomObject)
        {
            GameObject go = PrefabPool.Instantiate(prefabName, position, rotation);
            if (go == null)
            {
                Debug.LogError("Failed to network-Instantiate: " + prefabName);
                return null;
            }
            if (go.activeSelf) Debug.LogWarning("PrefabPool.Instantiate() should return an inactive GameObject. " + PrefabPool.GetType().Name + " returned an active object. PrefabId: " + prefabName);
            PhotonView[] views = go.GetComponentsInChildren<PhotonView>(true);
            if (views.Length == 0)
            {
                Debug.LogError("PhotonNetwork.Instantiate() can only instantiate objects with a PhotonView component. This prefab does not have one: " + prefabName);
                PrefabPool.Destroy(go);
                return null;
            }
            int creator = roomObject ? 0 : LocalPlayer.ActorNumber;
            int instantiationId = 0;
            foreach (PhotonView view in views)
            {
                view.ViewID = 0;
                view.sceneViewId = 0;
                int id = AllocateViewID(creator);
                if (instantiationId == 0) instantiationId = id;
                view.Group = group;
                view.isRuntimeInstantiated = true;
                view.InstantiationId = instantiationId;
                view.InstantiationData = data;
                view.ViewID = id;
            }
            // No instantiation event is raised here, so other clients never create this object;
            // PUN sends one to the room.
            go.SetActive(true);
            var info = new PhotonMessageInfo(LocalPlayer, ServerTimestamp, views[0]);
            foreach (MonoBehaviour behaviour in go.GetComponents<MonoBehaviour>())
                if (behaviour is IPunInstantiateMagicCallback callback) callback.OnPhotonInstantiate(info);
            return go;
        }

        public static void Destroy(PhotonView targetView)
        {
            if (targetView != null) Destroy(targetView.gameObject);
            else Debug.LogError("Destroy(targetPhotonView) failed, cause targetPhotonView is null.");
        }

        /// <summary>
        /// This stub only destroys the object locally; PUN also sends a destroy event and removes
        /// the buffered instantiation from the server.
        /// </summary>
        public static void Destroy(GameObject targetGo)
        {
            if (targetGo == null) return;
            PhotonView[] views = targetGo.GetComponentsInChildren<PhotonView>(true);
            bool instantiated = false;
            foreach (PhotonView view in views)
            {
                instantiated |= view.isRuntimeInstantiated;
                LocalCleanPhotonView(view);
            }
            if (instantiated) PrefabPool.Destroy(targetGo);
            else UnityEngine.Object.Destroy(targetGo);
        }

        public static void DestroyPlayerObjects(Player targetPlayer)
        {
            if (targetPlayer != null) DestroyPlayerObjects(targetPlayer.ActorNumber);
        }

        public static void DestroyPlayerObjects(int targetPlayerId)
        {
            foreach (PhotonView view in photonViewList.Values.Where(v => v != null && v.isRuntimeInstantiated && v.CreatorActorNr == targetPlayerId).ToList())
                if (view != null) Destroy(view.gameObject);
        }

        public static void DestroyAll()
        {
            foreach (PhotonView view in photonViewList.Values.Where(v => v != null && v.isRuntimeInstantiated).ToList())
                if (view != null) Destroy(view.gameObject);
        }

        /// <summary>
        /// Empty in this stub; PUN removes that player's buffered RPCs from the server.
        /// </summary>
        public static void RemoveRPCs(Player targetPlayer) { }

        /// <summary>
        /// Empty in this stub; PUN removes this view's buffered RPCs from the server.
        /// </summary>
        public static void RemoveRPCs(PhotonView targetPhotonView) { }

        /// <summary>
        /// Empty in this stub; PUN removes the buffered RPCs that match these filters from the
        /// server.
        /// </summary>
        public static void RemoveBufferedRPCs(int viewId = 0, string methodName = null, int[] callersActorNumbers = null) { }

        /// <summary>PUN cleans up when the local client leaves a room: it destroys what was network-instantiated.</summary>
        private static void LeftRoomCleanup()
        {
            if (CurrentRoom == null || !CurrentRoom.AutoCleanUp) return;
            DestroyAll();
        }

        // === RPCs and PUN's own events ======================================

        internal static void RPC(PhotonView view, string methodName, RpcTarget target, bool encrypt, params object[] parameters)
        {
            if (!Ready(view, methodName)) return;
            Hashtable rpcEvent = RpcEvent(view, methodName, parameters);
            // Others and OthersBuffered fall through with no effect. All and AllBuffered run only
            // locally, and nothing is buffered. The encrypt flag is ignored. In PUN these targets
            // send the call to the other players and buffer it where the name says so.
            switch (target)
            {
                case RpcTarget.All:
                case RpcTarget.AllBuffered:
                    ExecuteRpc(rpcEvent, LocalPlayer);
                    break;
                case RpcTarget.MasterClient:
                    if (IsMasterClient) ExecuteRpc(rpcEvent, LocalPlayer);
                    break;
                case RpcTarget.AllViaServer:
                case RpcTarget.AllBufferedViaServer:
                    if (OfflineMode) ExecuteRpc(rpcEvent, LocalPlayer);
                    else NetworkingClient.OpRaiseEvent(RpcEventCode, rpcEvent, new RaiseEventOptions { Receivers = ReceiverGroup.All }, SendOptions.SendReliable);
                    break;
            }
        }

        internal static void RPC(PhotonView view, string methodName, Player player, bool encrypt, params object[] parameters)
        {
            if (!Ready(view, methodName)) return;
            if (player == null) { Debug.LogError("RPC can't be sent to target Player being null! Did not send \"" + methodName + "\" call."); return; }
            // An RPC addressed to any other player is dropped in this stub; PUN sends it to that
            // player.
            if (player.IsLocal || player.ActorNumber == LocalPlayer.ActorNumber) ExecuteRpc(RpcEvent(view, methodName, parameters), LocalPlayer);
        }

        private static bool Ready(PhotonView view, string methodName)
        {
            if (view == null || view.ViewID < 1)
            {
                Debug.LogError($"Illegal view ID: {(view == null ? 0 : view.ViewID)} method: {methodName} GO:{(view != null ? view.gameObject.name : "null")}");
                return false;
            }
            if (!IsConnected)
            {
                Debug.LogError("Cannot send messages when not connected. Either connect to Photon OR use offline mode!");
                return false;
            }
            if (CurrentRoom == null)
            {
                Debug.LogWarning("RPCs can only be sent in rooms. Call of \"" + methodName + "\" gets executed locally only, if at all.");
                return false;
            }
            return true;
        }

        private static Hashtable RpcEvent(PhotonView view, string methodName, object[] parameters)
        {
            var rpcEvent = new Hashtable { [(byte)0] = view.ViewID, [(byte)2] = ServerTimestamp };
            int shortcut = PhotonServerSettings.RpcList.IndexOf(methodName);
            if (shortcut >= 0 && shortcut < byte.MaxValue) rpcEvent[(byte)5] = (byte)shortcut;
            else rpcEvent[(byte)3] = methodName;
            if (parameters != null && parameters.Length > 0) rpcEvent[(byte)4] = parameters;
            return rpcEvent;
        }

        private static readonly Dictionary<Type, List<MethodInfo>> rpcMethodCache = new Dictionary<Type, List<MethodInfo>>();

        private static List<MethodInfo> RpcMethods(Type type)
        {
            if (rpcMethodCache.TryGetValue(type, out List<MethodInfo> methods)) return methods;
            methods = new List<MethodInfo>();
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.IsDefined(typeof(PunRPC), true) && !methods.Any(x => x.Name == m.Name && x.GetBaseDefinition() == m.GetBaseDefinition()))
                        methods.Add(m);
            rpcMethodCache[type] = methods;
            return methods;
        }

        /// <summary>Calls the [PunRPC] methods that an RPC event names on the components of its view's object.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void ExecuteRpc(Hashtable rpcData, Player sender)
        {
            if (rpcData == null || !rpcData.ContainsKey((byte)0)) { Debug.LogError("Malformed RPC; this should never occur. Content: " + rpcData); return; }
            int netViewID = (int)rpcData[(byte)0];
            int serverTimestamp = rpcData[(byte)2] is int ts ? ts : 0;
            string inMethodName = rpcData[(byte)5] is byte index
                ? (index < PhotonServerSettings.RpcList.Count ? PhotonServerSettings.RpcList[index] : null)
                : rpcData[(byte)3] as string;
            object[] arguments = rpcData[(byte)4] as object[] ?? new object[0];
            PhotonView photonNetview = GetPhotonView(netViewID);
            if (photonNetview == null)
            {
                Debug.LogWarning("Received RPC \"" + inMethodName + "\" for viewID " + netViewID + " but this PhotonView does not exist!");
                return;
            }
            if (inMethodName == null) { Debug.LogError("Malformed RPC; this should never occur. Content: " + rpcData); return; }

            int found = 0;
            foreach (MonoBehaviour behaviour in photonNetview.RpcMonoBehaviours)
            {
                if (behaviour == null) continue;
                foreach (MethodInfo method in RpcMethods(behaviour.GetType()))
                {
                    if (method.Name != inMethodName) continue;
                    object[] args = Arguments(method.GetParameters(), arguments, sender, serverTimestamp, photonNetview);
                    if (args == null) continue;
                    found++;
                    object result;
                    try { result = method.Invoke(behaviour, args); }
                    catch (TargetInvocationException e)
                    {
                        Debug.LogException(e.InnerException ?? e);
                        continue;
                    }
                    if (RunRpcCoroutines && result is IEnumerator routine) behaviour.StartCoroutine(routine);
                }
            }
            if (found == 0)
                Debug.LogError("PhotonView with ID " + netViewID + " has no (non-static) method \"" + inMethodName + "\" marked with the [PunRPC](C#) that takes " +
                               arguments.Length + " argument(s): " + string.Join(", ", arguments.Select(a => a == null ? "null" : a.GetType().Name)));
        }

        private static object[] Arguments(ParameterInfo[] parameters, object[] arguments, Player sender, int timestamp, PhotonView view)
        {
            bool withInfo = parameters.Length > 0 && parameters[parameters.Length - 1].ParameterType == typeof(PhotonMessageInfo);
            int count = withInfo ? parameters.Length - 1 : parameters.Length;
            if (count != arguments.Length) return null;
            var args = new object[parameters.Length];
            for (int i = 0; i < count; i++)
            {
                Type type = parameters[i].ParameterType;
                object value = arguments[i];
                if (value == null ? type.IsValueType && Nullable.GetUnderlyingType(type) == null : !type.IsInstanceOfType(value)) return null;
                args[i] = value;
            }
            if (withInfo) args[count] = new PhotonMessageInfo(sender, timestamp, view);
            return args;
        }

        /// <summary>PUN's handler for its own event codes (RPCs and closing connections).</summary>
        private static void OnEvent(EventData photonEvent)
        {
            Player originatingPlayer = CurrentRoom?.GetPlayer(photonEvent.Sender);
            switch (photonEvent.Code)
            {
                case RpcEventCode:
                    ExecuteRpc(photonEvent.CustomData as Hashtable, originatingPlayer);
                    break;
                case CloseConnectionEventCode:
                    // This stub acts on the request whatever EnableCloseConnection says; PUN
                    // ignores a close request unless that flag is true.
                    if (originatingPlayer == null || !originatingPlayer.IsMasterClient)
                        Debug.LogError("Error: Someone else(" + originatingPlayer + ") then the masterserver requests a disconnect!");
                    else LeaveRoom(false);
                    break;
            }
        }
    }
}
