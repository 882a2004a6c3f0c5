// Stand-in for Photon Realtime's callback interfaces (Photon.Realtime.I*Callbacks, IOnEventCallback) and
// the client's lists of registered targets, which forward each call to every target.
using System.Collections.Generic;
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    public interface IConnectionCallbacks
    {
        void OnConnected();
        void OnConnectedToMaster();
        void OnDisconnected(DisconnectCause cause);
        void OnRegionListReceived(RegionHandler regionHandler);
        void OnCustomAuthenticationResponse(Dictionary<string, object> data);
        void OnCustomAuthenticationFailed(string debugMessage);
    }

    public interface ILobbyCallbacks
    {
        void OnJoinedLobby();
        void OnLeftLobby();
        void OnRoomListUpdate(List<RoomInfo> roomList);
        void OnLobbyStatisticsUpdate(List<TypedLobbyInfo> lobbyStatistics);
    }

    public interface IMatchmakingCallbacks
    {
        void OnFriendListUpdate(List<FriendInfo> friendList);
        void OnCreatedRoom();
        void OnCreateRoomFailed(short returnCode, string message);
        void OnJoinedRoom();
        void OnJoinRoomFailed(short returnCode, string message);
        void OnJoinRandomFailed(short returnCode, string message);
        void OnLeftRoom();
    }

    public interface IInRoomCallbacks
    {
        void OnPlayerEnteredRoom(Player newPlayer);
        void OnPlayerLeftRoom(Player otherPlayer);
        void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged);
        void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps);
        void OnMasterClientSwitched(Player newMasterClient);
    }

    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }

    public interface IWebRpcCallback
    {
        void OnWebRpcResponse(OperationResponse response);
    }

    public interface IErrorInfoCallback
    {
        void OnErrorInfo(ErrorInfo errorInfo);
    }

    // Each container first lets the client take in queued target changes, then calls a copy of its
    // list, so a target may register or leave during the call.

    public class ConnectionCallbacksContainer : List<IConnectionCallbacks>, IConnectionCallbacks
    {
        private readonly LoadBalancingClient client;

        public ConnectionCallbacksContainer(LoadBalancingClient client) { this.client = client; }

        private IConnectionCallbacks[] Targets() { client.UpdateCallbackTargets(); return ToArray(); }

        public void OnConnected() { foreach (var t in Targets()) t.OnConnected(); }
        public void OnConnectedToMaster() { foreach (var t in Targets()) t.OnConnectedToMaster(); }
        public void OnDisconnected(DisconnectCause cause) { foreach (var t in Targets()) t.OnDisconnected(cause); }
        public void OnRegionListReceived(RegionHandler regionHandler) { foreach (var t in Targets()) t.OnRegionListReceived(regionHandler); }
        public void OnCustomAuthenticationResponse(Dictionary<string, object> data) { foreach (var t in Targets()) t.OnCustomAuthenticationResponse(data); }
        public void OnCustomAuthenticationFailed(string debugMessage) { foreach (var t in Targets()) t.OnCustomAuthenticationFailed(debugMessage); }
    }

    public class MatchMakingCallbacksContainer : List<IMatchmakingCallbacks>, IMatchmakingCallbacks
    {
        private readonly LoadBalancingClient client;

        public MatchMakingCallbacksContainer(LoadBalancingClient client) { this.client = client; }

        private IMatchmakingCallbacks[] Targets() { client.UpdateCallbackTargets(); return ToArray(); }

        public void OnFriendListUpdate(List<FriendInfo> friendList) { foreach (var t in Targets()) t.OnFriendListUpdate(friendList); }
        public void OnCreatedRoom() { foreach (var t in Targets()) t.OnCreatedRoom(); }
        public void OnCreateRoomFailed(short returnCode, string message) { foreach (var t in Targets()) t.OnCreateRoomFailed(returnCode, message); }
        public void OnJoinedRoom() { foreach (var t in Targets()) t.OnJoinedRoom(); }
        public void OnJoinRoomFailed(short returnCode, string message) { foreach (var t in Targets()) t.OnJoinRoomFailed(returnCode, message); }
        public void OnJoinRandomFailed(short returnCode, string message) { foreach (var t in Targets()) t.OnJoinRandomFailed(returnCode, message); }
        public void OnLeftRoom() { foreach (var t in Targets()) t.OnLeftRoom(); }
    }

    public class InRoomCallbacksContainer : List<IInRoomCallbacks>, IInRoomCallbacks
    {
        private readonly LoadBalancingClient client;

        public InRoomCallbacksContainer(LoadBalancingClient client) { this.client = client; }

        private IInRoomCallbacks[] Targets() { client.UpdateCallbackTargets(); return ToArray(); }

        public void OnPlayerEnteredRoom(Player newPlayer) { foreach (var t in Targets()) t.OnPlayerEnteredRoom(newPlayer); }
        public void OnPlayerLeftRoom(Player otherPlayer) { foreach (var t in Targets()) t.OnPlayerLeftRoom(otherPlayer); }
        public void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged) { foreach (var t in Targets()) t.OnRoomPropertiesUpdate(propertiesThatChanged); }
        public void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps) { foreach (var t in Targets()) t.OnPlayerPropertiesUpdate(targetPlayer, changedProps); }
        public void OnMasterClientSwitched(Player newMasterClient) { foreach (var t in Targets()) t.OnMasterClientSwitched(newMasterClient); }
    }

    public class LobbyCallbacksContainer : List<ILobbyCallbacks>, ILobbyCallbacks
    {
        private readonly LoadBalancingClient client;

        public LobbyCallbacksContainer(LoadBalancingClient client) { this.client = client; }

        private ILobbyCallbacks[] Targets() { client.UpdateCallbackTargets(); return ToArray(); }

        public void OnJoinedLobby() { foreach (var t in Targets()) t.OnJoinedLobby(); }
        public void OnLeftLobby() { foreach (var t in Targets()) t.OnLeftLobby(); }
        public void OnRoomListUpdate(List<RoomInfo> roomList) { foreach (var t in Targets()) t.OnRoomListUpdate(roomList); }
        public void OnLobbyStatisticsUpdate(List<TypedLobbyInfo> lobbyStatistics) { foreach (var t in Targets()) t.OnLobbyStatisticsUpdate(lobbyStatistics); }
    }

    public class WebRpcCallbacksContainer : List<IWebRpcCallback>, IWebRpcCallback
    {
        private readonly LoadBalancingClient client;

        public WebRpcCallbacksContainer(LoadBalancingClient client) { this.client = client; }

        public void OnWebRpcResponse(OperationResponse response)
        {
            client.UpdateCallbackTargets();
            foreach (var t in ToArray()) t.OnWebRpcResponse(response);
        }
    }

    public class ErrorInfoCallbacksContainer : List<IErrorInfoCallback>, IErrorInfoCallback
    {
        private readonly LoadBalancingClient client;

        public ErrorInfoCallbacksContainer(LoadBalancingClient client) { this.client = client; }

        public void OnErrorInfo(ErrorInfo errorInfo)
        {
            client.UpdateCallbackTargets();
            foreach (var t in ToArray()) t.OnErrorInfo(errorInfo);
        }
    }
}
