// Stand-in for Photon Realtime's room and player (Photon.Realtime.Room, RoomInfo, Player): the client's
// copy of a room of the local service and of its players. Setting properties in an offline room stores
// them at once; in a hosted room the service stores them and its echo updates this copy. Both report the
// change through OnRoomPropertiesUpdate/OnPlayerPropertiesUpdate.
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    public class RoomInfo
    {
        public bool RemovedFromList;
        protected internal int maxPlayers;
        protected internal int emptyRoomTtl;
        protected internal int playerTtl;
        protected internal string[] expectedUsers;
        protected internal bool isOpen = true;
        protected internal bool isVisible = true;
        protected internal bool autoCleanUp = true;
        protected internal string name;
        protected internal int masterClientId;
        protected internal string[] propertiesListedInLobby;
        private readonly Hashtable customProperties = new Hashtable();

        protected internal RoomInfo(string roomName, Hashtable roomProperties)
        {
            name = roomName;
            InternalCacheProperties(roomProperties);
        }

        public Hashtable CustomProperties => customProperties;
        public string Name => name;
        public int PlayerCount { get; private set; }
        public int MaxPlayers => maxPlayers;
        public bool IsOpen => isOpen;
        public bool IsVisible => isVisible;

        /// <summary>Takes in well-known (byte) and custom (string) properties; null values delete.</summary>
        protected internal virtual void InternalCacheProperties(Hashtable propertiesToCache)
        {
            if (propertiesToCache == null || propertiesToCache.Count == 0 || customProperties.Equals(propertiesToCache)) return;
            if (propertiesToCache[GamePropertyKey.Removed] is bool removed) RemovedFromList = removed;
            if (propertiesToCache[GamePropertyKey.MaxPlayers] is object mp) maxPlayers = System.Convert.ToInt32(mp);
            if (propertiesToCache[GamePropertyKey.IsOpen] is bool open) isOpen = open;
            if (propertiesToCache[GamePropertyKey.IsVisible] is bool visible) isVisible = visible;
            if (propertiesToCache[GamePropertyKey.PlayerCount] is object pc) PlayerCount = System.Convert.ToInt32(pc);
            if (propertiesToCache[GamePropertyKey.CleanupCacheOnLeave] is bool cleanup) autoCleanUp = cleanup;
            if (propertiesToCache[GamePropertyKey.MasterClientId] is int master) masterClientId = master;
            if (propertiesToCache[GamePropertyKey.PropsListedInLobby] is string[] listed) propertiesListedInLobby = listed;
            if (propertiesToCache.ContainsKey(GamePropertyKey.ExpectedUsers)) expectedUsers = (string[])propertiesToCache[GamePropertyKey.ExpectedUsers];
            if (propertiesToCache[GamePropertyKey.EmptyRoomTtl] is int ertl) emptyRoomTtl = ertl;
            if (propertiesToCache[GamePropertyKey.PlayerTtl] is int pttl) playerTtl = pttl;
            customProperties.MergeStringKeys(propertiesToCache);
            customProperties.StripKeysWithNullValues();
        }

        public override bool Equals(object other) => other is RoomInfo o && Name.Equals(o.name);

        public override int GetHashCode() => name.GetHashCode();

        public override string ToString() =>
            $"Room: '{name}' {(isVisible ? "visible" : "hidden")},{(isOpen ? "open" : "closed")} {maxPlayers} players.";

        public string ToStringFull() => ToString() + " customProps: " + customProperties.ToStringFull();
    }

    public class Room : RoomInfo
    {
        private readonly Dictionary<int, Player> players = new Dictionary<int, Player>();

        public Room(string roomName, RoomOptions options, bool isOffline = false) : base(roomName, options?.CustomRoomProperties)
        {
            if (options != null)
            {
                isVisible = options.IsVisible;
                isOpen = options.IsOpen;
                maxPlayers = options.MaxPlayers;
                propertiesListedInLobby = options.CustomRoomPropertiesForLobby;
                playerTtl = options.PlayerTtl;
                emptyRoomTtl = options.EmptyRoomTtl;
                autoCleanUp = options.CleanupCacheOnLeave;
                BroadcastPropertiesChangeToAll = options.BroadcastPropsChangeToAll;
                PublishUserId = options.PublishUserId;
                DeleteNullProperties = options.DeleteNullProperties;
                SuppressRoomEvents = options.SuppressRoomEvents;
            }
            IsOffline = isOffline;
        }

        public LoadBalancingClient LoadBalancingClient { get; set; }
        public new string Name { get { return name; } internal set { name = value; } }
        public bool IsOffline { get; private set; }
        public bool BroadcastPropertiesChangeToAll { get; private set; } = true;
        public bool SuppressRoomEvents { get; private set; }
        public bool? SuppressPlayerInfo { get; private set; }
        public bool PublishUserId { get; private set; }
        public bool DeleteNullProperties { get; private set; }
        public bool AutoCleanUp => autoCleanUp;
        public int MasterClientId => masterClientId;
        public string[] PropertiesListedInLobby => propertiesListedInLobby;
        public string[] ExpectedUsers => expectedUsers;
        public Dictionary<int, Player> Players => players;
        public new int PlayerCount => players.Count;

        public new bool IsOpen
        {
            get { return isOpen; }
            set
            {
                if (value != isOpen && !IsOffline) LoadBalancingClient?.OpSetPropertiesOfRoom(new Hashtable { { GamePropertyKey.IsOpen, value } });
                isOpen = value;
            }
        }

        public new bool IsVisible
        {
            get { return isVisible; }
            set
            {
                if (value != isVisible && !IsOffline) LoadBalancingClient?.OpSetPropertiesOfRoom(new Hashtable { { GamePropertyKey.IsVisible, value } });
                isVisible = value;
            }
        }

        public new int MaxPlayers
        {
            get { return maxPlayers; }
            set
            {
                if (value < 0) value = 0;
                if (value != maxPlayers && !IsOffline) LoadBalancingClient?.OpSetPropertiesOfRoom(new Hashtable { { GamePropertyKey.MaxPlayers, value } });
                maxPlayers = value;
            }
        }

        public int PlayerTtl
        {
            get { return playerTtl; }
            set
            {
                if (value != playerTtl && !IsOffline) LoadBalancingClient?.OpSetPropertiesOfRoom(new Hashtable { { GamePropertyKey.PlayerTtl, value } });
                playerTtl = value;
            }
        }

        public int EmptyRoomTtl
        {
            get { return emptyRoomTtl; }
            set
            {
                if (value != emptyRoomTtl && !IsOffline) LoadBalancingClient?.OpSetPropertiesOfRoom(new Hashtable { { GamePropertyKey.EmptyRoomTtl, value } });
                emptyRoomTtl = value;
            }
        }

        /// <summary>
        /// Sets custom room properties (string keys; null values delete). With expectedProperties the
        /// service only applies them while the room holds those values. Offline they are stored at once;
        /// in a hosted room they are stored when the service's echo arrives. Either way
        /// OnRoomPropertiesUpdate reports them.
        /// </summary>
        public virtual bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedProperties = null, WebFlags webFlags = null)
        {
            if (propertiesToSet == null || propertiesToSet.Count == 0) return false;
            Hashtable customProps = propertiesToSet.StripToStringKeys();
            if (IsOffline)
            {
                if (customProps.Count == 0) return false;
                CustomProperties.Merge(customProps);
                CustomProperties.StripKeysWithNullValues();
                LoadBalancingClient?.QueueRoomPropertiesUpdate(customProps);
                return true;
            }
            return LoadBalancingClient != null && LoadBalancingClient.OpSetPropertiesOfRoom(customProps, expectedProperties, webFlags);
        }

        public bool SetPropertiesListedInLobby(string[] lobbyProps)
        {
            if (IsOffline) { propertiesListedInLobby = lobbyProps; return true; }
            return LoadBalancingClient != null && LoadBalancingClient.OpSetPropertiesOfRoom(new Hashtable { { GamePropertyKey.PropsListedInLobby, lobbyProps } });
        }

        public bool SetMasterClient(Player masterClientPlayer)
        {
            if (IsOffline || masterClientPlayer == null || !players.ContainsKey(masterClientPlayer.ActorNumber)) return false;
            var newProps = new Hashtable { { GamePropertyKey.MasterClientId, masterClientPlayer.ActorNumber } };
            var prevProps = new Hashtable { { GamePropertyKey.MasterClientId, MasterClientId } };
            return LoadBalancingClient != null && LoadBalancingClient.OpSetPropertiesOfRoom(newProps, prevProps);
        }

        public virtual bool AddPlayer(Player player)
        {
            if (players.ContainsKey(player.ActorNumber)) return false;
            StorePlayer(player);
            return true;
        }

        public virtual Player StorePlayer(Player player)
        {
            players[player.ActorNumber] = player;
            player.RoomReference = this;
            if (masterClientId == 0) masterClientId = player.ActorNumber;
            return player;
        }

        protected internal virtual void RemovePlayer(Player player)
        {
            players.Remove(player.ActorNumber);
            player.RoomReference = null;
        }

        public virtual Player GetPlayer(int id, bool findMaster = false)
        {
            int actorNumber = findMaster && id == 0 ? masterClientId : id;
            return players.TryGetValue(actorNumber, out Player result) ? result : null;
        }

        public bool ClearExpectedUsers()
        {
            if (expectedUsers == null || expectedUsers.Length == 0) return false;
            if (IsOffline) { expectedUsers = null; return true; }
            return LoadBalancingClient != null && LoadBalancingClient.OpSetPropertiesOfRoom(
                new Hashtable { { GamePropertyKey.ExpectedUsers, new string[0] } },
                new Hashtable { { GamePropertyKey.ExpectedUsers, expectedUsers } });
        }

        public override string ToString() =>
            $"Room: '{name}' {(isVisible ? "visible" : "hidden")},{(isOpen ? "open" : "closed")} {maxPlayers} players. {PlayerCount} in room.";
    }

    public class Player
    {
        private int actorNumber = -1;
        private string nickName = string.Empty;

        public readonly bool IsLocal;

        protected internal Player(string nickName, int actorNumber, bool isLocal) : this(nickName, actorNumber, isLocal, null) { }

        protected internal Player(string nickName, int actorNumber, bool isLocal, Hashtable playerProperties)
        {
            IsLocal = isLocal;
            this.actorNumber = actorNumber;
            NickName = nickName;
            CustomProperties = new Hashtable();
            InternalCacheProperties(playerProperties);
        }

        protected internal Room RoomReference { get; set; }
        public int ActorNumber => actorNumber;
        public bool HasRejoined { get; internal set; }
        public string UserId { get; internal set; }
        public bool IsInactive { get; protected internal set; }
        public Hashtable CustomProperties { get; set; }
        public object TagObject { get; set; }

        public string NickName
        {
            get { return nickName; }
            set
            {
                if (!string.IsNullOrEmpty(nickName) && nickName.Equals(value)) return;
                nickName = value;
                if (IsLocal) SetPlayerNameProperty();
            }
        }

        public bool IsMasterClient => RoomReference != null && ActorNumber == RoomReference.MasterClientId;

        internal void ChangeLocalID(int newID)
        {
            if (IsLocal) actorNumber = newID;
        }

        public Player Get(int id) => RoomReference?.GetPlayer(id);

        public Player GetNext() => GetNextFor(ActorNumber);

        public Player GetNextFor(Player currentPlayer) => currentPlayer == null ? null : GetNextFor(currentPlayer.ActorNumber);

        public Player GetNextFor(int currentPlayerId)
        {
            if (RoomReference == null || RoomReference.Players.Count < 2) return null;
            var ordered = RoomReference.Players.Keys.OrderBy(k => k).ToList();
            int next = ordered.FirstOrDefault(k => k > currentPlayerId);
            return RoomReference.Players[next != 0 ? next : ordered[0]];
        }

        /// <summary>Takes in the player's name, user id and custom (string) properties; null values delete.</summary>
        protected internal virtual void InternalCacheProperties(Hashtable properties)
        {
            if (properties == null || properties.Count == 0 || CustomProperties.Equals(properties)) return;
            if (properties.ContainsKey(ActorProperties.PlayerName))
            {
                string nameInServersProperties = (string)properties[ActorProperties.PlayerName];
                if (nameInServersProperties != null)
                {
                    if (IsLocal)
                    {
                        if (!nameInServersProperties.Equals(nickName)) SetPlayerNameProperty();
                    }
                    else NickName = nameInServersProperties;
                }
            }
            if (properties.ContainsKey(ActorProperties.UserId)) UserId = (string)properties[ActorProperties.UserId];
            if (properties.ContainsKey(ActorProperties.IsInactive)) IsInactive = (bool)properties[ActorProperties.IsInactive];
            CustomProperties.MergeStringKeys(properties);
            CustomProperties.StripKeysWithNullValues();
        }

        /// <summary>
        /// Sets custom player properties (string keys; null values delete). Outside a room they are kept
        /// locally; in an offline room they are stored at once; in a hosted room when the service's echo
        /// arrives. In a room, OnPlayerPropertiesUpdate reports them.
        /// </summary>
        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedValues = null, WebFlags webFlags = null)
        {
            if (propertiesToSet == null || propertiesToSet.Count == 0) return false;
            Hashtable customProps = propertiesToSet.StripToStringKeys();
            if (RoomReference == null || RoomReference.IsOffline)
            {
                if (customProps.Count == 0) return false;
                CustomProperties.Merge(customProps);
                CustomProperties.StripKeysWithNullValues();
                RoomReference?.LoadBalancingClient?.QueuePlayerPropertiesUpdate(this, customProps);
                return true;
            }
            LoadBalancingClient client = RoomReference.LoadBalancingClient;
            return client != null && client.OpSetPropertiesOfActor(actorNumber, customProps, expectedValues, webFlags);
        }

        private bool SetPlayerNameProperty()
        {
            if (RoomReference != null && !RoomReference.IsOffline && RoomReference.LoadBalancingClient != null)
                return RoomReference.LoadBalancingClient.OpSetPropertiesOfActor(actorNumber, new Hashtable { { ActorProperties.PlayerName, nickName } });
            return false;
        }

        public override string ToString() => $"#{ActorNumber:00} '{NickName}'";

        public string ToStringFull() => $"#{ActorNumber:00} '{NickName}'{(IsInactive ? " (inactive)" : "")} {CustomProperties.ToStringFull()}";

        public override bool Equals(object p) => p is Player pp && GetHashCode() == pp.GetHashCode();

        public override int GetHashCode() => ActorNumber;
    }
}
