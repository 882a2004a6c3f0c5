// Stand-in for the Photon cloud service (Photon Realtime's name, master and game servers): the rooms that
// this process itself hosts, kept in memory. It answers the client's operations the way the service does:
// creating and joining its own rooms, refusing unknown, closed or full rooms with the service's codes,
// storing properties (with expected-value checks) and echoing them, and routing events to the local actor.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace Photon.Realtime
{
    internal sealed class ServiceActor
    {
        public int Nr;
        public bool Inactive;
        public readonly Hashtable Props = new Hashtable();
    }

    internal sealed class ServiceRoom
    {
        public string Name;
        public bool IsOpen = true, IsVisible = true, CleanupCacheOnLeave = true, PublishUserId, Broadcast = true;
        public int MaxPlayers, PlayerTtl, EmptyRoomTtl, MasterClientId, NextActorNr = 1;
        public string[] LobbyProps, ExpectedUsers;
        public readonly Hashtable Custom = new Hashtable();
        public readonly Dictionary<int, ServiceActor> Actors = new Dictionary<int, ServiceActor>();
        public DateTime EmptySince = DateTime.MaxValue;

        public int ActiveCount => Actors.Values.Count(a => !a.Inactive);

        /// <summary>The room's properties as the service sends them: well-known (byte keys) and custom.</summary>
        public Hashtable GameProperties()
        {
            var h = new Hashtable
            {
                { GamePropertyKey.MaxPlayers, MaxPlayers }, { GamePropertyKey.IsOpen, IsOpen },
                { GamePropertyKey.IsVisible, IsVisible }, { GamePropertyKey.PlayerCount, ActiveCount },
                { GamePropertyKey.CleanupCacheOnLeave, CleanupCacheOnLeave }, { GamePropertyKey.MasterClientId, MasterClientId },
                { GamePropertyKey.PlayerTtl, PlayerTtl }, { GamePropertyKey.EmptyRoomTtl, EmptyRoomTtl },
            };
            if (LobbyProps != null) h[GamePropertyKey.PropsListedInLobby] = LobbyProps;
            if (ExpectedUsers != null) h[GamePropertyKey.ExpectedUsers] = ExpectedUsers;
            foreach (DictionaryEntry e in Custom) h[e.Key] = LocalService.Copy(e.Value);
            return h;
        }

        public object Current(object key)
        {
            if (key is byte b)
                switch (b)
                {
                    case GamePropertyKey.MaxPlayers: return MaxPlayers;
                    case GamePropertyKey.IsOpen: return IsOpen;
                    case GamePropertyKey.IsVisible: return IsVisible;
                    case GamePropertyKey.MasterClientId: return MasterClientId;
                    case GamePropertyKey.ExpectedUsers: return ExpectedUsers;
                    case GamePropertyKey.PlayerTtl: return PlayerTtl;
                    case GamePropertyKey.EmptyRoomTtl: return EmptyRoomTtl;
                    case GamePropertyKey.PropsListedInLobby: return LobbyProps;
                }
            return Custom[key];
        }

        public void Apply(Hashtable props)
        {
            foreach (DictionaryEntry e in props)
            {
                if (e.Key is byte b)
                {
                    switch (b)
                    {
                        case GamePropertyKey.MaxPlayers: MaxPlayers = Convert.ToInt32(e.Value); break;
                        case GamePropertyKey.IsOpen: IsOpen = (bool)e.Value; break;
                        case GamePropertyKey.IsVisible: IsVisible = (bool)e.Value; break;
                        case GamePropertyKey.MasterClientId: MasterClientId = (int)e.Value; break;
                        case GamePropertyKey.ExpectedUsers: ExpectedUsers = e.Value as string[]; break;
                        case GamePropertyKey.PlayerTtl: PlayerTtl = (int)e.Value; break;
                        case GamePropertyKey.EmptyRoomTtl: EmptyRoomTtl = (int)e.Value; break;
                        case GamePropertyKey.PropsListedInLobby: LobbyProps = e.Value as string[]; break;
                    }
                }
                else if (e.Value == null) Custom.Remove(e.Key);
                else Custom[e.Key] = LocalService.Copy(e.Value);
            }
        }
    }

    internal static class LocalService
    {
        /// <summary>The region this process's service answers for.</summary>
        internal const string Region = "local";

        private static readonly Dictionary<string, ServiceRoom> Rooms = new Dictionary<string, ServiceRoom>();

        internal static IEnumerable<ServiceRoom> OpenRooms()
        {
            Purge();
            return Rooms.Values.ToList();
        }

        private static void Purge()
        {
            foreach (var r in Rooms.Values.Where(r => r.ActiveCount == 0 && r.EmptySince != DateTime.MaxValue
                                                      && DateTime.UtcNow >= r.EmptySince.AddMilliseconds(Math.Max(0, r.EmptyRoomTtl))).ToList())
                Rooms.Remove(r.Name);
        }

        /// <summary>A copy as the wire would deliver it: tables and arrays are new, other values are shared.</summary>
        internal static object Copy(object value)
        {
            switch (value)
            {
                case Hashtable h:
                    var c = new Hashtable(h.Count);
                    foreach (DictionaryEntry e in h) c[e.Key] = Copy(e.Value);
                    return c;
                case Array a when a.Rank == 1:
                    var copy = (Array)a.Clone();
                    if (!a.GetType().GetElementType().IsValueType)
                        for (int i = 0; i < copy.Length; i++) copy.SetValue(Copy(copy.GetValue(i)), i);
                    return copy;
                default:
                    return value;
            }
        }

        internal static Hashtable CopyTable(Hashtable h) => h == null ? null : (Hashtable)Copy(h);

        private static OperationResponse Fail(byte op, int code, string message) =>
            new OperationResponse { OperationCode = op, ReturnCode = (short)code, DebugMessage = message };

        internal static OperationResponse Authenticate(LoadBalancingClient client)
        {
            var r = new OperationResponse { OperationCode = OperationCode.Authenticate };
            string userId = client.AuthValues?.UserId;
            r[ParameterCode.UserId] = string.IsNullOrEmpty(userId) ? Guid.NewGuid().ToString() : userId;
            return r;
        }

        /// <summary>Create, join or join-or-create: the room's state and the new actor, or the service's refusal.</summary>
        internal static OperationResponse Enter(byte op, EnterRoomParams p, Hashtable actorProps, bool mayCreate, bool mayJoin)
        {
            Purge();
            string name = p.RoomName;
            ServiceRoom room = null;
            if (!string.IsNullOrEmpty(name)) Rooms.TryGetValue(name, out room);
            bool created = false;
            if (room != null)
            {
                if (!mayJoin) return Fail(op, ErrorCode.GameIdAlreadyExists, "A game with the specified id already exist.");
                if (!room.IsOpen) return Fail(op, ErrorCode.GameClosed, "Game closed");
                if (room.MaxPlayers > 0 && room.ActiveCount >= room.MaxPlayers) return Fail(op, ErrorCode.GameFull, "Game full");
            }
            else
            {
                if (!mayCreate) return Fail(op, ErrorCode.GameDoesNotExist, "Game does not exist");
                RoomOptions o = p.RoomOptions ?? new RoomOptions();
                room = new ServiceRoom
                {
                    Name = string.IsNullOrEmpty(name) ? Guid.NewGuid().ToString() : name,
                    IsOpen = o.IsOpen, IsVisible = o.IsVisible, MaxPlayers = o.MaxPlayers, PlayerTtl = o.PlayerTtl,
                    EmptyRoomTtl = o.EmptyRoomTtl, CleanupCacheOnLeave = o.CleanupCacheOnLeave, PublishUserId = o.PublishUserId,
                    Broadcast = o.BroadcastPropsChangeToAll, LobbyProps = o.CustomRoomPropertiesForLobby, ExpectedUsers = p.ExpectedUsers,
                };
                if (o.CustomRoomProperties != null) room.Apply(o.CustomRoomProperties.StripToStringKeys());
                Rooms[room.Name] = room;
                created = true;
            }
            return Join(op, room, actorProps, created);
        }

        internal static OperationResponse JoinRandom(OpJoinRandomRoomParams p, Hashtable actorProps)
        {
            Purge();
            foreach (ServiceRoom room in Rooms.Values)
            {
                if (!room.IsOpen || !room.IsVisible || room.ActiveCount == 0) continue;
                if (room.MaxPlayers > 0 && room.ActiveCount >= room.MaxPlayers) continue;
                if (p?.ExpectedMaxPlayers > 0 && room.MaxPlayers != p.ExpectedMaxPlayers) continue;
                // Matching here compares against every custom room property. The Photon service
                // matches only on properties listed for the lobby, so a key missing from that list
                // matches here but not there.
                if (p?.ExpectedCustomRoomProperties != null && p.ExpectedCustomRoomProperties.Any(e => !Equals(room.Custom[e.Key], e.Value))) continue;
                return Join(OperationCode.JoinRandomGame, room, actorProps, false);
            }
            return Fail(OperationCode.JoinRandomGame, ErrorCode.NoRandomMatchFound, "No match found");
        }

        private static OperationResponse Join(byte op, ServiceRoom room, Hashtable actorProps, bool created)
        {
            // Each join here always adds a new actor with the next number. The service instead
            // refuses a user id that is already active in the room.
            var actor = new ServiceActor { Nr = room.NextActorNr++ };
            actor.Props.MergeFrom(CopyTable(actorProps));
            room.Actors[actor.Nr] = actor;
            room.EmptySince = DateTime.MaxValue;
            if (room.MasterClientId == 0 || !room.Actors.ContainsKey(room.MasterClientId) || room.Actors[room.MasterClientId].Inactive)
                room.MasterClientId = actor.Nr;
            var players = new Hashtable();
            foreach (ServiceActor a in room.Actors.Values) players[a.Nr] = CopyTable(a.Props);
            var r = new OperationResponse { OperationCode = op };
            r[ParameterCode.RoomName] = room.Name;
            r[ParameterCode.ActorNr] = actor.Nr;
            r[ParameterCode.GameProperties] = room.GameProperties();
            r[ParameterCode.PlayerProperties] = players;
            r[ParameterCode.ActorList] = room.Actors.Keys.ToArray();
            r[ParameterCode.Broadcast] = room.Broadcast;
            if (created) r[ParameterCode.CleanupCacheOnLeave] = room.CleanupCacheOnLeave;
            return r;
        }

        internal static OperationResponse Leave(string roomName, int actorNr, bool becomeInactive)
        {
            if (Rooms.TryGetValue(roomName ?? "", out ServiceRoom room) && room.Actors.TryGetValue(actorNr, out ServiceActor actor))
            {
                if (becomeInactive && room.PlayerTtl != 0) actor.Inactive = true;
                else room.Actors.Remove(actorNr);
                if (room.MasterClientId == actorNr)
                    room.MasterClientId = room.Actors.Values.Where(a => !a.Inactive).Select(a => a.Nr).DefaultIfEmpty(0).Min();
                if (room.ActiveCount == 0)
                {
                    if (room.EmptyRoomTtl > 0) room.EmptySince = DateTime.UtcNow;
                    else Rooms.Remove(roomName);
                }
            }
            return new OperationResponse { OperationCode = OperationCode.Leave };
        }

        /// <summary>
        /// Stores room (target 0) or actor properties if the expected values hold. Returns the echo event
        /// for the sender (null when the room does not broadcast changes or the check failed) and the response.
        /// </summary>
        internal static (EventData echo, OperationResponse response) SetProperties(string roomName, int senderNr, int targetNr, Hashtable props, Hashtable expected)
        {
            if (!Rooms.TryGetValue(roomName ?? "", out ServiceRoom room) || !room.Actors.ContainsKey(senderNr))
                return (null, Fail(OperationCode.SetProperties, ErrorCode.OperationNotAllowedInCurrentState, "Not in room"));
            ServiceActor target = null;
            if (targetNr != 0 && !room.Actors.TryGetValue(targetNr, out target))
                return (null, Fail(OperationCode.SetProperties, ErrorCode.InvalidOperation, "Actor " + targetNr + " not in room"));
            if (expected != null)
                foreach (DictionaryEntry e in expected)
                {
                    object current = target == null ? room.Current(e.Key) : target.Props[e.Key];
                    if (!ValueEquals(current, e.Value))
                        return (null, Fail(OperationCode.SetProperties, ErrorCode.InvalidOperation,
                            "CAS update failed: property='" + e.Key + "' has value='" + current + "'"));
                }
            if (target == null) room.Apply(props);
            else
                foreach (DictionaryEntry e in props)
                {
                    if (e.Value == null) target.Props.Remove(e.Key);
                    else target.Props[e.Key] = Copy(e.Value);
                }
            EventData echo = null;
            if (room.Broadcast)
            {
                echo = new EventData { Code = EventCode.PropertiesChanged };
                echo.Sender = senderNr;
                echo[ParameterCode.TargetActorNr] = targetNr;
                echo[ParameterCode.Properties] = CopyTable(props);
            }
            return (echo, new OperationResponse { OperationCode = OperationCode.SetProperties });
        }

        private static bool ValueEquals(object a, object b)
        {
            if (a is Array x && b is Array y)
                return x.Length == y.Length && x.Cast<object>().Zip(y.Cast<object>(), ValueEquals).All(v => v);
            if (a != null && b != null && a.GetType() != b.GetType() && a is IConvertible && b is IConvertible && !(a is string) && !(b is string))
            {
                try { return Convert.ToDouble(a).Equals(Convert.ToDouble(b)); }
                catch { return false; }
            }
            return Equals(a, b);
        }

        /// <summary>Whether an event raised by the sender reaches the sender itself.</summary>
        internal static bool ReachesSender(RaiseEventOptions options, int senderNr, int masterNr)
        {
            if (options.CachingOption == EventCaching.RemoveFromRoomCache || options.CachingOption == EventCaching.RemoveFromRoomCacheForActorsLeft)
                return false;
            if (options.TargetActors != null) return Array.IndexOf(options.TargetActors, senderNr) >= 0;
            return options.Receivers == ReceiverGroup.All || (options.Receivers == ReceiverGroup.MasterClient && masterNr == senderNr);
        }

        internal static List<RoomInfo> RoomList()
        {
            var list = new List<RoomInfo>();
            foreach (ServiceRoom r in OpenRooms())
                if (r.IsVisible && r.ActiveCount > 0)
                {
                    var props = new Hashtable { { GamePropertyKey.MaxPlayers, r.MaxPlayers }, { GamePropertyKey.IsOpen, r.IsOpen }, { GamePropertyKey.PlayerCount, r.ActiveCount } };
                    if (r.LobbyProps != null)
                        foreach (string key in r.LobbyProps)
                            if (r.Custom.ContainsKey(key)) props[key] = Copy(r.Custom[key]);
                    list.Add(new RoomInfo(r.Name, props));
                }
            return list;
        }
    }
}
