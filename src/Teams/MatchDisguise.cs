/*
 * Runs prop-hunt disguises across a Photon room. A hider aims at a map object, and the pick goes
 * to the master client, which checks it and keeps it in Mine. The master publishes all of Mine as
 * one room property, and every client decodes that property into Read. Each client then draws a
 * clone of the chosen object over every disguised character and hides the body. Runner drives
 * this: Update handles master publishing, room reading, local keys and the timed horns, and
 * LateUpdate calls Draw. Visible holds the drawn clones, which RayHit tests for seeker shots and
 * PlayTaunt uses as the horn source.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using LorviNex.Build;
using LorviNex.Build.Items;
using LorviNex.Format;
using LorviNex.Generation;
using LorviNex.Net;
using LorviNex.Npc;
using Photon.Pun;
using Photon.Realtime;

namespace LorviNex.Teams
{
    internal static class MatchDisguise
    {
        /// <summary>
        /// Kind codes sent as element 0 of the payload under TeamEvent; Handles recognises exactly
        /// these three and OnEvent dispatches on them.
        /// </summary>
        private const byte EvDisguise = 14;
        private const byte EvTaunt = 19;
        private const byte EvLock = 20;
        /// <summary>
        /// Photon event code shared by disguise, taunt and lock messages; the kind byte inside the
        /// payload tells them apart.
        /// </summary>
        private const byte TeamEvent = 176;

        /// <summary>
        /// Role numbers compared against MatchRoles.LocalRole and MatchRoles.RoleOf.
        /// </summary>
        private const int HiderRole = 0;
        private const int SeekerRole = 1;

        //Zielen: ein Objekt der Karte anschauen.
        private const float PickRange = 6f;
        /// <summary>
        /// Size limit in metres, checked only when the rules are unrestricted, both for picking and
        /// for the miss penalty; AllowedText quotes the same 3.5 m.
        /// </summary>
        private const float MaxExtent = 3.5f;

        /// <summary>
        /// Bound in Boot; while still null, Pressed and the *KeyName properties fall back to G, H,
        /// T and X.
        /// </summary>
        internal static ConfigEntry<Key> DisguiseKey;
        internal static ConfigEntry<Key> TauntKey;
        internal static ConfigEntry<Key> ThirdPersonKey;
        internal static ConfigEntry<Key> LockKey;
        /// <summary>
        /// Last room value that was decoded; ReadRoom compares by reference and skips work until
        /// the property object is replaced.
        /// </summary>
        private static object _readRef;
        /// <summary>
        /// Master-side authoritative table keyed by actor number; Table reads from it only while
        /// this client is master and Runner has seeded it.
        /// </summary>
        private static readonly Dictionary<int, Entry> Mine = new Dictionary<int, Entry>();
        /// <summary>
        /// Decoded copy of the published room property, rebuilt by ReadRoom on every client.
        /// </summary>
        private static readonly Dictionary<int, Entry> Read = new Dictionary<int, Entry>();
        /// <summary>
        /// Set once Runner has seeded Mine from Read after this client became master; cleared again
        /// when it is no longer master.
        /// </summary>
        private static bool _master;
        /// <summary>
        /// Raised whenever Mine changes; MasterTick publishes only when it is set, so an unchanged
        /// table costs no room update.
        /// </summary>
        private static bool _dirty;
        /// <summary>
        /// Unscaled time of the next MasterTick, so publishing happens at most every 0.25 s.
        /// </summary>
        private static float _nextTick;
        /// <summary>
        /// Run whose horn count is tracked; MinValue makes the first IntervalTick adopt the current
        /// count instead of honking for intervals that already passed.
        /// </summary>
        private static int _tauntRun = int.MinValue;
        /// <summary>
        /// Unscaled time at which the manual horn is usable again.
        /// </summary>
        private static float _tauntReadyAt;
        /// <summary>
        /// ShotMissed moves this 0.25 s ahead, so further misses inside that window cost nothing.
        /// </summary>
        private static float _missAt; // Fehlschuss-Strafe: Pause bis zum nächsten Strafschlag.
        /// <summary>
        /// Index of the last interval that already triggered the forced horn in the current run.
        /// </summary>
        private static int _tauntStep;
        /// <summary>
        /// Local wish for third person; ThirdPersonActive also requires LocalCan and an own entry.
        /// </summary>
        private static bool _thirdPerson;
        /// <summary>
        /// Disguise state of the previous frame, used by TrackOwnDisguise to act only on the start
        /// or end of a disguise.
        /// </summary>
        private static bool _wasDisguised;
        /// <summary>
        /// One block shared by all renderers; ApplyFlash clears and refills it before each
        /// SetPropertyBlock.
        /// </summary>
        private static readonly MaterialPropertyBlock FlashBlock = new MaterialPropertyBlock();
        /// <summary>
        /// Horn sound instances keyed by "sound|range", so a change of sound or range in the rules
        /// builds a new instance.
        /// </summary>
        private static readonly Dictionary<string, SFX_Instance> TauntSfx = new Dictionary<string, SFX_Instance>();

        /// <summary>
        /// One actor's disguise as stored in Mine, Read and the room property; MasterSet clamps
        /// Scale before storing.
        /// </summary>
        internal sealed class Entry
        {
            /// <summary>
            /// Key as passed to Label: a catalog name or a "model:" or "prim:" key.
            /// </summary>
            internal string Prefab;
            internal Vector3 Scale = Vector3.one;
            /// <summary>
            /// Yaw relative to the hider's look direction, as Request converts it; Pose adds the
            /// current look yaw back.
            /// </summary>
            internal float Yaw;
            internal int Index = -1; // Dekor-Instanz (solides Original); -1: aus dem Katalog.
            internal bool Locked; // Festgehalten: Standort und Blickrichtung frieren ein.
            /// <summary>
            /// World position and yaw of the clone at lock time; ReadRoom leaves them at zero for
            /// entries with fewer than 11 fields.
            /// </summary>
            internal Vector3 LockPos;
            internal float LockYaw;
        }

        // Eigene Verkleidung festhalten (LockKey): Standort und Blickrichtung frieren ein,
        // Bewegungs-Eingaben werden unterdrückt.
        internal static bool LocalLocked =>
            _localLocked && LocalCan && Of(PhotonNetwork.LocalPlayer.ActorNumber) != null;

        /// <summary>
        /// Falls back to "X" before Boot has bound the key.
        /// </summary>
        internal static string LockKeyName => LockKey == null ? "X" : LockKey.Value.ToString();
        /// <summary>
        /// Local lock wish; Request, TrackOwnDisguise and Reset clear it, and LocalLocked also
        /// requires LocalCan and an existing entry.
        /// </summary>
        private static bool _localLocked;
        /// <summary>
        /// Clone pose captured by SetLock and sent to the master; Pose uses these instead of the
        /// published entry for the own character.
        /// </summary>
        private static Vector3 _localLockPos;
        private static float _localLockYaw;

        // Blickrichtung des Charakters (flach); ohne Blickrichtung die Drehung des Transforms.
        private static float LookYaw(Character c)
        {
            // Atan2(x, z) yields the Unity yaw: a flat look of (1, 0) gives 90°, and (0, 1) gives
            // 0°.
            try
            {
                var flat = c.data.lookDirection_Flat;
                // A squared length below 1e-4 means a length under 0.01, which gives no usable
                // direction, so the transform's yaw is used instead; any exception yields 0.
                return flat.sqrMagnitude < 1e-4f
                    ? c.transform.eulerAngles.y
                    : Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg;
            }
            catch { return 0f; }
        }

        // ---------------------------------------------------------------
        // Dritte Person (nur eigene Zuschauer-Kamera)
        // ---------------------------------------------------------------

        private const float TpDistance = 4f;
        /// <summary>
        /// Also reused by TrackOwnDisguise as the 1.5 m horizontal drift that releases a lock.
        /// </summary>
        private const float TpLift = 1.5f;
        /// <summary>
        /// Pose of the offset camera from the last applied frame; TryPick aims from it while
        /// _tpViewFrame is at most 2 frames old.
        /// </summary>
        private static Vector3 _tpViewPos;
        private static Vector3 _tpViewFwd;
        /// <summary>
        /// Because this needs LocalCan and an own entry, third person stops at once when the
        /// disguise or the hider role ends, even if _thirdPerson is still set.
        /// </summary>
        internal static bool ThirdPersonActive => _thirdPerson && LocalCan
            && Of(PhotonNetwork.LocalPlayer.ActorNumber) != null;
        /// <summary>
        /// Sets only the wish flag; whether it takes effect still depends on ThirdPersonActive.
        /// </summary>
        internal static void SetThirdPerson(bool on) => _thirdPerson = on;

        [PmfPatch("teams")]
        [HarmonyPatch(typeof(CharacterInput), nameof(CharacterInput.Sample))]
        internal static class LockInputPatch
        {
            /// <summary>
            /// The postfix runs after CharacterInput.Sample has filled this frame's input, so the
            /// fields overwritten here replace what was sampled.
            /// </summary>
            [HarmonyPostfix]
            private static void Postfix(CharacterInput __instance)
            {
                try
                {
                    // The cheap flag is checked first; LocalLocked then re-checks hider status and
                    // the own entry.
                    if (!_localLocked || !LocalLocked) return;
                    var lc = Character.localCharacter;
                    // Only the local character's input instance is changed, so other characters'
                    // inputs stay as sampled.
                    if (lc == null || lc.input != __instance) return;
                    // Nur die Bewegung wird unterdrückt, das Umschauen bleibt.
                    __instance.movementInput = Vector2.zero;
                    // Both the "is" and "was" flags are cleared, so neither a held nor a fresh
                    // press of jump, sprint or crouch gets through.
                    __instance.jumpWasPressed = __instance.jumpIsPressed = false;
                    __instance.sprintIsPressed = __instance.sprintWasPressed =
                        __instance.sprintToggleIsPressed = __instance.sprintToggleWasPressed = false;
                    __instance.crouchIsPressed = __instance.crouchWasPressed =
                        __instance.crouchToggleWasPressed = false;
                }
                catch { }
            }
        }

        // DefaultExecutionOrder(32000): läuft NACH der Spieler-Kamera. Kollisionsschutz per
        // Spherecast: Kulisse wird respektiert, Spieler und Gegenstände werden ignoriert.
        [DefaultExecutionOrder(32000)]
        private sealed class ThirdPersonCam : MonoBehaviour
        {
            /// <summary>
            /// Shared buffer for the camera spherecast; SphereCastNonAlloc reports at most 16 hits.
            /// </summary>
            private static readonly RaycastHit[] Hits = new RaycastHit[16];
            private Camera _cam;
            private Vector3 _gamePos, _tpPos;
            private Quaternion _gameRot, _tpRot;
            private bool _applied;

            /// <summary>
            /// Hooks the render-pipeline callbacks so the third-person pose can be forced just
            /// before this camera renders and undone right after.
            /// </summary>
            private void OnEnable()
            {
                RenderPipelineManager.beginCameraRendering += Begin;
                RenderPipelineManager.endCameraRendering += End;
            }
            private void OnDisable()
            {
                RenderPipelineManager.beginCameraRendering -= Begin;
                RenderPipelineManager.endCameraRendering -= End;
            }

            /// <summary>
            /// Reads the pose the game camera set this frame, computes a pose behind and above it,
            /// and stores both. TrackOwnDisguise runs here every frame, even when third person is
            /// off.
            /// </summary>
            private void LateUpdate()
            {
                // Cleared first so Begin and End leave the camera alone on any frame that returns
                // early or throws.
                _applied = false;
                try
                {
                    MatchDisguise.TrackOwnDisguise();
                    if (!MatchDisguise.ThirdPersonActive || ForgeChat.Typing) return;
                    _cam = MainCamera.instance != null ? MainCamera.instance.cam : null;
                    if (_cam == null) return;
                    // The game's own pose is kept so End can restore it after rendering, and game
                    // camera code next frame starts from its own state.
                    _gamePos = _cam.transform.position;
                    _gameRot = _cam.transform.rotation;
                    var gameLook = _gamePos + Vector3.up * 0.25f;
                    // Places the camera 4 m behind and 1.5 m above a point 0.25 m over the game
                    // camera. Looking along +z from (0,2,0), gameLook is (0,2.25,0) and desired is
                    // (0,3.75,−4). The offset length stays between 2.5 and 5.5 m, so dividing by
                    // len is safe.
                    var desired = gameLook - _cam.transform.forward * TpDistance
                                + Vector3.up * TpLift;
                    var pivot = gameLook; // Kulisse zwischen Augen und Sichtpunkt drängt die Kamera
                    var dir = desired - pivot;
                    float len = dir.magnitude, blocked = len;
                    // A 0.25 m sphere is swept from the eye point toward the desired spot on all
                    // layers, ignoring triggers, to find scenery in between.
                    int n = Physics.SphereCastNonAlloc(pivot, 0.25f, dir / len, Hits, len, ~0,
                        QueryTriggerInteraction.Ignore);
                    for (int i = 0; i < n; i++)
                    {
                        var h = Hits[i];
                        if (h.collider == null) continue;
                        // Characters and items do not push the camera in; only scenery does.
                        if (h.collider.GetComponentInParent<Character>() != null) continue;
                        if (h.collider.GetComponentInParent<Item>() != null) continue;
                        // Distance 0 is what a sweep reports when it starts inside a collider, so
                        // those hits are skipped rather than collapsing the camera.
                        if (h.distance > 0f && h.distance < blocked) blocked = h.distance;
                    }
                    // Stops 0.1 m before the nearest blocker but never closer than 0.3 m to the
                    // pivot. A wall at 2.0 m gives 1.9 m, and a hit at 0.2 m gives 0.3 m.
                    _tpPos = pivot + (dir / len) * Mathf.Max(0.3f, blocked - 0.1f);
                    var fwd = _cam.transform.forward;
                    // Aims at a point 5 m ahead of the game camera and 0.9 m lower, so the view
                    // tilts down toward the ground in front.
                    var target = _gamePos + fwd * 5f - Vector3.up * 0.9f;
                    _tpRot = Quaternion.LookRotation((target - _tpPos).normalized, Vector3.up);
                    // The pose is also set here so anything reading the camera later this frame
                    // sees the third-person pose; Begin re-applies it in case it was changed
                    // before rendering.
                    _cam.transform.SetPositionAndRotation(_tpPos, _tpRot);
                    MatchDisguise._tpViewPos = _tpPos;
                    MatchDisguise._tpViewFwd = _tpRot * Vector3.forward;
                    // Frame stamp that TryPick uses to decide whether _tpViewPos is fresh.
                    MatchDisguise._tpViewFrame = Time.frameCount;
                    _applied = true;
                }
                catch { _applied = false; }
            }

            /// <summary>
            /// Applies only to the camera captured in LateUpdate, so other cameras rendering this
            /// frame are untouched.
            /// </summary>
            private void Begin(ScriptableRenderContext ctx, Camera cam)
            {
                if (_applied && cam == _cam && cam != null)
                    cam.transform.SetPositionAndRotation(_tpPos, _tpRot);
            }
            /// <summary>
            /// Puts back the game pose after rendering, so the game never sees the third-person
            /// offset as its own camera state.
            /// </summary>
            private void End(ScriptableRenderContext ctx, Camera cam)
            {
                if (_applied && cam == _cam && cam != null)
                    cam.transform.SetPositionAndRotation(_gamePos, _gameRot);
            }
        }
        /// <summary>
        /// Starts far enough in the past that TryPick's "at most 2 frames old" check fails until
        /// the camera has applied once.
        /// </summary>
        private static int _tpViewFrame = -10;
        /// <summary>
        /// True only in the "prophunt" mode while in a Photon room with the session running and the
        /// launch plan not in "edit" flight mode; any exception reads as inactive.
        /// </summary>
        internal static bool Active
        {
            get
            {
                try
                {
                    return TeamState.Config.Game is { Mode: "prophunt" }
                           && PhotonNetwork.InRoom
                           && SessionState.Room.Phase == SessionPhase.Running
                           && LorviNex.Launch.LaunchPlan.FlightMode != "edit";
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// Returns a fresh default DisguiseRules when none are configured or reading fails; callers
        /// keep the value in a local rather than calling this repeatedly.
        /// </summary>
        internal static DisguiseRules Rules
        {
            get
            {
                try { return TeamState.Config.Game?.DisguiseR ?? new DisguiseRules(); }
                catch { return new DisguiseRules(); }
            }
        }

        /// <summary>
        /// A client that has just become master keeps reading Read until Runner sets _master and
        /// seeds Mine, so the table never goes empty during the switch.
        /// </summary>
        private static Dictionary<int, Entry> Table =>
            PhotonNetwork.IsMasterClient && _master ? Mine : Read;

        /// <summary>
        /// Returns null for actors without a disguise; the rest of the code uses a null result as
        /// "not disguised".
        /// </summary>
        internal static Entry Of(int actor) =>
            Table.TryGetValue(actor, out var e) ? e : null;

        /// <summary>
        /// Returns −1 when the character, its view or its owner is missing, or when reading them
        /// throws.
        /// </summary>
        private static int ActorOf(Character c)
        {
            try { return c != null && c.photonView != null && c.photonView.Owner != null
                    ? c.photonView.Owner.ActorNumber : -1; }
            catch { return -1; }
        }

        // Der Charakter versteckt sich in einem Kartenobjekt.
        internal static bool Hides(Character c)
        {
            // Dead characters and an inactive mode never count as hiding, even if a table entry
            // remains.
            if (!Active || c == null || c.data == null || c.data.dead) return false;
            int actor = ActorOf(c);
            return actor >= 0 && Table.ContainsKey(actor);
        }

        /// <summary>
        /// Uses the same rule as Hides.
        /// </summary>
        internal static bool HidesName(Character c) => Hides(c);

        // ---------------------------------------------------------------
        // Spieler
        // ---------------------------------------------------------------

        internal static bool LocalCan
        {
            get
            {
                // Requires a live local character with the hider role, a started match and no
                // winner yet; LocalInput, SetLock and TryTaunt all depend on this.
                var c = Character.localCharacter;
                return Active && c != null && c.data != null && !c.data.dead
                    && MatchRoles.LocalRole == HiderRole
                    && StartCountdown.MatchStarted(SessionState.Room, out _)
                    && TeamState.Winner < 0;
            }
        }

        /// <summary>
        /// Fallback names match the default keys bound in Boot.
        /// </summary>
        internal static string KeyName => DisguiseKey == null ? "G" : DisguiseKey.Value.ToString();
        internal static string TauntKeyName => TauntKey == null ? "H" : TauntKey.Value.ToString();
        /// <summary>
        /// Clamped at 0, so callers can test it with "&gt; 0".
        /// </summary>
        internal static float TauntCooldownLeft =>
            Mathf.Max(0f, _tauntReadyAt - Time.unscaledTime);

        // Treffer-Rückmeldung: der Verwandelte blinkt kurz rot auf.
        internal static void Flash(Character c)
        {
            // Only stamps the time; ApplyFlash in Draw does the colouring. Actors without a drawn
            // clone are ignored.
            int actor = ActorOf(c);
            if (actor >= 0 && Visible.TryGetValue(actor, out var s)) s.FlashAt = Time.time;
        }

        private static void ApplyFlash(Shown s)
        {
            // The flash lasts 0.45 s with t fading from 1 to 0. At 0.225 s, t is 0.5, the colour
            // is halfway from white to red, and the emission is (1, 0.15, 0.1) × 1.25.
            float since = Time.time - s.FlashAt;
            bool flash = since >= 0f && since < 0.45f;
            // Renderers are touched only while flashing or on the one frame after, when the
            // Flashing flag is still set and the block is removed.
            if (!flash && !s.Flashing) return;
            s.Clone.GetComponentsInChildren<MeshRenderer>(RendBuf);
            foreach (var r in RendBuf)
            {
                // A null block drops the override, so the mesh returns to its own material
                // colours.
                if (!flash) { r.SetPropertyBlock(null); continue; }
                float t = 1f - since / 0.45f;
                FlashBlock.Clear();
                var col = Color.Lerp(Color.white, new Color(1f, 0.25f, 0.2f), t);
                // Both colour property names are set so shaders using either _BaseColor or _Color
                // pick up the tint.
                FlashBlock.SetColor("_BaseColor", col);
                FlashBlock.SetColor("_Color", col);
                FlashBlock.SetColor("_EmissionColor", new Color(1f, 0.15f, 0.1f) * (2.5f * t));
                r.SetPropertyBlock(FlashBlock);
            }
            s.Flashing = flash;
        }

        // Anzeigename eines Schlüssels: Workshop-Modelle mit Titel oder lesbarem Ersatz,
        // Grundformen als "Grundform …", sonst der normale Artikelname.
        internal static string Label(string key)
        {
            // Empty or null keys give an empty label.
            if (string.IsNullOrEmpty(key)) return "";
            if (key.StartsWith("model:", StringComparison.OrdinalIgnoreCase))
            {
                var modelKey = key.Substring("model:".Length);
                string title = null;
                // A failed lookup is ignored, and the readable fallback below is used instead.
                try { title = LorviNex.Airport.WorkshopAssets.Find(modelKey)?.Title; } catch { }
                if (!string.IsNullOrWhiteSpace(title)) return title;
                // Ersatz-Name: "streetlight_short_01" → "Streetlight short" (Nummer + Trenner weg,
                // erster Buchstabe groß).
                var pretty = System.Text.RegularExpressions.Regex.Replace(
                    modelKey, "_\\d+$", "").Replace('_', ' ').Trim();
                // If stripping leaves nothing, as with a key like "_12", the raw model key is
                // returned.
                return pretty.Length > 0 ? char.ToUpperInvariant(pretty[0]) + pretty.Substring(1)
                                         : modelKey;
            }
            if (key.StartsWith("prim:", StringComparison.OrdinalIgnoreCase))
                return Loc.Tr("Grundform ", "Shape ") + key.Substring(5);
            return ItemCatalog.Label(key);
        }

        // Max. 4 Namen, dann "…" — wenige Verstecke zeigen alle.
        internal static string AllowedText(DisguiseRules r, int max = 4)
        {
            // Null or unrestricted rules give the general size text, which matches MaxExtent.
            if (r == null || !r.Restricted)
                return Loc.Tr("alle Objekte bis 3,5 m", "any object up to 3.5 m");
            // With six allowed props and max 4, four labels are listed, followed by " …".
            var names = r.Props.Take(max).Select(Label).ToList();
            return string.Join(", ", names) + (r.Props.Count > max ? " …" : "");
        }

        /// <summary>
        /// Checks each key in turn: disguise, horn, lock, then third person. Nothing reacts while
        /// the chat is typing, the editor is active or the workshop panel is open.
        /// </summary>
        private static void LocalInput()
        {
            if (!LocalCan) return;
            if (ForgeChat.Typing || LorviNex.Editor.EditorMode.Active || LorviNex.Airport.WorkshopPanel.IsOpen) return;
            var kb = Keyboard.current;
            if (kb == null) return;

            if (Pressed(kb, DisguiseKey, Key.G))
            {
                // A failed pick shows TryPick's reason, and a success sends the pick to the master
                // through Request.
                if (!TryPick(out var what, out var scale, out var yaw, out int idx, out var why))
                    ForgeInteractUi.Say(why, null, true);
                else
                    Request(what, scale, yaw, idx);
            }
            // TryTaunt shows a message only for the not-yet-disguised case; other refusals are
            // silent here.
            if (Pressed(kb, TauntKey, Key.H)) TryTaunt(out _);
            // The lock and third-person keys react only while this client has its own entry.
            if (Of(PhotonNetwork.LocalPlayer.ActorNumber) != null && Pressed(kb, LockKey, Key.X))
                ToggleLock();
            if (Of(PhotonNetwork.LocalPlayer.ActorNumber) != null
                && Pressed(kb, ThirdPersonKey, Key.T))
            {
                // Toggles only the wish; TrackOwnDisguise also switches it on when a disguise
                // starts and off when it ends.
                _thirdPerson = !_thirdPerson;
                ForgeInteractUi.Say(_thirdPerson
                    ? "Dritte Person – so sehen dich die Sucher."
                    : "Ich-Perspektive.",
                    _thirdPerson
                    ? "Third person – this is what the seekers see."
                    : "First person.");
            }
        }

        // Nach dem Verwandeln geht die dritte Person an, ohne Verkleidung wieder aus.
        private static void TrackOwnDisguise()
        {
            // Acts only on changes between frames, so a manual switch to first person stays until
            // the disguise ends.
            bool now = Active && Of(PhotonNetwork.LocalPlayer.ActorNumber) != null;
            if (now && !_wasDisguised) _thirdPerson = true;
            // The end of a disguise also clears the lock, so a later disguise starts free.
            if (!now && _wasDisguised) { _thirdPerson = false; _localLocked = false; }
            _wasDisguised = now;
            // Festhalten wird gelöst, sobald die eigene Figur woanders steht.
            var lc = Character.localCharacter;
            if (_localLocked && lc != null && lc.data != null && !lc.data.dead
                && Visible.TryGetValue(PhotonNetwork.LocalPlayer.ActorNumber, out var me)
                && me.Clone != null)
            {
                // The clone was placed at ground height minus Bottom, so LockPos.y + Bottom is the
                // ground at lock time. The lock is released after 1.5 m of horizontal drift or a 2
                // m height change. For example, dropping off a 3 m ledge releases it.
                var bottom = Ground(lc);
                if (new Vector2(bottom.x - _localLockPos.x, bottom.z - _localLockPos.z).magnitude > TpLift
                    || Mathf.Abs(bottom.y - (_localLockPos.y + me.Bottom)) > 2f)
                    SetLock(false);
            }
            // A dead or missing local character silently drops the lock.
            if (_localLocked && (lc == null || lc.data == null || lc.data.dead))
                _localLocked = false;
        }

        internal static bool ToggleLock()
        {
            // Flips the current local wish and returns SetLock's result.
            return SetLock(!_localLocked);
        }

        /// <summary>
        /// Releasing always proceeds. Locking needs LocalCan, an own entry and a drawn clone, whose
        /// current pose becomes the lock pose. The master applies the change directly, and other
        /// clients send it to the master.
        /// </summary>
        internal static bool SetLock(bool on)
        {
            int actor = PhotonNetwork.LocalPlayer.ActorNumber;
            if (on && (!LocalCan || Of(actor) == null)) return false;
            if (on)
            {
                if (!Visible.TryGetValue(actor, out var me) || me.Clone == null)
                    return false; // noch kein sichtbarer Körper zum Festhalten
                _localLockPos = me.Clone.transform.position;
                _localLockYaw = me.Clone.transform.eulerAngles.y;
            }
            _localLocked = on;
            var room = SessionState.Room;
            // The run number lets MasterLock drop requests that arrive after the run has changed.
            int run = room.Run;
            if (PhotonNetwork.IsMasterClient)
                MasterLock(actor, run, on, _localLockPos, _localLockYaw);
            else
                PhotonNetwork.RaiseEvent(TeamEvent, new object[]
                {
                    EvLock, run, on, _localLockPos.x, _localLockPos.y, _localLockPos.z,
                    _localLockYaw,
                }, new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient },
                    SendOptions.SendReliable);
            // The message appears locally whether or not the master accepts the change.
            ForgeInteractUi.Say(on
                ? "Festgehalten – du stehst still (" + LockKeyName + ": loslassen)."
                : "Losgelassen – du kannst dich wieder bewegen.",
                on ? "Locked – you hold still (" + LockKeyName + ": release)."
                   : "Released – you can move again.");
            // Reports that the local state changed; the master may still ignore the request.
            return true;
        }

        /// <summary>
        /// Drops requests from other runs and from actors without an entry, then marks the table
        /// for the next publish.
        /// </summary>
        private static void MasterLock(int actor, int run, bool on, Vector3 pos, float yaw)
        {
            if (!PhotonNetwork.IsMasterClient || !Active || run != SessionState.Room.Run) return;
            if (!Mine.TryGetValue(actor, out var e)) return;
            e.Locked = on;
            e.LockPos = pos;
            e.LockYaw = yaw;
            _dirty = true;
        }

        /// <summary>
        /// Any exception from the key lookup counts as not pressed.
        /// </summary>
        private static bool Pressed(Keyboard kb, ConfigEntry<Key> entry, Key fallback)
        {
            try { return kb[entry != null ? entry.Value : fallback].wasPressedThisFrame; }
            catch { return false; }
        }

        // Kartenobjekt zu einem Collider: zuerst die Requisiten-Referenz darüber (mit Index),
        // sonst der nächste Vorfahr, dessen Name im Prefab-Katalog steht.
        private static Transform ObjectOf(Transform t, out string key, out int index)
        {
            // A prop reference above the collider wins and also yields its instance index.
            // Otherwise the walk up the hierarchy returns the first ancestor whose name is a
            // catalog prefab, with index −1.
            key = null;
            index = -1;
            var pr = ForgePropRef.Above(t);
            if (pr != null && !string.IsNullOrEmpty(pr.Prefab))
            {
                key = pr.Prefab;
                index = pr.Index;
                return pr.transform;
            }
            for (var cur = t; cur != null; cur = cur.parent)
            {
                // Strips the "(Clone)" suffix Unity adds when instantiating, so "Barrel(Clone)" is
                // looked up as "Barrel".
                string nm = cur.name.Replace("(Clone)", "").Trim();
                if (nm.Length == 0) continue;
                if (PrefabCatalog.TryGet(nm, out var prefab) && prefab != null)
                { key = nm; return cur; }
            }
            return null;
        }

        /// <summary>
        /// Only the nearest relevant hit decides. Characters are looked through, but an item, the
        /// ground or a disallowed or oversized object ends the search with a reason.
        /// </summary>
        internal static bool TryPick(out string prefab, out Vector3 scale, out float yaw,
            out int index, out string why)
        {
            prefab = null; scale = Vector3.one; yaw = 0f; index = -1; why = null;
            var cam = MainCamera.instance != null ? MainCamera.instance.cam : null;
            if (cam == null) { why = Loc.Tr("Keine Kamera.", "No camera."); return false; }
            var rules = Rules;
            // Aus der dritten Person zielt der Strahl von der versetzten Kamera.
            var origin = cam.transform.position;
            var dir = cam.transform.forward;
            float reach = PickRange;
            // In third person, a fresh offset-camera pose is used as the ray origin, with an 11 m
            // reach.
            if (ThirdPersonActive && Time.frameCount - _tpViewFrame <= 2)
            { origin = _tpViewPos; dir = _tpViewFwd; reach = 11f; }
            // RaycastAll returns hits in no set order, so they are sorted by distance before the
            // nearest is checked.
            var hits = Physics.RaycastAll(origin, dir, reach, ~0, QueryTriggerInteraction.Ignore);
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (var h in hits)
            {
                if (h.collider == null) continue;
                if (h.collider.GetComponentInParent<Character>() != null) continue;
                // An item in front stops the pick instead of letting it reach an object behind.
                if (h.collider.GetComponentInParent<Item>() != null)
                { why = Loc.Tr("Gegenstände gehen nicht – ein Objekt der Karte anschauen.",
                    "Items don't work – look at a map object."); return false; }
                var obj = ObjectOf(h.collider.transform, out string key, out int idx);
                // A non-character hit that maps to no object, such as terrain, ends the search
                // rather than looking past it.
                if (obj == null)
                { why = Loc.Tr("Daraus kannst du dich nicht verwandeln (Boden, Gelände) – ein Objekt anschauen.", "You can't turn into that (ground, terrain) – look at an object."); return false; }
                if (!rules.Allows(key))
                { why = Loc.Tr("Daraus nicht – erlaubt: " + AllowedText(rules) + ".", "Not that one – allowed: " + AllowedText(rules) + "."); return false; }
                // An explicit allowed list skips the size check.
                if (!rules.Restricted)
                {
                    float extent = VisualClone.Extent(obj.gameObject);
                    if (extent > MaxExtent)
                    { why = Loc.Tr($"Zu groß ({extent:0.#} m) – höchstens {MaxExtent:0.#} m.", $"Too big ({extent:0.#} m) – at most {MaxExtent:0.#} m."); return false; }
                }
                prefab = key;
                // Die echte lossy-Skalierung des Ziels — der Spieler wird genau so groß.
                scale = obj.lossyScale;
                yaw = obj.eulerAngles.y;
                index = idx; // Dekor-Instanz des Originals (solider Körper); -1 → Name/Katalog
                return true;
            }
            why = Loc.Tr($"Kein Objekt in Reichweite ({PickRange:0} m) – eins anschauen.", $"No object in reach ({PickRange:0} m) – look at one.");
            return false;
        }

        /// <summary>
        /// Sends the pick to the master, stamped with the current run. An empty or null prefab sent
        /// this way removes the disguise.
        /// </summary>
        internal static void Request(string prefab, Vector3 scale, float yaw, int index = -1)
        {
            int run = SessionState.Room.Run;
            // Drehung des Objekts relativ zur eigenen Blickrichtung.
            var lc = Character.localCharacter;
            // Stores the object's yaw relative to the player's view. An object at 100° seen while
            // looking at 30° gives 70°, and Pose later adds the current look yaw back.
            if (lc != null) yaw = Mathf.DeltaAngle(LookYaw(lc), yaw);
            // A new disguise starts unlocked; the master's new Entry also has Locked false.
            _localLocked = false;
            if (PhotonNetwork.IsMasterClient)
            {
                MasterSet(PhotonNetwork.LocalPlayer.ActorNumber, run, prefab, scale, yaw, index);
            }
            else
            {
                // Payload order is kind, run, prefab, scale x, y, z, yaw, index, matching OnEvent;
                // null is sent as "", which MasterSet treats as removal.
                PhotonNetwork.RaiseEvent(TeamEvent,
                    new object[] { EvDisguise, run, prefab ?? "", scale.x, scale.y, scale.z,
                        yaw, index },
                    new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient },
                    SendOptions.SendReliable);
            }
            // The confirmation appears before the master has accepted the pick.
            if (!string.IsNullOrEmpty(prefab))
                ForgeInteractUi.Say("Verwandelt: " + Label(prefab), "Disguised: " + Label(prefab), false);
        }

        /// <summary>
        /// Accepts only on the master, while active, for the current run, and for a player who
        /// still has the hider role. An empty prefab removes the entry. Otherwise the key must pass
        /// the rules, and a key without an instance index must exist in the catalog.
        /// </summary>
        private static void MasterSet(int actor, int run, string prefab, Vector3 scale, float yaw, int index)
        {
            if (!PhotonNetwork.IsMasterClient || !Active || run != SessionState.Room.Run) return;
            var who = PhotonNetwork.CurrentRoom?.GetPlayer(actor);
            if (who == null || MatchRoles.RoleOf(who) != HiderRole) return;
            if (string.IsNullOrEmpty(prefab))
            {
                if (Mine.Remove(actor)) _dirty = true;
                return;
            }
            if (!Rules.Allows(prefab)) return;
            if (index < 0 && !PrefabCatalog.TryGet(prefab, out var _)) return;
            // Replacing the entry also clears any lock state the actor had.
            Mine[actor] = new Entry { Prefab = prefab, Scale = Clamp(scale), Yaw = yaw, Index = index };
            _dirty = true;
            TeamLog.Info($"Prop Hunt: {who.NickName} ist jetzt „{prefab}“" +
                $"{(index >= 0 ? $" (props[{index}])" : "")}.");
        }

        /// <summary>
        /// Each axis is kept within 0.05 to 10, so (0.01, 2, 50) becomes (0.05, 2, 10).
        /// </summary>
        private static Vector3 Clamp(Vector3 s) => new Vector3(
            Mathf.Clamp(s.x, 0.05f, 10f), Mathf.Clamp(s.y, 0.05f, 10f), Mathf.Clamp(s.z, 0.05f, 10f));

        private static void MasterTick()
        {
            // Iterates over a copy of the keys so entries can be removed inside the loop; players
            // who left or lost the hider role lose their disguise.
            foreach (int actor in Mine.Keys.ToList())
            {
                var p = PhotonNetwork.CurrentRoom?.GetPlayer(actor);
                if (p == null || MatchRoles.RoleOf(p) != HiderRole)
                { Mine.Remove(actor); _dirty = true; }
            }
            if (!_dirty) return;
            _dirty = false;
            var t = new Hashtable();
            // Each actor maps to an 11-element array: prefab, scale x, y, z, yaw, index, locked as
            // 0 or 1, lock x, y, z and lock yaw. ReadRoom decodes this layout.
            foreach (var kv in Mine)
                t[kv.Key] = new object[] { kv.Value.Prefab, kv.Value.Scale.x, kv.Value.Scale.y,
                    kv.Value.Scale.z, kv.Value.Yaw, kv.Value.Index, kv.Value.Locked ? 1 : 0,
                    kv.Value.LockPos.x, kv.Value.LockPos.y, kv.Value.LockPos.z, kv.Value.LockYaw };
            // The whole table goes under one room key, so readers always replace every disguise at
            // once.
            var props = new Hashtable { { "pmf.disg", t } };
            SessionState.SetRoom(props);
        }

        private static void ReadRoom()
        {
            var v = SessionState.RoomValue("pmf.disg");
            // Decoding happens only when the room property object has been replaced.
            if (ReferenceEquals(v, _readRef)) return;
            _readRef = v;
            Read.Clear();
            // A missing or non-table value leaves Read empty, which removes every disguise on this
            // client.
            if (!(v is Hashtable t)) return;
            foreach (System.Collections.DictionaryEntry kv in t)
            {
                try
                {
                    object[] d = kv.Value as object[];
                    // Arrays with fewer than 5 fields are skipped. With exactly 5 the index
                    // defaults to −1, and lock data is read only when all 11 fields are present.
                    if (d == null || d.Length < 5) continue;
                    Read[Convert.ToInt32(kv.Key, CultureInfo.InvariantCulture)] = new Entry
                    {
                        Prefab = d[0] as string,
                        Scale = new Vector3(Convert.ToSingle(d[1]), Convert.ToSingle(d[2]),
                            Convert.ToSingle(d[3])),
                        Yaw = Convert.ToSingle(d[4]),
                        Index = d.Length > 5 ? Convert.ToInt32(d[5], CultureInfo.InvariantCulture) : -1,
                        // Altes Format ohne Festhalten → frei.
                        Locked = d.Length > 10 && Convert.ToInt32(d[6], CultureInfo.InvariantCulture) != 0,
                        LockPos = d.Length > 10
                            ? new Vector3(Convert.ToSingle(d[7]), Convert.ToSingle(d[8]),
                                Convert.ToSingle(d[9]))
                            : Vector3.zero,
                        LockYaw = d.Length > 10 ? Convert.ToSingle(d[10]) : 0f,
                    };
                }
                catch { }
            }
        }

        /// <summary>
        /// Lets the shared event dispatcher route only these three kinds here.
        /// </summary>
        internal static bool Handles(byte kind) =>
            kind == EvDisguise || kind == EvTaunt || kind == EvLock;

        internal static void OnEvent(byte kind, object[] d, int sender)
        {
            // Every client plays the horn, as long as the event belongs to the current run; the
            // actor to honk comes from the payload.
            if (kind == EvTaunt)
            {
                // Die Hupe geht an alle, auch an den Absender selbst.
                if (d.Length >= 3 && Convert.ToInt32(d[1], CultureInfo.InvariantCulture) == SessionState.Room.Run)
                    PlayTaunt(Convert.ToInt32(d[2], CultureInfo.InvariantCulture));
                return;
            }
            if (kind == EvLock)
            {
                // Only the master applies lock requests, and the actor comes from Photon's sender,
                // so a client can change only its own entry.
                if (d.Length >= 7 && PhotonNetwork.IsMasterClient)
                    MasterLock(sender, Convert.ToInt32(d[1], CultureInfo.InvariantCulture),
                        d[2] is bool lb && lb, new Vector3(Convert.ToSingle(d[3]),
                            Convert.ToSingle(d[4]), Convert.ToSingle(d[5])),
                        Convert.ToSingle(d[6]));
                return;
            }
            // Disguise requests need at least 7 fields; the instance index in slot 7 is optional
            // and defaults to −1.
            if (kind != EvDisguise || d.Length < 7 || !PhotonNetwork.IsMasterClient) return;
            MasterSet(sender, Convert.ToInt32(d[1], CultureInfo.InvariantCulture), d[2] as string,
                new Vector3(Convert.ToSingle(d[3]), Convert.ToSingle(d[4]), Convert.ToSingle(d[5])),
                Convert.ToSingle(d[6]), d.Length > 7 ? Convert.ToInt32(d[7], CultureInfo.InvariantCulture) : -1);
        }

        // ---------------------------------------------------------------
        // Sucher: Schuss auf ein verwandeltes Versteck
        // ---------------------------------------------------------------

        // Strahl gegen die Hüllboxen der sichtbaren Verkleidungen; liefert den nächsten
        // getroffenen Charakter.
        internal static bool RayHit(Vector3 from, Vector3 dir, float maxDist, Character shooter,
            out Character target, out float dist, out Vector3 point)
        {
            // Outputs start empty, with dist at MaxValue so the first real hit is always nearer.
            target = null; dist = float.MaxValue; point = Vector3.zero;
            if (!Active || Visible.Count == 0) return false;
            foreach (var kv in Visible)
            {
                var s = kv.Value;
                // Skips inactive clones, clones without bounds, the shooter's own disguise and
                // dead characters.
                if (s.Clone == null || !s.Clone.activeInHierarchy || !s.HasBounds || s.Char == null
                    || s.Char == shooter || s.Char.data == null || s.Char.data.dead) continue;
                // Strahl in den lokalen Raum der Kopie (gedreht, skaliert).
                var inv = s.Clone.transform.worldToLocalMatrix;
                var lo = inv.MultiplyPoint3x4(from);
                var ld = inv.MultiplyVector(dir);
                // A near-zero local direction cannot be normalised and is skipped.
                if (ld.sqrMagnitude < 1e-10f) continue;
                if (!s.LocalBounds.IntersectRay(new Ray(lo, ld.normalized), out float t)) continue;
                // The local distance t is in scaled units, so the hit is mapped back to world
                // space for a true distance. At scale 2, a local t of 1 is 2 m.
                var hit = s.Clone.transform.TransformPoint(lo + ld.normalized * t);
                float d = (hit - from).magnitude;
                // Hits beyond maxDist are dropped, and a later clone replaces the result only if
                // it is strictly nearer.
                if (d > maxDist || d >= dist) continue;
                dist = d; point = hit; target = s.Char;
            }
            return target != null;
        }

        // ---------------------------------------------------------------
        // Taunt
        // ---------------------------------------------------------------

        // Fehlschuss des Suchers auf ein echtes Kartenobjekt, das als Versteck taugen würde:
        // kostet Leben (mit kurzer Sperre).
        internal static void ShotMissed(Character shooter, Collider hit)
        {
            try
            {
                // Only the local seeker's own shots count, and only while the match is running
                // with no winner.
                if (!Active || hit == null || shooter == null || !shooter.IsLocal
                    || MatchRoles.RoleOf(shooter) != SeekerRole) return;
                if (!StartCountdown.MatchStarted(SessionState.Room, out _) || TeamState.Winner >= 0) return;
                var rules = Rules;
                // A MissDamage of 0 or less turns the penalty off.
                if (rules.MissDamage <= 0f || Time.unscaledTime < _missAt) return;
                var obj = ObjectOf(hit.transform, out string key, out _);
                // Only objects a hider could have chosen are penalised: allowed by the rules and
                // within the size limit when unrestricted. Ground and terrain never cost health.
                if (obj == null || !rules.Allows(key)) return;
                if (!rules.Restricted && VisualClone.Extent(obj.gameObject) > MaxExtent) return;
                _missAt = Time.unscaledTime + 0.25f;
                // Damage is applied as an injury status amount; the message shows it × 100, so 0.1
                // reads "−10 %".
                ForgeEffects.ChangeStatus(shooter, CharacterAfflictions.STATUSTYPE.Injury, rules.MissDamage);
                ForgeInteractUi.Say(Loc.Tr($"Daneben – das war echt (−{rules.MissDamage * 100f:0} %)",
                    $"Miss – that one was real (−{rules.MissDamage * 100f:0} %)"), null, true);
            }
            catch (Exception e) { TeamLog.Warn("Prop Hunt Fehlschuss: " + e.Message); }
        }

        // Der Versteckte hupt von Hand — das verrät das Versteck kurz.
        internal static bool TryTaunt(out string why)
        {
            // Checks run in order: hider, manual horn allowed, disguised, cooldown over. Only the
            // not-disguised refusal shows a message itself.
            why = null;
            var rules = Rules;
            if (!LocalCan) { why = Loc.Tr("Nur Versteckte können hupen.", "Only hiders can honk."); return false; }
            if (!rules.Manual) { why = Loc.Tr("Hupe von Hand ist auf dieser Karte aus.", "Manual horn is off on this map."); return false; }
            if (Of(PhotonNetwork.LocalPlayer.ActorNumber) == null)
            { why = Loc.Tr("Erst verwandeln – dann hupen.", "Disguise first – then honk."); ForgeInteractUi.Say(why, null, true); return false; }
            if (TauntCooldownLeft > 0f)
            { why = Loc.Tr($"Hupe in {TauntCooldownLeft:0} s wieder bereit.", $"Horn ready again in {TauntCooldownLeft:0} s."); return false; }
            // The cooldown starts when the event is sent, not when it arrives.
            _tauntReadyAt = Time.unscaledTime + rules.TauntCooldown;
            // An alle, auch an den Absender.
            PhotonNetwork.RaiseEvent(TeamEvent,
                new object[] { EvTaunt, SessionState.Room.Run, PhotonNetwork.LocalPlayer.ActorNumber },
                new RaiseEventOptions { Receivers = ReceiverGroup.All }, SendOptions.SendReliable);
            return true;
        }

        /// <summary>
        /// Seconds until the next forced horn, or −1 when none is due. With TauntEvery 60 and a
        /// role delay of 10, at 75 s after start el is 65, so the result is 55. At 5 s after start
        /// el is −5, so the result is 65.
        /// </summary>
        internal static float NextIntervalTaunt
        {
            get
            {
                var r = Rules;
                if (!Active || !r.Interval || TeamState.Winner >= 0
                    || !StartCountdown.MatchStarted(SessionState.Room, out double t0)) return -1f;
                double el = SafeNow() - t0 - (TeamState.Config.Game?.RoleR.Delay ?? 0f);
                return el < 0 ? (float)(-el + r.TauntEvery)
                              : (float)(r.TauntEvery - el % r.TauntEvery);
            }
        }

        // Pflicht-Hupe im festen Takt: jeder neue Termin seit Rundenstart lässt alle Verwandelten
        // hupen; beim Rundenwechsel wird nur mitgezählt.
        private static void IntervalTick()
        {
            // Each client runs this on its own, using Photon server time, so the forced horns line
            // up without any network event.
            var r = Rules;
            if (!r.Interval || TeamState.Winner >= 0
                || !StartCountdown.MatchStarted(SessionState.Room, out double t0)) return;
            int run = SessionState.Room.Run;
            double el = SafeNow() - t0 - (TeamState.Config.Game?.RoleR.Delay ?? 0f);
            // Counts the whole intervals elapsed since start plus role delay; the first horn comes
            // when el reaches TauntEvery.
            int n = el <= 0 ? 0 : (int)Math.Floor(el / r.TauntEvery);
            // On a new run the count is adopted without honking.
            if (run != _tauntRun) { _tauntRun = run; _tauntStep = n; return; }
            // If several intervals pass between ticks, only one horn plays.
            if (n <= _tauntStep) return;

            _tauntStep = n;
            // A copy of the table is iterated, and every disguised actor honks locally on this
            // client.
            foreach (var kv in Table.ToList()) PlayTaunt(kv.Key);
            TeamLog.Info($"Prop Hunt: Pflicht-Hupe Nr. {n} ({Table.Count} Verwandelte).");
            ForgeInteractUi.Say("Hupe! Die Versteckten haben sich verraten.", "Horn! The hiders gave themselves away.");
        }

        private static double SafeNow()
        {
            // Falls back to 0 when Photon time cannot be read.
            try { return PhotonNetwork.Time; } catch { return 0; }
        }

        // Hupe: Klang an der Verkleidung und ein kurzer Hüpfer der Kopie.
        private static void PlayTaunt(int actor)
        {
            // Plays the configured horn at the actor's clone, or at the body when no clone is
            // shown, and starts the clone's hop. Dead or missing characters stay silent.
            var c = MatchObjects.CharOfActor(actor);
            if (c == null || c.data == null || c.data.dead) return;
            // Die Hupe kommt aus der Verkleidung, sonst aus dem Körper.
            Vector3 origin;
            Shown shown;
            origin = Visible.TryGetValue(actor, out shown) && shown.Clone != null
                && shown.Clone.activeInHierarchy
                ? shown.Clone.transform.position + Vector3.up * 0.5f
                : c.Center;
            // The cache key changes when either the sound or the range in the rules changes.
            string spec = Rules.TauntSoundOrDefault + "|" + Rules.TauntRange.ToString("0", CultureInfo.InvariantCulture);
            if (!TauntSfx.TryGetValue(spec, out SFX_Instance sfx) || sfx == null)
            {
                SFX_Instance custom = ItemSounds.Resolve(
                    Rules.TauntSoundOrDefault, RuntimeGenerator.ActiveMapDir);
                // When the sound resolves to no clips, nothing is cached, so the lookup is retried
                // on the next horn.
                if (custom == null || custom.clips == null || custom.clips.Length == 0) return;
                sfx = ScriptableObject.CreateInstance<SFX_Instance>();
                sfx.hideFlags = HideFlags.HideAndDontSave;
                sfx.name = "Forge_Taunt";
                sfx.clips = custom.clips;
                // The sound is fully 3D with no doppler, and its range comes from the rules.
                // Volume is at least 0.5, or 0.8 when the resolved sound has no settings.
                sfx.settings = new SFX_Settings
                {
                    volume = custom.settings != null
                        ? Mathf.Max(0.5f, custom.settings.volume) : 0.8f,
                    volume_Variation = 0.05f, pitch = 1f, pitch_Variation = 0.1f,
                    spatialBlend = 1f, dopplerLevel = 0f, range = Rules.TauntRange, cooldown = 0.05f,
                };
                TauntSfx[spec] = sfx;
            }
            try
            {
                // Without an SFX player, a single clip is played at the same point through Unity's
                // one-shot helper.
                if (SFX_Player.instance != null)
                    SFX_Player.instance.PlaySFX(sfx, origin, null, null, 1f, false);
                else AudioSource.PlayClipAtPoint(sfx.GetClip(), origin, 1f);
            }
            catch (Exception e) { TeamLog.Warn("Hupe: " + e.Message); }
            // Starts the hop that Draw animates over the next 0.4 s.
            if (shown != null) shown.HonkAt = Time.time;
        }

        // ---------------------------------------------------------------
        // Viewer
        // ---------------------------------------------------------------

        private sealed class Shown
        {
            /// <summary>
            /// Drawn clone of the disguise; hidden, not destroyed, while its character is dead.
            /// </summary>
            internal GameObject Clone;
            /// <summary>
            /// Composite of prefab, index and scale; a change makes Draw rebuild the clone.
            /// </summary>
            internal string Key;
            /// <summary>
            /// Offset from VisualClone.Bottom, subtracted from the ground point so the clone stands
            /// on it.
            /// </summary>
            internal float Bottom;
            internal Character Char;
            internal Bounds LocalBounds; // Hüllbox in Modellraum-Koordinaten (Schuss-Treffer)
            internal bool HasBounds;
            internal float HonkAt = -10f;
            internal float FlashAt = -10f; // Treffer-Rot
            internal bool Flashing;
            internal Vector3 Anchor; // Stehplatz
            /// <summary>
            /// Zero means no sample yet; Pose skips the velocity update in that case.
            /// </summary>
            internal Vector3 LastCenter;
            internal Vector3 Vel; // geglätteter Verschiebe-Vektor des Körpers
            internal bool HasAnchor;
            internal float Yaw; // geglättete angezeigte Richtung
            /// <summary>
            /// Renderers this code disabled on the body; Restore turns exactly these back on.
            /// </summary>
            internal readonly List<Renderer> Hidden = new List<Renderer>();
        }

        /// <summary>
        /// Per-actor drawing state; Draw adds entries for the table and removes actors who left it.
        /// </summary>
        private static readonly Dictionary<int, Shown> Visible = new Dictionary<int, Shown>();
        /// <summary>
        /// Empty table used by Draw when the mode is inactive, so every clone is torn down.
        /// </summary>
        private static readonly Dictionary<int, Entry> NoEntries = new Dictionary<int, Entry>();
        /// <summary>
        /// Snapshot of Visible's keys so entries can be removed while looping.
        /// </summary>
        private static readonly List<int> ActorBuf = new List<int>();
        /// <summary>
        /// Reused list; the list overload of GetComponentsInChildren clears and refills it.
        /// </summary>
        private static readonly List<MeshRenderer> RendBuf = new List<MeshRenderer>();

        private static Vector3 Ground(Character c)
        {
            // Casts 3 m down from 0.3 m above the character centre, reaching 2.7 m below it, and
            // takes the nearest non-character hit. Without one, the point 0.9 m below the centre
            // is used.
            var hits = Physics.RaycastAll(c.Center + Vector3.up * 0.3f, Vector3.down, 3f, ~0,
                QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            var p = c.Center + Vector3.down * 0.9f;
            foreach (var h in hits)
                if (h.collider != null && h.collider.GetComponentInParent<Character>() == null
                    && h.distance < best) { best = h.distance; p = h.point; }
            return p;
        }

        // Die Kopie folgt dem Körper: der Stehplatz wird erst bei Bewegung oder größerem
        // Versatz nachgezogen, die Drehung folgt geglättet der Blickrichtung.
        private static void Pose(Shown s, Character c, Entry e, out Vector3 pos, out float yaw)
        {
            // Locked disguises use the local lock fields for the own character and the published
            // entry for everyone else.
            if (c.IsLocal ? LocalLocked : e.Locked)
            {
                // Festgehalten: eingefrorener Ort und Richtung.
                pos = c.IsLocal ? _localLockPos : e.LockPos;
                yaw = c.IsLocal ? _localLockYaw : e.LockYaw;
                s.Anchor = pos;
                s.HasAnchor = true;
                s.Yaw = yaw;
                return;
            }
            var center = c.Center;
            // The 0.001 s floor keeps the velocity division finite.
            float dt = Mathf.Max(Time.deltaTime, 0.001f);
            if (s.LastCenter != Vector3.zero)
                s.Vel = Vector3.Lerp(s.Vel, (center - s.LastCenter) / dt, Mathf.Clamp01(dt * 8f));
            s.LastCenter = center;

            var bottom = Ground(c) - Vector3.up * s.Bottom;
            float speed = new Vector2(s.Vel.x, s.Vel.z).magnitude;
            // The stand spot moves only when the body moves faster than 0.5 m/s horizontally, or
            // drifts more than 0.35 m sideways or 0.4 m vertically, so small jitter leaves the
            // clone still.
            bool jump = !s.HasAnchor || new Vector2(bottom.x - s.Anchor.x,
                bottom.z - s.Anchor.z).magnitude > 0.35f
                || Mathf.Abs(bottom.y - s.Anchor.y) > 0.4f;
            if (speed > 0.5f || jump) { s.Anchor = bottom; s.HasAnchor = true; }
            pos = s.Anchor;

            // Turns toward look yaw plus the stored offset at 540°/s, with a 2° dead zone. A 90°
            // turn takes 1/6 s.
            float tgt = LookYaw(c) + e.Yaw;
            if (Mathf.Abs(Mathf.DeltaAngle(s.Yaw, tgt)) > 2f)
                s.Yaw = Mathf.MoveTowardsAngle(s.Yaw, tgt, 540f * dt);
            yaw = s.Yaw;
        }

        private static void HideBody(Shown s, Character c)
        {
            // The body's enabled renderers are collected once; later frames disable any that got
            // switched back on.
            if (s.Hidden.Count == 0)
                foreach (var r in c.GetComponentsInChildren<Renderer>(true))
                    if (r != null && r.enabled) s.Hidden.Add(r);
            foreach (var r in s.Hidden) if (r != null && r.enabled) r.enabled = false;
        }

        private static void Restore(Shown s)
        {
            // Re-enables only the collected renderers and forgets them, so the next HideBody
            // collects afresh.
            foreach (var r in s.Hidden) if (r != null) r.enabled = true;
            s.Hidden.Clear();
            // A clone whose character is gone or dead is deactivated.
            if (s.Clone != null && (s.Char == null || s.Char.data == null || s.Char.data.dead))
                s.Clone.SetActive(false);
        }

        // Solide Kopie aus der Dekor-Instanz des Originals, sonst aus dem Prefab-Namen.
        private static GameObject MakeClone(Entry e)
        {
            // The index is used only if it still points at a prop with the same prefab name;
            // otherwise the clone is built by name.
            var pr = e.Index >= 0 ? ForgePropRef.Of(e.Index) : null;
            if (pr != null && string.Equals(pr.Prefab, e.Prefab, StringComparison.OrdinalIgnoreCase))
            {
                var clone = VisualClone.Make(pr.gameObject, "LorviNex_Disguise");
                if (clone != null) return clone;
            }
            return VisualClone.FromPrefabName(e.Prefab, "LorviNex_Disguise");
        }

        // Hüllbox in Modellraum-Koordinaten (Schuss-Treffer)
        private static bool LocalBoundsOf(GameObject root, out Bounds b)
        {
            // Transforms the 8 corners of every mesh's bounds into the root's space and encloses
            // them. Bits 0, 1 and 2 of i pick the x, y and z signs, so i = 5 gives (+, −, +).
            // Returns false when no mesh is found.
            b = default;
            bool any = false;
            var inv = root.transform.worldToLocalMatrix;
            foreach (var mf in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf == null || mf.sharedMesh == null) continue;
                var mb = mf.sharedMesh.bounds;
                var toRoot = inv * mf.transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    var corner = mb.center + Vector3.Scale(mb.extents, new Vector3(
                        (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    var p = toRoot.MultiplyPoint3x4(corner);
                    if (!any) { b = new Bounds(p, Vector3.zero); any = true; }
                    else b.Encapsulate(p);
                }
            }
            return any;
        }

        /// <summary>
        /// Removes clones for actors no longer in the table, then builds, poses, tints and sets
        /// shadows for each current entry.
        /// </summary>
        private static void Draw()
        {
            var own = Active ? Table : NoEntries;
            ActorBuf.Clear();
            ActorBuf.AddRange(Visible.Keys);
            foreach (var a in ActorBuf) if (!own.ContainsKey(a))
            { Restore(Visible[a]); if (Visible[a].Clone != null) UnityEngine.Object.Destroy(Visible[a].Clone); Visible.Remove(a); }

            foreach (var kv in own)
            {
                var c = MatchObjects.CharOfActor(kv.Key);
                if (!Visible.TryGetValue(kv.Key, out var s)) Visible[kv.Key] = s = new Shown();
                // Scale is rounded to two decimals, and yaw and lock changes are not part of the
                // key, so those never rebuild the clone.
                string key = kv.Value.Prefab + "|" + kv.Value.Index + "|" +
                             kv.Value.Scale.ToString("0.00");
                // When the actor now maps to a different character object, the old body's
                // renderers are restored first.
                if (s.Char != c) { Restore(s); s.Char = c; }
                if (s.Key != key || s.Clone == null)
                {
                    if (s.Clone != null) UnityEngine.Object.Destroy(s.Clone);
                    // Solider Körper aus der Dekor-Instanz des Originals, sonst aus dem Katalog.
                    s.Clone = MakeClone(kv.Value);
                    s.Key = key;
                    s.HasBounds = false;
                    if (s.Clone != null)
                    {
                        // Bounds are taken at the origin with no rotation and before the scale is
                        // set, so LocalBounds stays in model space; RayHit's worldToLocal matrix
                        // then accounts for the scale.
                        s.Clone.transform.position = Vector3.zero;
                        s.Clone.transform.rotation = Quaternion.identity;
                        s.HasBounds = LocalBoundsOf(s.Clone, out s.LocalBounds);
                        s.Clone.transform.localScale = kv.Value.Scale;
                        s.Bottom = VisualClone.Bottom(s.Clone);
                    }
                }

                // Without a live body, the disguise is hidden and the body's renderers come back.
                bool body = c != null && c.data != null && !c.data.dead;
                if (!body)
                {
                    // Tot: die Verkleidung verschwindet, der Körper wird wieder sichtbar.
                    if (s.Clone != null) s.Clone.SetActive(false);
                    Restore(s);
                    continue;
                }
                HideBody(s, c);
                if (s.Clone == null) continue;

                s.Clone.SetActive(true);
                // The hop follows a sine from 0 to 1 and back over 0.4 s. It lifts the clone up to
                // 0.25 m and wiggles it by up to 12° at 60 rad/s.
                float since = Time.time - s.HonkAt;
                bool honk = since >= 0f && since < 0.4f;
                float hop = honk ? Mathf.Sin(since / 0.4f * Mathf.PI) : 0f;
                Vector3 tr;
                float yw;
                Pose(s, c, kv.Value, out tr, out yw);
                s.Clone.transform.rotation =
                    Quaternion.Euler(0f, yw + hop * 12f * Mathf.Sin(since * 60f), 0f);
                s.Clone.transform.position = tr + Vector3.up * (hop * 0.25f);
                ApplyFlash(s);
                // Für den Besitzer in der Ich-Perspektive nur der Schatten der Verkleidung,
                // sonst normal sichtbar.
                var shadow = c.IsLocal && !ThirdPersonActive ? ShadowCastingMode.ShadowsOnly : ShadowCastingMode.On;
                s.Clone.GetComponentsInChildren<MeshRenderer>(RendBuf);
                foreach (var r in RendBuf)
                    if (r.shadowCastingMode != shadow) r.shadowCastingMode = shadow;
            }
        }

        /// <summary>
        /// Clears both tables and the local horn, lock and camera state, restores every hidden body
        /// and destroys all clones.
        /// </summary>
        internal static void Reset()
        {
            Mine.Clear();
            Read.Clear();
            _readRef = null;
            _master = false;
            _tauntRun = int.MinValue;
            _tauntReadyAt = 0f;
            _wasDisguised = _localLocked = _thirdPerson = false;
            foreach (var kv in Visible)
            {
                Restore(kv.Value);
                if (kv.Value.Clone != null) UnityEngine.Object.Destroy(kv.Value.Clone);
            }
            Visible.Clear();
        }

        /// <summary>
        /// Binds each key only once, then puts the runner, third-person camera and hit marker
        /// components on the provided host.
        /// </summary>
        [PmfBoot(119)]
        internal static void Boot(BootContext ctx)
        {
            var cfg = ctx?.Config ?? Plugin.Instance?.Config;
            if (cfg != null && DisguiseKey == null)
                DisguiseKey = cfg.Bind("Teams", "DisguiseKey", Key.G,
                    "Prop Hunt: Taste zum Verwandeln in das angeschaute Objekt (Input-System-Name, z. B. G, V, F).");
            if (cfg != null && LockKey == null)
                LockKey = cfg.Bind("Teams", "LockKey", Key.X,
                    "Prop Hunt: Taste zum Festhalten der Verkleidung (stillstehen, Drehung einfrieren, umschauen geht weiter).");
            if (cfg != null && ThirdPersonKey == null)
                ThirdPersonKey = cfg.Bind("Teams", "ThirdPersonKey", Key.T,
                    "Prop Hunt: Taste für die dritte Person der Verwandelten (sich selbst sehen; nach dem Verwandeln automatisch an).");
            if (cfg != null && TauntKey == null)
                TauntKey = cfg.Bind("Teams", "TauntKey", Key.H,
                    "Prop Hunt: Taste für die Hupe der Versteckten (verrät das Versteck, Abklingzeit laut Karte).");
            var host = ctx?.Host;
            // Without a provided host, a new object is created and kept across scene loads.
            if (host == null) { host = new GameObject("LorviNex_Disguise"); UnityEngine.Object.DontDestroyOnLoad(host); }
            host.AddComponent<Runner>();
            host.AddComponent<ThirdPersonCam>();
            host.AddComponent<HitMarker>();
        }

        /// <summary>
        /// Drives the per-frame work: network state and input in Update, drawing in LateUpdate.
        /// </summary>
        private sealed class Runner : MonoBehaviour
        {
            private float _warnAt;

            private void Update()
            {
                try
                {
                    if (Active)
                    {
                        if (PhotonNetwork.IsMasterClient)
                        {
                            // A client that has just become master seeds Mine from the last read
                            // table, so existing disguises survive the switch.
                            if (!_master)
                            {
                                _master = true;
                                ReadRoom();
                                Mine.Clear();
                                foreach (var kv in Read) Mine[kv.Key] = kv.Value;
                            }
                            // Publishing happens at most every 0.25 s of unscaled time.
                            if (Time.unscaledTime >= _nextTick)
                            {
                                _nextTick = Time.unscaledTime + 0.25f;
                                MasterTick();
                            }
                        }
                        else
                        {
                            // A client that is not master drops master status and follows the room
                            // property.
                            _master = false;
                            ReadRoom();
                        }
                        // Local keys and the timed horns run on every client while active.
                        LocalInput();
                        IntervalTick();
                    }
                }
                catch (Exception e) { Warn(e); }
            }

            private void LateUpdate()
            {
                // Runs even when inactive, because Draw then uses the empty table and removes all
                // clones.
                try { Draw(); }
                catch (Exception e) { Warn(e); }
            }

            private void Warn(Exception e)
            {
                // Logs at most one warning every 10 s, so a repeating error does not flood the
                // log.
                if (Time.unscaledTime < _warnAt) return;
                _warnAt = Time.unscaledTime + 10f;
                TeamLog.Warn("Verwandlung: " + e.Message);
            }
        }
    }
}
