using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Hashtable = ExitGames.Client.Photon.Hashtable;
using LorviNex.Net;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using UnityEngine;

namespace LorviNex.Online
{
    /// <summary>
    /// The server's lobby list. Guests: the public list (<see cref="List"/>), a lobby by its join
    /// code (<see cref="ByCode"/>), the join itself with the map grant (<see cref="Join"/>), and the
    /// report of a room that is gone. Host: while the lobby is open (<see cref="Register"/> by the
    /// lobby host, <see cref="Unregister"/> when it closes) the room is kept in the list with a
    /// heartbeat, well inside the server's time-to-live; each answer brings the lobby id, the join
    /// code and the map grants, which go into the room (pmf.lid, pmf.grant) for the guests.
    /// Main thread.
    /// </summary>
    internal static class LobbyRegistry
    {
        /// <summary>Seconds between two heartbeats unless the server asks for less.</summary>
        private const float HeartbeatSeconds = 30f;

        private static LobbySettings _settings;
        private static MapRef _map;
        private static bool _open;
        private static bool _dirty;
        private static bool _running;
        private static float _lastOk = -1f;
        private static float _lastSent = -1f;
        private static float _ttl = 90f;
        private static string _lobbyId = "";
        private static string _grant = "";
        private static List<string> _refused = new List<string>();

        /// <summary>
        /// The lobby this room is listed under: the host's own registration; for a guest the id the
        /// host put into the room (pmf.lid); "" when there is none.
        /// </summary>
        internal static string LobbyId => _lobbyId.Length > 0 ? _lobbyId : SessionState.InRoom ? SessionState.Room.Lid ?? "" : "";

        /// <summary>The code players type to find the host's lobby (from the server).</summary>
        internal static string JoinCode { get; private set; } = "";

        /// <summary>The host's lobby is in the list: registered and confirmed within the time-to-live.</summary>
        internal static bool Registered => _lobbyId.Length > 0 && _lastOk >= 0f && SecondsSinceOk < _ttl;

        /// <summary>Why the last registration or heartbeat failed; null after a successful one.</summary>
        internal static ApiError LastError { get; private set; }

        /// <summary>Seconds since the server last confirmed the host's lobby; -1 when it never did.</summary>
        internal static double SecondsSinceOk => _lastOk < 0f ? -1d : Time.realtimeSinceStartup - _lastOk;

        // ------------------------------------------------------------------ host

        /// <summary>
        /// Opens the host's lobby in the list, or updates it after a change of settings or map:
        /// the next heartbeat goes out at once. <paramref name="map"/> is the published revision of
        /// the room's map (null while there is none); an expedition lobby is described from
        /// <see cref="ExpeditionLobby.Hosted"/>.
        /// </summary>
        internal static void Register(LobbySettings settings, MapRef map)
        {
            _settings = settings;
            _map = map;
            _open = true;
            _dirty = true;
            if (!_running && OnlineRunner.Run(Heartbeat()) != null) _running = true;
        }

        /// <summary>Takes the host's lobby out of the list.</summary>
        internal static void Unregister()
        {
            _open = false;
            string lid = _lobbyId;
            Forget();
            if (lid.Length > 0) OnlineRunner.Run(Remove(lid));
        }

        /// <summary>Something the list shows changed (players, bans, state): send it now.</summary>
        internal static void HostChanged()
        {
            if (_open) _dirty = true;
        }

        /// <summary>
        /// The room's map changed and its grant was taken out of the room: the next heartbeat asks
        /// for the new map's grant and puts it into the room again.
        /// </summary>
        internal static void ForgetGrant()
        {
            _grant = "";
            if (_open) _dirty = true;
        }

        /// <summary>The first biome of the hosted expedition the server refused to grant (not in the workshop), else null.</summary>
        internal static string RefusedBiome() => _refused.Count > 0 ? _refused[0] : null;

        /// <summary>The key of a grant "&lt;id&gt;#&lt;rev&gt;.&lt;signature&gt;": the part before the last '.'.</summary>
        internal static string GrantKey(string grant)
        {
            if (string.IsNullOrEmpty(grant)) return "";
            int dot = grant.LastIndexOf('.');
            return dot > 0 ? grant.Substring(0, dot) : grant;
        }

        /// <summary>One line on the state of the host's registration.</summary>
        internal static string StatusText()
        {
            if (!_open && _lobbyId.Length == 0)
                return LastError != null ? Loc.Tr("Nicht angemeldet: ", "Not registered: ") + PmfApi.Text(LastError)
                                         : Loc.Tr("nicht angemeldet", "not registered");
            if (LastError != null) return Loc.Tr("Anmeldung fehlgeschlagen: ", "Registration failed: ") + PmfApi.Text(LastError);
            if (_lobbyId.Length == 0) return Loc.Tr("wird angemeldet …", "registering …");
            int age = (int)Math.Max(0d, SecondsSinceOk);
            return Loc.Tr($"angemeldet (Code {JoinCode}) · vor {age} s bestätigt", $"registered (code {JoinCode}) · confirmed {age} s ago");
        }

        private static void Forget()
        {
            _lobbyId = "";
            JoinCode = "";
            _grant = "";
            _refused = new List<string>();
            _lastOk = -1f;
        }

        private static IEnumerator Heartbeat()
        {
            try
            {
                while (_open)
                {
                    // The lobby lives as long as the room: leaving it closes the lobby. Before the
                    // room is there, the registration waits for it.
                    if (!PhotonNetwork.InRoom)
                    {
                        if (_lobbyId.Length > 0) { Unregister(); yield break; }
                        yield return new WaitForSecondsRealtime(1f);
                        continue;
                    }
                    float now = Time.realtimeSinceStartup;
                    bool due = _dirty || _lastSent < 0f || now - _lastSent >= Mathf.Min(HeartbeatSeconds, _ttl / 3f);
                    // Only the master client speaks for the room; after a host change the new
                    // master registers its own lobby.
                    if (due && PhotonNetwork.IsMasterClient)
                    {
                        _dirty = false;
                        _lastSent = now;
                        yield return Send();
                    }
                    else yield return new WaitForSecondsRealtime(1f);
                }
            }
            finally { _running = false; }
        }

        private static IEnumerator Send()
        {
            string lid = _lobbyId;
            JObject reply = null;
            ApiError err = null;
            JObject body = Body();
            if (lid.Length == 0)
                yield return PmfApi.Send<JObject>("POST", "/lobbies", body, r => reply = r, e => err = e, session: true);
            else
                yield return PmfApi.Send<JObject>("PUT", "/lobbies/" + Uri.EscapeDataString(lid), body, r => reply = r, e => err = e, session: true);
            if (!_open) yield break;
            if (err != null)
            {
                LastError = err;
                // Gone at the server (expired or another host): register again right away.
                if (err.Code == "lobby_expired" || err.Code == "not_owner") { Forget(); _dirty = true; }
                Plugin.Log.LogWarning("[Forge/Lobby] Lobby-Liste: " + (lid.Length == 0 ? "Anmelden" : "Lebenszeichen") + " fehlgeschlagen: " + err);
                yield break;
            }
            string newId = reply?.Value<string>("lobbyId") ?? "";
            if (newId.Length == 0) { LastError = new ApiError { Status = 200, Code = "bad_response", Message = "no lobbyId" }; yield break; }
            bool first = _lobbyId != newId;
            _lobbyId = newId;
            JoinCode = reply.Value<string>("joinCode") ?? "";
            int ttl = reply.Value<int?>("ttlSec") ?? 0;
            if (ttl > 0) _ttl = ttl;
            _refused = (reply["refused"] as JArray)?.Select(t => t.ToString()).Where(s => s.Length > 0).ToList() ?? new List<string>();
            _lastOk = Time.realtimeSinceStartup;
            LastError = null;
            if (first) Plugin.Log.LogInfo($"[Forge/Lobby] In der Lobby-Liste als {_lobbyId} (Code {JoinCode}).");

            // Guests need the lobby id (placement recording, join checks) and the grants (maps
            // that are not public) from the room.
            string grant = reply.Value<string>("grant") ?? "";
            var props = new Hashtable();
            if (SessionState.Room.Lid != _lobbyId) props[PmfKeys.Lid] = _lobbyId;
            if (grant != _grant || SessionState.Room.Grant != grant) props[PmfKeys.Grant] = grant;
            if (props.Count > 0 && PhotonNetwork.IsMasterClient && SessionState.SetRoom(props, null, "Lobby-Liste"))
                _grant = grant;
        }

        private static IEnumerator Remove(string lid)
        {
            ApiError err = null;
            yield return PmfApi.Send<JObject>("DELETE", "/lobbies/" + Uri.EscapeDataString(lid), null, _ => { }, e => err = e, session: true);
            if (err != null && err.Code != "lobby_expired") Plugin.Log.LogWarning("[Forge/Lobby] Lobby " + lid + " abmelden: " + err);
            else Plugin.Log.LogInfo("[Forge/Lobby] Lobby " + lid + " aus der Liste genommen.");
        }

        /// <summary>The lobby as the list shows it, from the settings, the room and its players.</summary>
        private static JObject Body()
        {
            var s = _settings ?? new LobbySettings();
            var room = PhotonNetwork.CurrentRoom;
            var snap = SessionState.Room;
            var players = PhotonNetwork.PlayerList;
            var body = new JObject
            {
                ["room"] = room?.Name ?? "",
                ["name"] = s.Name.Length > 0 ? s.Name : PmfSession.PersonaName,
                ["region"] = PhotonNetwork.CloudRegion ?? "",
                ["visibility"] = s.Visibility == "pub" ? "public" : "private",
                ["state"] = StateOf(snap.Phase),
                ["players"] = players.Length,
                ["maxPlayers"] = s.MaxPlayers,
                ["playerNames"] = new JArray(players.Select(p => (object)(p.NickName ?? "")).ToArray()),
                ["lateJoin"] = s.LateJoin,
                ["forgeVersion"] = Plugin.Version,
                ["gameVersion"] = Application.version,
                ["bans"] = JArray.FromObject(LobbyBans.RegistryBody()),
            };
            if (_lobbyId.Length > 0) body["lobbyId"] = _lobbyId;

            var exp = ExpeditionLobby.Hosted;
            if (exp != null && exp.Cid == snap.Cid)
            {
                body["map"] = new JObject
                {
                    ["type"] = "expedition", ["id"] = ServerId(exp.Id), ["title"] = exp.Title, ["cid"] = exp.Cid, ["stages"] = exp.Stages,
                };
                body["biomes"] = new JArray(exp.Biomes.Select(b => (object)new JObject { ["id"] = b.Id }).ToArray());
            }
            else if (_map != null)
            {
                body["map"] = new JObject
                {
                    ["type"] = _map.Kind, ["id"] = ServerId(_map.Id), ["rev"] = _map.Rev, ["cid"] = _map.Cid, ["pkg"] = _map.Pkg,
                    ["title"] = _map.Title, ["size"] = _map.Size, ["stages"] = _map.Stages,
                };
                body["biomes"] = new JArray();
            }
            return body;
        }

        private static string StateOf(SessionPhase phase)
        {
            switch (phase)
            {
                case SessionPhase.Loading: return "loading";
                case SessionPhase.Running: return "running";
                case SessionPhase.Ended: return "ended";
                default: return "lobby";
            }
        }

        /// <summary>
        /// An id as the server accepts it: lower case, only a–z, 0–9, '_' and '-', no leading '_' or
        /// '-', at most 48 characters and at least 3 (short ids are filled up from "exp").
        /// </summary>
        private static string ServerId(string id)
        {
            var sb = new StringBuilder();
            foreach (char ch in (id ?? "").ToLowerInvariant())
                sb.Append((ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch == '_' || ch == '-' ? ch : '_');
            string s = sb.ToString().TrimStart('_', '-');
            if (s.Length > 48) s = s.Substring(0, 48);
            if (s.Length >= 3) return s;
            return (s + "exp").Substring(0, Math.Max(3, s.Length));
        }

        // ------------------------------------------------------------------ guests

        private static string VersionQuery() =>
            "forgeVersion=" + Uri.EscapeDataString(Plugin.Version) + "&gameVersion=" + Uri.EscapeDataString(Application.version ?? "");

        /// <summary>The public lobbies, compatibility judged against this client's versions. Coroutine.</summary>
        internal static IEnumerator List(Action<List<LobbyInfo>> ok, Action<ApiError> fail)
        {
            JObject body = null;
            ApiError err = null;
            yield return PmfApi.Get<JObject>("/lobbies?" + VersionQuery(), r => body = r, e => err = e);
            if (err != null) { fail?.Invoke(err); yield break; }
            var list = new List<LobbyInfo>();
            foreach (var o in (body?["lobbies"] as JArray ?? new JArray()).OfType<JObject>())
                list.Add(Info(o));
            ok?.Invoke(list);
        }

        /// <summary>The lobby behind a join code (private ones too); an unknown code fails with not_found. Coroutine.</summary>
        internal static IEnumerator ByCode(string code, Action<LobbyInfo> ok, Action<ApiError> fail)
        {
            JObject body = null;
            ApiError err = null;
            yield return PmfApi.Get<JObject>("/lobbies/code/" + Uri.EscapeDataString((code ?? "").Trim()) + "?" + VersionQuery(),
                                             r => body = r, e => err = e);
            if (err != null) { fail?.Invoke(err); yield break; }
            ok?.Invoke(body == null ? null : Info(body));
        }

        /// <summary>
        /// Asks to join lobby <paramref name="lobbyId"/> (with the join code of a private one):
        /// <paramref name="ok"/> gets the Photon room, its region and the map with the grant to
        /// download it; bans, a wrong code or a full lobby fail. Coroutine.
        /// </summary>
        internal static IEnumerator Join(string lobbyId, string code, Action<string, string, MapRef> ok, Action<ApiError> fail)
        {
            JObject body = null;
            ApiError err = null;
            var req = new JObject();
            if (!string.IsNullOrEmpty(code)) req["code"] = code.Trim();
            yield return PmfApi.Send<JObject>("POST", "/lobbies/" + Uri.EscapeDataString(lobbyId ?? "") + "/join", req,
                                              r => body = r, e => err = e, session: true);
            if (err != null) { fail?.Invoke(err); yield break; }
            if (body == null) { fail?.Invoke(new ApiError { Status = 200, Code = "bad_response", Message = "empty" }); yield break; }
            MapRef map = Map(body["map"] as JObject);
            if (map != null && map.Grant.Length == 0) map.Grant = body.Value<string>("grant") ?? "";
            ok?.Invoke(body.Value<string>("room") ?? "", body.Value<string>("region") ?? "", map);
        }

        /// <summary>Tells the server that a listed lobby's room is gone, so the list stops showing it. Coroutine.</summary>
        internal static IEnumerator ReportGone(string lobbyId)
        {
            if (string.IsNullOrEmpty(lobbyId)) yield break;
            ApiError err = null;
            yield return PmfApi.Send<JObject>("POST", "/lobbies/" + Uri.EscapeDataString(lobbyId) + "/gone", new JObject(),
                                              _ => { }, e => err = e, session: PmfSession.Valid);
            if (err != null) Plugin.Trace("[Forge/Lobby] Verschwundene Lobby " + lobbyId + " melden: " + err);
        }

        private static LobbyInfo Info(JObject o)
        {
            var host = o["host"] as JObject;
            return new LobbyInfo
            {
                LobbyId = o.Value<string>("lobbyId") ?? "",
                Name = o.Value<string>("name") ?? "",
                Map = Map(o["map"] as JObject),
                HostName = o.Value<string>("hostName") ?? host?.Value<string>("name") ?? "",
                Players = o.Value<int?>("players") ?? 0,
                MaxPlayers = o.Value<int?>("maxPlayers") ?? 0,
                Region = o.Value<string>("region") ?? "",
                HostPingMs = o.Value<int?>("hostPingMs") ?? 0,
                FriendlyFire = o.Value<bool?>("friendlyFire") ?? false,
                LateJoin = o.Value<bool?>("lateJoin") ?? true,
                State = o.Value<string>("state") ?? "",
                TeamMode = o.Value<string>("teamMode") ?? "",
                Compatible = o.Value<bool?>("compatible") ?? false,
                Downloadable = o.Value<bool?>("downloadable") ?? false,
                Visibility = o.Value<string>("visibility") ?? "",
                HasCode = o.Value<bool?>("hasCode") ?? false,
            };
        }

        private static MapRef Map(JObject m)
        {
            if (m == null) return null;
            return new MapRef
            {
                Kind = m.Value<string>("type") ?? "map",
                Id = m.Value<string>("id") ?? "",
                Rev = m.Value<int?>("rev") ?? 0,
                Cid = m.Value<string>("cid") ?? "",
                Pkg = m.Value<string>("pkg") ?? "",
                Title = m.Value<string>("title") ?? "",
                Size = m.Value<long?>("size") ?? 0,
                Stages = m.Value<int?>("stages") ?? 0,
                Visibility = m.Value<string>("visibility") ?? "public",
                Grant = m.Value<string>("grant") ?? "",
            };
        }
    }
}
