// Stand-in for Photon PUN's networked-object component (Photon.Pun.PhotonView) and the behaviours that use it
// (MonoBehaviourPun, MonoBehaviourPunCallbacks). A view has an id (a scene id or one allocated by
// PhotonNetwork.Instantiate), a creator, owner and controller, and calls [PunRPC] methods on its object.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public class PhotonView : MonoBehaviour
    {
        // Ids: the scene id stored in the scene; the id in use (registered with PhotonNetwork while non-zero).
        public int sceneViewId;
        private int viewIdField;

        public byte Group;
        public int Prefix = -1;
        public ViewSynchronization Synchronization = ViewSynchronization.UnreliableOnChange;
        public OwnershipOption OwnershipTransfer = OwnershipOption.Fixed;
        public List<Component> ObservedComponents;
        public int InstantiationId;
        public bool isRuntimeInstantiated;
        protected internal bool removedFromLocalViewList;
        protected internal object[] instantiationDataField;
        private int ownerActorNr;
        private List<MonoBehaviour> rpcMonoBehaviours;

        public int ViewID
        {
            get { return viewIdField; }
            set
            {
                if (value != 0 && viewIdField != 0)
                {
                    Debug.LogWarning("Changing a ViewID while it's in use is not possible (except setting it to 0 (not being used). Current ViewID: " + viewIdField);
                    return;
                }
                if (value == 0 && viewIdField != 0) PhotonNetwork.LocalCleanPhotonView(this);
                viewIdField = value;
                CreatorActorNr = value / PhotonNetwork.MAX_VIEW_IDS;
                ownerActorNr = CreatorActorNr;
                if (value != 0)
                {
                    removedFromLocalViewList = false;
                    PhotonNetwork.RegisterPhotonView(this);
                }
            }
        }

        public object[] InstantiationData
        {
            get { return instantiationDataField; }
            set { instantiationDataField = value; }
        }

        public int CreatorActorNr { get; private set; }
        public int OwnerActorNr => ownerActorNr;
        public Player Owner => PhotonNetwork.CurrentRoom?.GetPlayer(ownerActorNr);
        public bool IsRoomView => CreatorActorNr == 0;
        public bool IsSceneView => sceneViewId != 0 && sceneViewId == viewIdField;
        public bool IsOwnerActive => Owner != null && !Owner.IsInactive;

        /// <summary>The owner while it is in the room, otherwise the master client.</summary>
        public int ControllerActorNr
        {
            get
            {
                Room room = PhotonNetwork.CurrentRoom;
                if (room == null) return ownerActorNr;
                Player owner = room.GetPlayer(ownerActorNr);
                return owner != null && !owner.IsInactive ? ownerActorNr : room.MasterClientId;
            }
        }

        public Player Controller => PhotonNetwork.CurrentRoom?.GetPlayer(ControllerActorNr);
        public bool AmOwner => PhotonNetwork.InRoom ? ownerActorNr == PhotonNetwork.LocalPlayer.ActorNumber : true;
        public bool AmController => !PhotonNetwork.InRoom || ControllerActorNr == PhotonNetwork.LocalPlayer.ActorNumber;

        /// <summary>True for views this client controls; outside a room every view is local.</summary>
        public bool IsMine => AmController;

        protected internal void Awake()
        {
            if (ViewID == 0 && sceneViewId != 0) ViewID = sceneViewId;
        }

        protected internal void OnDestroy()
        {
            if (!removedFromLocalViewList) PhotonNetwork.LocalCleanPhotonView(this);
        }

        public static PhotonView Get(Component component)
        {
            for (Transform t = component != null ? component.transform : null; t != null; t = t.parent)
            {
                PhotonView view = t.GetComponent<PhotonView>();
                if (view != null) return view;
            }
            return null;
        }

        public static PhotonView Get(GameObject gameObj) => gameObj == null ? null : Get(gameObj.transform);

        public static PhotonView Find(int viewID) => PhotonNetwork.GetPhotonView(viewID);

        public void SetOwnerInternal(Player newOwner, int newOwnerId) { ownerActorNr = newOwner?.ActorNumber ?? newOwnerId; }

        public void TransferOwnership(Player newOwner) => TransferOwnership(newOwner?.ActorNumber ?? 0);

        public void TransferOwnership(int newOwnerId)
        {
            // The owner changes only on this client. PUN sends the transfer to the room, so the
            // other clients hear of it.
            if (OwnershipTransfer == OwnershipOption.Fixed && PhotonNetwork.InRoom)
            {
                Debug.LogWarning("Attempted to transfer ownership of a view with OwnershipTransfer Fixed: " + this);
                return;
            }
            ownerActorNr = newOwnerId;
        }

        public void RequestOwnership()
        {
            // With Takeover or Request, this client becomes the owner at once, locally. PUN sends
            // a request to the room instead, and with Request the current owner has to accept it
            // first.
            if (OwnershipTransfer != OwnershipOption.Fixed) ownerActorNr = PhotonNetwork.LocalPlayer.ActorNumber;
        }

        public void RPC(string methodName, RpcTarget target, params object[] parameters) => PhotonNetwork.RPC(this, methodName, target, false, parameters);

        public void RPC(string methodName, Player targetPlayer, params object[] parameters) => PhotonNetwork.RPC(this, methodName, targetPlayer, false, parameters);

        public void RpcSecure(string methodName, RpcTarget target, bool encrypt, params object[] parameters) => PhotonNetwork.RPC(this, methodName, target, encrypt, parameters);

        public void RpcSecure(string methodName, Player targetPlayer, bool encrypt, params object[] parameters) => PhotonNetwork.RPC(this, methodName, targetPlayer, encrypt, parameters);

        /// <summary>The behaviours whose [PunRPC] methods this view calls.</summary>
        public List<MonoBehaviour> RpcMonoBehaviours
        {
            get
            {
                if (rpcMonoBehaviours == null || !PhotonNetwork.UseRpcMonoBehaviourCache) RefreshRpcMonoBehaviourCache();
                return rpcMonoBehaviours;
            }
        }

        public void RefreshRpcMonoBehaviourCache() { rpcMonoBehaviours = new List<MonoBehaviour>(GetComponents<MonoBehaviour>()); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SerializeView(PhotonStream stream, PhotonMessageInfo info)
        {
            if (ObservedComponents == null) return;
            foreach (Component component in ObservedComponents)
                if (component is IPunObservable observable && component != null) observable.OnPhotonSerializeView(stream, info);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DeserializeView(PhotonStream stream, PhotonMessageInfo info) => SerializeView(stream, info);

        public override string ToString() =>
            $"View {ViewID}{(IsRoomView ? " (room)" : "")} on {(this != null ? gameObject.name : "GO==null")} {(IsSceneView ? "(scene)" : "")}";
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        private PhotonView pvCache;

        public PhotonView photonView
        {
            get
            {
                if (pvCache == null) pvCache = PhotonView.Get(this);
                return pvCache;
            }
        }
    }

    /// <summary>A behaviour registered for all of PUN's callbacks while it is enabled.</summary>
    public class MonoBehaviourPunCallbacks : MonoBehaviourPun, IConnectionCallbacks, IMatchmakingCallbacks, IInRoomCallbacks, ILobbyCallbacks, IWebRpcCallback, IErrorInfoCallback
    {
        public virtual void OnEnable() { PhotonNetwork.AddCallbackTarget(this); }

        public virtual void OnDisable() { PhotonNetwork.RemoveCallbackTarget(this); }

        public virtual void OnConnected() { }
        public virtual void OnLeftRoom() { }
        public virtual void OnMasterClientSwitched(Player newMasterClient) { }
        public virtual void OnCreateRoomFailed(short returnCode, string message) { }
        public virtual void OnJoinRoomFailed(short returnCode, string message) { }
        public virtual void OnCreatedRoom() { }
        public virtual void OnJoinedLobby() { }
        public virtual void OnLeftLobby() { }
        public virtual void OnDisconnected(DisconnectCause cause) { }
        public virtual void OnRegionListReceived(RegionHandler regionHandler) { }
        public virtual void OnRoomListUpdate(List<RoomInfo> roomList) { }
        public virtual void OnJoinedRoom() { }
        public virtual void OnPlayerEnteredRoom(Player newPlayer) { }
        public virtual void OnPlayerLeftRoom(Player otherPlayer) { }
        public virtual void OnJoinRandomFailed(short returnCode, string message) { }
        public virtual void OnConnectedToMaster() { }
        public virtual void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged) { }
        public virtual void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps) { }
        public virtual void OnFriendListUpdate(List<FriendInfo> friendList) { }
        public virtual void OnCustomAuthenticationResponse(Dictionary<string, object> data) { }
        public virtual void OnCustomAuthenticationFailed(string debugMessage) { }
        public virtual void OnWebRpcResponse(OperationResponse response) { }
        public virtual void OnLobbyStatisticsUpdate(List<TypedLobbyInfo> lobbyStatistics) { }
        public virtual void OnErrorInfo(ErrorInfo errorInfo) { }
    }

    /// <summary>
    /// PUN's hidden behaviour (created on first use, kept across scene loads): each frame it dispatches
    /// the messages waiting in the client's incoming queue, which runs the callbacks on the main thread.
    /// </summary>
    public class PhotonHandler : MonoBehaviour
    {
        private static PhotonHandler instance;

        internal static void Ensure()
        {
            if (instance != null) return;
            var go = new GameObject("PhotonMono");
            go.hideFlags = HideFlags.HideInHierarchy;
            DontDestroyOnLoad(go);
            instance = go.AddComponent<PhotonHandler>();
        }

        protected void Update() => Dispatch();

        /// <summary>
        /// The view update runs every frame. PUN's handler runs it only while the message queue
        /// runs and once per serialization interval.
        /// </summary>
        protected void LateUpdate() => PhotonNetwork.RunViewUpdate();

        /// <summary>
        /// Dispatches what was waiting when the call began (an answer to a request made during the
        /// dispatch arrives in the next frame), while the message queue runs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void Dispatch()
        {
            LoadBalancingClient client = PhotonNetwork.NetworkingClient;
            if (client == null) return;
            LoadBalancingPeer peer = client.LoadBalancingPeer;
            int waiting = peer.QueuedIncomingCommands;
            bool more = true;
            while (PhotonNetwork.IsMessageQueueRunning && more && waiting-- > 0)
            {
                try { more = peer.DispatchIncomingCommands(); }
                catch (System.Exception e) { Debug.LogException(e); }
            }
        }
    }
}
