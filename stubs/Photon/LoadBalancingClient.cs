// Stand-in for Photon Realtime's client (Photon.Realtime.LoadBalancingClient, LoadBalancingPeer): its
// connection state, callback targets and operations. The operations go to the in-process LocalService;
// its answers arrive through the peer's incoming queue and reach OnOperationResponse, OnEvent and
// OnStatusChanged when the queue is dispatched, as with the real service. In offline mode the client
// enters rooms and stores properties at once; callbacks and events wait for the next dispatch.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    public class LoadBalancingPeer : PhotonPeer
    {
        public LoadBalancingPeer(ConnectionProtocol protocolType) : base(protocolType) { }
    }

    /// <summary>A summary of this system's connection, taken when it ends.</summary>
    public class SystemConnectionSummary
    {
        public readonly ConnectionProtocol UsedProtocol;
        public readonly string AppVersion;
        public readonly int SocketErrorCode;

        /// <summary>
        /// SocketErrorCode is never assigned in this stub, so it always reads 0; Photon takes it
        /// from the peer's socket.
        /// </summary>
        public SystemConnectionSummary(LoadBalancingClient client)
        {
            UsedProtocol = client.LoadBalancingPeer.TransportProtocol;
            AppVersion = client.AppVersion;
        }

        public override string ToString() => "SCS " + UsedProtocol + " " + AppVersion + " local service, socket error " + SocketErrorCode;
    }

    public class LoadBalancingClient
    {
        private ClientState state = ClientState.PeerCreated;
        private EnterRoomParams enterRoomParamsCache;

        // Registered callback targets: changes are queued and taken in before callbacks run.
        private readonly Queue<CallbackTargetChange> callbackTargetChanges = new Queue<CallbackTargetChange>();
        private readonly HashSet<object> callbackTargets = new HashSet<object>();

        public ConnectionCallbacksContainer ConnectionCallbackTargets;
        public MatchMakingCallbacksContainer MatchMakingCallbackTargets;
        internal InRoomCallbacksContainer InRoomCallbackTargets;
        internal LobbyCallbacksContainer LobbyCallbackTargets;
        internal WebRpcCallbacksContainer WebRpcCallbackTargets;
        internal ErrorInfoCallbacksContainer ErrorInfoCallbackTargets;

        private class CallbackTargetChange
        {
            public readonly object Target;
            public readonly bool AddTarget;

            public CallbackTargetChange(object target, bool addTarget)
            {
                Target = target;
                AddTarget = addTarget;
            }
        }

        public LoadBalancingClient(ConnectionProtocol protocol = ConnectionProtocol.Udp)
        {
            ConnectionCallbackTargets = new ConnectionCallbacksContainer(this);
            MatchMakingCallbackTargets = new MatchMakingCallbacksContainer(this);
            InRoomCallbackTargets = new InRoomCallbacksContainer(this);
            LobbyCallbackTargets = new LobbyCallbacksContainer(this);
            WebRpcCallbackTargets = new WebRpcCallbacksContainer(this);
            ErrorInfoCallbackTargets = new ErrorInfoCallbacksContainer(this);
            LoadBalancingPeer = new LoadBalancingPeer(protocol);
            LocalPlayer = new Player(string.Empty, -1, true);
        }

        public LoadBalancingClient(string masterAddress, string appId, string gameVersion, ConnectionProtocol protocol = ConnectionProtocol.Udp) : this(protocol)
        {
            MasterServerAddress = masterAddress;
            AppId = appId;
            AppVersion = gameVersion;
        }

        public event Action<ClientState, ClientState> StateChanged;
        public event Action<EventData> EventReceived;
        public event Action<OperationResponse> OpResponseReceived;

        public LoadBalancingPeer LoadBalancingPeer { get; private set; }
        public string AppVersion { get; set; }
        public string AppId { get; set; }
        public AppSettings AppSettings { get; set; }
        public string NameServerHost = "ns.photonengine.io";
        public string MasterServerAddress { get; set; }
        public string GameServerAddress { get; protected internal set; }
        public string CurrentServerAddress => Server == ServerConnection.GameServer ? GameServerAddress : MasterServerAddress;
        public ServerConnection Server { get; private set; }
        public AuthenticationValues AuthValues { get; set; }
        public DisconnectCause DisconnectedCause { get; protected set; }
        public string DisconnectMessage { get; private set; }
        public SystemConnectionSummary SystemConnectionSummary { get; private set; }
        public string CloudRegion { get; private set; }
        public string CurrentCluster { get; private set; }
        public RegionHandler RegionHandler { get; private set; }
        /// <summary>
        /// Has no effect in this stub: this client never calls OnLobbyStatisticsUpdate. Photon asks
        /// the server for lobby statistics when this is set.
        /// </summary>
        public bool EnableLobbyStatistics;
        public TypedLobby CurrentLobby { get; internal set; }
        public Player LocalPlayer { get; internal set; }
        public Room CurrentRoom { get; set; }
        public int PlayersOnMasterCount { get; internal set; }
        public int PlayersInRoomsCount { get; internal set; }
        public int RoomsCount { get; internal set; }

        /// <summary>Stand-in only: set by PhotonNetwork.OfflineMode; rooms are then entered without the service.</summary>
        internal bool IsOffline { get; set; }

        /// <summary>Stand-in only: runs before OnLeftRoom when this client leaves a room (PUN cleans up there).</summary>
        internal Action LeftRoomCleanup;

        public ClientState State
        {
            get { return state; }
            set
            {
                if (state == value) return;
                ClientState previous = state;
                state = value;
                StateChanged?.Invoke(previous, state);
            }
        }

        public bool IsConnected => LoadBalancingPeer != null && State != ClientState.PeerCreated && State != ClientState.Disconnected;

        public bool IsConnectedAndReady
        {
            get
            {
                if (LoadBalancingPeer == null) return false;
                switch (State)
                {
                    case ClientState.PeerCreated:
                    case ClientState.Disconnected:
                    case ClientState.Disconnecting:
                    case ClientState.DisconnectingFromGameServer:
                    case ClientState.DisconnectingFromMasterServer:
                    case ClientState.DisconnectingFromNameServer:
                    case ClientState.Authenticating:
                    case ClientState.ConnectingToGameServer:
                    case ClientState.ConnectingToMasterServer:
                    case ClientState.ConnectingToNameServer:
                    case ClientState.Joining:
                    case ClientState.Leaving:
                        return false;
                }
                return true;
            }
        }

        public bool InLobby => State == ClientState.JoinedLobby;
        public bool InRoom => State == ClientState.Joined && CurrentRoom != null;

        public string NickName
        {
            get { return LocalPlayer.NickName; }
            set { LocalPlayer.NickName = value; }
        }

        public string UserId
        {
            get { return AuthValues?.UserId; }
            set
            {
                if (AuthValues == null) AuthValues = new AuthenticationValues(value);
                else AuthValues.UserId = value;
            }
        }

        // === Callback targets ===============================================

        public void AddCallbackTarget(object target) => callbackTargetChanges.Enqueue(new CallbackTargetChange(target, true));

        public void RemoveCallbackTarget(object target) => callbackTargetChanges.Enqueue(new CallbackTargetChange(target, false));

        /// <summary>Takes the queued target changes into the typed lists and the event subscription.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void UpdateCallbackTargets()
        {
            while (callbackTargetChanges.Count > 0)
            {
                CallbackTargetChange change = callbackTargetChanges.Dequeue();
                object target = change.Target;
                if (change.AddTarget)
                {
                    if (!callbackTargets.Add(target)) continue;
                }
                else if (!callbackTargets.Remove(target)) continue;

                UpdateCallbackTarget(change, InRoomCallbackTargets);
                UpdateCallbackTarget(change, ConnectionCallbackTargets);
                UpdateCallbackTarget(change, MatchMakingCallbackTargets);
                UpdateCallbackTarget(change, LobbyCallbackTargets);
                UpdateCallbackTarget(change, WebRpcCallbackTargets);
                UpdateCallbackTarget(change, ErrorInfoCallbackTargets);
                if (target is IOnEventCallback onEvent)
                {
                    if (change.AddTarget) EventReceived += onEvent.OnEvent;
                    else EventReceived -= onEvent.OnEvent;
                }
            }
        }

        private static void UpdateCallbackTarget<T>(CallbackTargetChange change, List<T> container) where T : class
        {
            if (change.Target is T target)
            {
                if (change.AddTarget) container.Add(target);
                else container.Remove(target);
            }
        }

        // === Connection =====================================================

        public bool ConnectUsingSettings(AppSettings appSettings)
        {
            if (IsConnected)
            {
                UnityEngine.Debug.LogWarning("ConnectUsingSettings() failed. Can only connect while in state 'Disconnected'. Current state: " + State);
                return false;
            }
            if (appSettings != null)
            {
                AppSettings = appSettings;
                AppId = appSettings.AppIdRealtime;
                if (!string.IsNullOrEmpty(appSettings.AppVersion)) AppVersion = appSettings.AppVersion;
                if (!string.IsNullOrEmpty(appSettings.Server)) MasterServerAddress = appSettings.Server;
            }
            return ConnectToNameServer();
        }

        /// <summary>
        /// Goes through the name server, just as ConnectToNameServer does. Photon instead connects
        /// straight to MasterServerAddress.
        /// </summary>
        public bool ConnectToMasterServer() => ConnectToNameServer();

        public bool ConnectToNameServer()
        {
            if (IsConnected) return false;
            DisconnectedCause = DisconnectCause.None;
            DisconnectMessage = null;
            SystemConnectionSummary = null;
            Server = ServerConnection.NameServer;
            State = ClientState.ConnectingToNameServer;
            LoadBalancingPeer.SetState(PeerStateValue.Connecting);
            LoadBalancingPeer.Sent();
            LoadBalancingPeer.Receive(() => OnStatusChanged(StatusCode.Connect));
            return true;
        }

        public bool ConnectToRegionMaster(string region)
        {
            if (AppSettings == null) AppSettings = new AppSettings();
            AppSettings.FixedRegion = region;
            return ConnectToNameServer();
        }

        public void Disconnect(DisconnectCause cause = DisconnectCause.DisconnectByClientLogic)
        {
            if (State == ClientState.Disconnected || State == ClientState.PeerCreated) return;
            DisconnectedCause = cause;
            DisconnectMessage = null;
            SystemConnectionSummary = new SystemConnectionSummary(this);
            State = ClientState.Disconnecting;
            LoadBalancingPeer.SetState(PeerStateValue.Disconnecting);
            LoadBalancingPeer.DropIncoming();
            LoadBalancingPeer.Receive(() => OnStatusChanged(StatusCode.Disconnect));
        }

        /// <summary>Stand-in only: completes a requested disconnect now instead of at the next dispatch.</summary>
        internal void FinishDisconnect()
        {
            if (State != ClientState.Disconnecting) return;
            LoadBalancingPeer.DropIncoming();
            OnStatusChanged(StatusCode.Disconnect);
        }

        /// <summary>Stand-in only: enters or leaves offline mode without a service.</summary>
        internal void SetOffline(bool offline)
        {
            if (offline)
            {
                IsOffline = true;
                LoadBalancingPeer.DropIncoming();
                LoadBalancingPeer.SetState(PeerStateValue.Disconnected);
                LocalPlayer.ChangeLocalID(-1);
                Server = ServerConnection.MasterServer;
                CloudRegion = null;
                State = ClientState.ConnectedToMasterServer;
                Deliver(() => ConnectionCallbackTargets.OnConnectedToMaster());
            }
            else
            {
                bool wasInRoom = CurrentRoom != null;
                if (wasInRoom) LeaveLocally();
                IsOffline = false;
                State = ClientState.Disconnected;
                if (wasInRoom) Deliver(() => MatchMakingCallbackTargets.OnLeftRoom());
            }
        }

        // === Operations =====================================================

        private bool ReadyForMatchmaking(string operation)
        {
            if (State == ClientState.ConnectedToMasterServer || State == ClientState.JoinedLobby) return true;
            UnityEngine.Debug.LogError(operation + " failed. Client is on " + Server + " (must be Master Server for matchmaking) and ready: " +
                                       IsConnectedAndReady + ". State: " + State + ". Wait for callback: OnJoinedLobby or OnConnectedToMaster.");
            return false;
        }

        private Hashtable LocalActorProperties()
        {
            var props = new Hashtable();
            props.MergeFrom(LocalPlayer.CustomProperties);
            props[ActorProperties.PlayerName] = LocalPlayer.NickName;
            if (!string.IsNullOrEmpty(LocalPlayer.UserId)) props[ActorProperties.UserId] = LocalPlayer.UserId;
            return props;
        }

        public virtual bool OpCreateRoom(EnterRoomParams enterRoomParams) => Enter(OperationCode.CreateGame, enterRoomParams, true, false, "CreateRoom");

        public virtual bool OpJoinRoom(EnterRoomParams enterRoomParams) => Enter(OperationCode.JoinGame, enterRoomParams, false, true, "JoinRoom");

        public virtual bool OpJoinOrCreateRoom(EnterRoomParams enterRoomParams)
        {
            if (enterRoomParams != null) enterRoomParams.CreateIfNotExists = true;
            return Enter(OperationCode.JoinGame, enterRoomParams, true, true, "JoinOrCreateRoom");
        }

        public virtual bool OpRejoinRoom(string roomName) => OpJoinRoom(new EnterRoomParams { RoomName = roomName, RejoinOnly = true });

        private bool Enter(byte op, EnterRoomParams p, bool mayCreate, bool mayJoin, string what)
        {
            if (!ReadyForMatchmaking(what)) return false;
            p = p ?? new EnterRoomParams();
            enterRoomParamsCache = p;
            if (p.PlayerProperties != null) LocalPlayer.CustomProperties.MergeStringKeys(p.PlayerProperties);
            if (IsOffline)
            {
                EnterOffline(p.RoomName, p.RoomOptions, mayCreate || !mayJoin);
                return true;
            }
            Hashtable actorProps = LocalActorProperties();
            State = ClientState.Joining;
            LoadBalancingPeer.Sent();
            LoadBalancingPeer.Receive(() => OnOperationResponse(LocalService.Enter(op, p, actorProps, mayCreate, mayJoin)));
            return true;
        }

        public virtual bool OpJoinRandomRoom(OpJoinRandomRoomParams opJoinRandomRoomParams = null)
        {
            if (!ReadyForMatchmaking("JoinRandomRoom")) return false;
            enterRoomParamsCache = new EnterRoomParams();
            if (IsOffline)
            {
                EnterOffline("offline room", null, false);
                return true;
            }
            Hashtable actorProps = LocalActorProperties();
            State = ClientState.Joining;
            LoadBalancingPeer.Sent();
            LoadBalancingPeer.Receive(() => OnOperationResponse(LocalService.JoinRandom(opJoinRandomRoomParams, actorProps)));
            return true;
        }

        public virtual bool OpJoinRandomOrCreateRoom(OpJoinRandomRoomParams opJoinRandomRoomParams, EnterRoomParams createRoomParams)
        {
            if (!ReadyForMatchmaking("JoinRandomOrCreateRoom")) return false;
            if (IsOffline)
            {
                EnterOffline(createRoomParams?.RoomName ?? "offline room", createRoomParams?.RoomOptions, true);
                return true;
            }
            Hashtable actorProps = LocalActorProperties();
            enterRoomParamsCache = createRoomParams ?? new EnterRoomParams();
            State = ClientState.Joining;
            LoadBalancingPeer.Sent();
            LoadBalancingPeer.Receive(() =>
            {
                OperationResponse r = LocalService.JoinRandom(opJoinRandomRoomParams, actorProps);
                if (r.ReturnCode == ErrorCode.NoRandomMatchFound)
                    r = LocalService.Enter(OperationCode.CreateGame, enterRoomParamsCache, actorProps, true, false);
                OnOperationResponse(r);
            });
            return true;
        }

        public virtual bool OpLeaveRoom(bool becomeInactive, bool sendAuthCookie = false)
        {
            if (CurrentRoom == null || State != ClientState.Joined)
            {
                UnityEngine.Debug.LogWarning("OpLeaveRoom() not sent: not in a room. State: " + State);
                return false;
            }
            if (IsOffline)
            {
                LeaveLocally();
                State = ClientState.ConnectedToMasterServer;
                Deliver(() =>
                {
                    MatchMakingCallbackTargets.OnLeftRoom();
                    ConnectionCallbackTargets.OnConnectedToMaster();
                });
                return true;
            }
            string roomName = CurrentRoom.Name;
            int actorNr = LocalPlayer.ActorNumber;
            State = ClientState.Leaving;
            LoadBalancingPeer.Sent();
            LoadBalancingPeer.Receive(() => OnOperationResponse(LocalService.Leave(roomName, actorNr, becomeInactive)));
            return true;
        }

        public virtual bool OpJoinLobby(TypedLobby lobby)
        {
            if (IsOffline || !ReadyForMatchmaking("JoinLobby")) return false;
            CurrentLobby = lobby ?? TypedLobby.Default;
            State = ClientState.JoiningLobby;
            LoadBalancingPeer.Sent();
            LoadBalancingPeer.Receive(() => OnOperationResponse(new OperationResponse { OperationCode = OperationCode.JoinLobby }));
            return true;
        }

        public virtual bool OpLeaveLobby()
        {
            if (!InLobby) return false;
            LoadBalancingPeer.Sent();
            LoadBalancingPeer.Receive(() => OnOperationResponse(new OperationResponse { OperationCode = OperationCode.LeaveLobby }));
            return true;
        }

        public bool OpFindFriends(string[] friendsToFind)
        {
            if (!IsConnectedAndReady || friendsToFind == null) return false;
            var list = new List<FriendInfo>();
            // Only UserId is filled in, so every friend reads as offline and in no room. Photon
            // asks the server and fills in the online state and the room.
            foreach (string id in friendsToFind) list.Add(new FriendInfo { UserId = id });
            Deliver(() => MatchMakingCallbackTargets.OnFriendListUpdate(list));
            return true;
        }

        public bool OpSetCustomPropertiesOfRoom(Hashtable propertiesToSet, Hashtable expectedProperties = null, WebFlags webFlags = null) =>
            OpSetPropertiesOfRoom(propertiesToSet.StripToStringKeys(), expectedProperties, webFlags);

        public bool OpSetCustomPropertiesOfActor(int actorNr, Hashtable propertiesToSet, Hashtable expectedProperties = null, WebFlags webFlags = null) =>
            OpSetPropertiesOfActor(actorNr, propertiesToSet.StripToStringKeys(), expectedProperties, webFlags);

        /// <summary>
        /// webFlags is ignored here, in both this method and OpSetPropertiesOfActor; Photon sends
        /// it along with the operation.
        /// </summary>
        protected internal bool OpSetPropertiesOfRoom(Hashtable gameProperties, Hashtable expectedProperties = null, WebFlags webFlags = null)
        {
            if (gameProperties == null || gameProperties.Count == 0 || !InRoom) return false;
            Room room = CurrentRoom;
            if (room.IsOffline)
            {
                room.InternalCacheProperties(gameProperties);
                QueueRoomPropertiesUpdate(gameProperties);
                return true;
            }
            if (!room.BroadcastPropertiesChangeToAll && expectedProperties == null)
            {
                room.InternalCacheProperties(gameProperties);
                QueueRoomPropertiesUpdate(gameProperties);
            }
            return SendProperties(0, gameProperties, expectedProperties);
        }

        protected internal bool OpSetPropertiesOfActor(int actorNr, Hashtable actorProperties, Hashtable expectedProperties = null, WebFlags webFlags = null)
        {
            if (actorProperties == null || actorProperties.Count == 0 || !InRoom) return false;
            Room room = CurrentRoom;
            Player target = room.GetPlayer(actorNr);
            if (target == null) return false;
            if (room.IsOffline || (!room.BroadcastPropertiesChangeToAll && expectedProperties == null))
            {
                target.InternalCacheProperties(actorProperties);
                QueuePlayerPropertiesUpdate(target, actorProperties);
                if (room.IsOffline) return true;
            }
            return SendProperties(actorNr, actorProperties, expectedProperties);
        }

        private bool SendProperties(int targetNr, Hashtable props, Hashtable expected)
        {
            string roomName = CurrentRoom.Name;
            int senderNr = LocalPlayer.ActorNumber;
            Hashtable sentProps = LocalService.CopyTable(props), sentExpected = LocalService.CopyTable(expected);
            LoadBalancingPeer.Sent();
            LoadBalancingPeer.Receive(() =>
            {
                var (echo, response) = LocalService.SetProperties(roomName, senderNr, targetNr, sentProps, sentExpected);
                if (echo != null) OnEvent(echo);
                OnOperationResponse(response);
            });
            return true;
        }

        /// <summary>Stand-in only: reports locally stored room properties at the next dispatch.</summary>
        internal void QueueRoomPropertiesUpdate(Hashtable changed)
        {
            Hashtable copy = LocalService.CopyTable(changed);
            Deliver(() => InRoomCallbackTargets.OnRoomPropertiesUpdate(copy));
        }

        /// <summary>Stand-in only: reports locally stored player properties at the next dispatch.</summary>
        internal void QueuePlayerPropertiesUpdate(Player target, Hashtable changed)
        {
            Hashtable copy = LocalService.CopyTable(changed);
            Deliver(() => InRoomCallbackTargets.OnPlayerPropertiesUpdate(target, copy));
        }

        public virtual bool OpRaiseEvent(byte eventCode, object customEventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom)
            {
                if (!IsOffline) UnityEngine.Debug.LogWarning("OpRaiseEvent(" + eventCode + ") not sent: not in a room. State: " + State);
                return false;
            }
            RaiseEventOptions options = raiseEventOptions ?? RaiseEventOptions.Default;
            LoadBalancingPeer.Sent();
            if (!LocalService.ReachesSender(options, LocalPlayer.ActorNumber, CurrentRoom.MasterClientId)) return true;
            var ev = new EventData { Code = eventCode };
            ev.Sender = LocalPlayer.ActorNumber;
            if (customEventContent != null) ev.CustomData = LocalService.Copy(customEventContent);
            LoadBalancingPeer.Receive(() => OnEvent(ev), IsOffline ? 0 : 16);
            return true;
        }

        /// <summary>
        /// Only reports whether the client is in a room; no interest group is recorded. Photon
        /// sends the group change to the server.
        /// </summary>
        public virtual bool OpChangeGroups(byte[] groupsToRemove, byte[] groupsToAdd) => InRoom;

        /// <summary>Stand-in only: queues a callback for the next dispatch of the incoming queue.</summary>
        internal void Deliver(Action callback) => LoadBalancingPeer.Receive(callback, 0);

        // === Incoming =======================================================

        private void EnterOffline(string roomName, RoomOptions options, bool created)
        {
            var room = new Room(string.IsNullOrEmpty(roomName) ? "offline room" : roomName, options, true) { LoadBalancingClient = this };
            LocalPlayer.ChangeLocalID(1);
            room.StorePlayer(LocalPlayer);
            room.masterClientId = 1;
            CurrentRoom = room;
            Server = ServerConnection.GameServer;
            State = ClientState.Joined;
            Deliver(() =>
            {
                if (created) MatchMakingCallbackTargets.OnCreatedRoom();
                MatchMakingCallbackTargets.OnJoinedRoom();
            });
        }

        private void LeaveLocally()
        {
            try { LeftRoomCleanup?.Invoke(); }
            finally
            {
                CurrentRoom?.RemovePlayer(LocalPlayer);
                CurrentRoom = null;
                LocalPlayer.ChangeLocalID(-1);
                Server = IsOffline ? ServerConnection.MasterServer : Server;
            }
        }

        public virtual void DebugReturn(DebugLevel level, string message)
        {
            if (level == DebugLevel.ERROR) UnityEngine.Debug.LogError(message);
            else if (level == DebugLevel.WARNING) UnityEngine.Debug.LogWarning(message);
            else if (level <= LoadBalancingPeer.DebugOut) UnityEngine.Debug.Log(message);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnOperationResponse(OperationResponse operationResponse)
        {
            switch (operationResponse.OperationCode)
            {
                case OperationCode.Authenticate:
                case OperationCode.AuthenticateOnce:
                    if (operationResponse.ReturnCode != 0)
                    {
                        DisconnectedCause = DisconnectCause.InvalidAuthentication;
                        Disconnect(DisconnectedCause);
                        break;
                    }
                    if (operationResponse[ParameterCode.UserId] is string userId) LocalPlayer.UserId = userId;
                    Server = ServerConnection.MasterServer;
                    MasterServerAddress = MasterServerAddress ?? "127.0.0.1:5055";
                    CloudRegion = string.IsNullOrEmpty(AppSettings?.FixedRegion) ? LocalService.Region : AppSettings.FixedRegion;
                    RoomsCount = 0;
                    State = ClientState.ConnectedToMasterServer;
                    ConnectionCallbackTargets.OnConnectedToMaster();
                    break;

                case OperationCode.CreateGame:
                case OperationCode.JoinGame:
                case OperationCode.JoinRandomGame:
                    if (State != ClientState.Joining) break;
                    if (operationResponse.ReturnCode != 0)
                    {
                        State = ClientState.ConnectedToMasterServer;
                        string message = operationResponse.DebugMessage;
                        if (operationResponse.OperationCode == OperationCode.CreateGame) MatchMakingCallbackTargets.OnCreateRoomFailed(operationResponse.ReturnCode, message);
                        else if (operationResponse.OperationCode == OperationCode.JoinGame) MatchMakingCallbackTargets.OnJoinRoomFailed(operationResponse.ReturnCode, message);
                        else MatchMakingCallbackTargets.OnJoinRandomFailed(operationResponse.ReturnCode, message);
                        break;
                    }
                    JoinedRoom(operationResponse);
                    break;

                case OperationCode.Leave:
                    if (CurrentRoom != null) LeaveLocally();
                    Server = ServerConnection.MasterServer;
                    State = ClientState.ConnectedToMasterServer;
                    MatchMakingCallbackTargets.OnLeftRoom();
                    ConnectionCallbackTargets.OnConnectedToMaster();
                    break;

                case OperationCode.JoinLobby:
                    State = ClientState.JoinedLobby;
                    LobbyCallbackTargets.OnJoinedLobby();
                    LobbyCallbackTargets.OnRoomListUpdate(LocalService.RoomList());
                    break;

                case OperationCode.LeaveLobby:
                    State = ClientState.ConnectedToMasterServer;
                    LobbyCallbackTargets.OnLeftLobby();
                    break;

                case OperationCode.SetProperties:
                    if (operationResponse.ReturnCode != 0)
                        DebugReturn(DebugLevel.WARNING, "Setting properties failed: " + operationResponse.ReturnCode + " " + operationResponse.DebugMessage);
                    break;
            }
            OpResponseReceived?.Invoke(operationResponse);
        }

        private void JoinedRoom(OperationResponse r)
        {
            var gameProps = (Hashtable)r[ParameterCode.GameProperties];
            var room = new Room((string)r[ParameterCode.RoomName], enterRoomParamsCache?.RoomOptions) { LoadBalancingClient = this };
            room.InternalCacheProperties(gameProps);
            int actorNr = (int)r[ParameterCode.ActorNr];
            LocalPlayer.ChangeLocalID(actorNr);
            room.StorePlayer(LocalPlayer);
            if (r[ParameterCode.PlayerProperties] is Hashtable players)
                foreach (System.Collections.DictionaryEntry e in players)
                {
                    int nr = (int)e.Key;
                    if (nr == actorNr) LocalPlayer.InternalCacheProperties((Hashtable)e.Value);
                    else room.StorePlayer(new Player(string.Empty, nr, false, (Hashtable)e.Value));
                }
            room.masterClientId = gameProps[GamePropertyKey.MasterClientId] is int master ? master : actorNr;
            bool created = r.OperationCode == OperationCode.CreateGame
                           || (enterRoomParamsCache != null && enterRoomParamsCache.CreateIfNotExists && r.Parameters.ContainsKey(ParameterCode.CleanupCacheOnLeave));
            CurrentRoom = room;
            // The client takes up the game server role without reconnecting. Photon leaves the
            // master server and connects to the game server before the join completes, and does
            // the reverse on leaving.
            Server = ServerConnection.GameServer;
            GameServerAddress = "127.0.0.1:5056";
            State = ClientState.Joined;
            if (created) MatchMakingCallbackTargets.OnCreatedRoom();
            MatchMakingCallbackTargets.OnJoinedRoom();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnStatusChanged(StatusCode statusCode)
        {
            switch (statusCode)
            {
                case StatusCode.Connect:
                    if (State != ClientState.ConnectingToNameServer) break;
                    LoadBalancingPeer.SetState(PeerStateValue.Connected);
                    State = ClientState.ConnectedToNameServer;
                    ConnectionCallbackTargets.OnConnected();
                    // Authentication follows at once. No region list is fetched or pinged, so this
                    // client never calls OnRegionListReceived and never sets RegionHandler. Photon
                    // may do both first when no fixed region is given.
                    State = ClientState.Authenticating;
                    LoadBalancingPeer.Sent();
                    LoadBalancingPeer.Receive(() => OnOperationResponse(LocalService.Authenticate(this)));
                    break;

                case StatusCode.Disconnect:
                    LoadBalancingPeer.SetState(PeerStateValue.Disconnected);
                    bool wasInRoom = CurrentRoom != null && !IsOffline;
                    if (wasInRoom)
                    {
                        string roomName = CurrentRoom.Name;
                        int actorNr = LocalPlayer.ActorNumber;
                        LeaveLocally();
                        LocalService.Leave(roomName, actorNr, false);
                    }
                    CurrentLobby = null;
                    State = ClientState.Disconnected;
                    // A disconnect from a room leaves it: the room's callbacks hear of it first.
                    if (wasInRoom) MatchMakingCallbackTargets.OnLeftRoom();
                    ConnectionCallbackTargets.OnDisconnected(DisconnectedCause);
                    break;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnEvent(EventData photonEvent)
        {
            UpdateCallbackTargets();
            switch (photonEvent.Code)
            {
                case EventCode.PropertiesChanged:
                    if (CurrentRoom == null) break;
                    int targetActorNr = photonEvent[ParameterCode.TargetActorNr] is int t ? t : 0;
                    var props = photonEvent[ParameterCode.Properties] as Hashtable;
                    if (targetActorNr == 0)
                    {
                        int previousMaster = CurrentRoom.MasterClientId;
                        CurrentRoom.InternalCacheProperties(props);
                        InRoomCallbackTargets.OnRoomPropertiesUpdate(props);
                        if (CurrentRoom != null && CurrentRoom.MasterClientId != previousMaster)
                            InRoomCallbackTargets.OnMasterClientSwitched(CurrentRoom.GetPlayer(CurrentRoom.MasterClientId));
                    }
                    else
                    {
                        Player target = CurrentRoom.GetPlayer(targetActorNr);
                        if (target == null) break;
                        target.InternalCacheProperties(props);
                        InRoomCallbackTargets.OnPlayerPropertiesUpdate(target, props);
                    }
                    break;

                case EventCode.ErrorInfo:
                    ErrorInfoCallbackTargets.OnErrorInfo(new ErrorInfo(photonEvent));
                    break;
            }
            EventReceived?.Invoke(photonEvent);
        }
    }
}
