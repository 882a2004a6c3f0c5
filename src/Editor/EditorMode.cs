using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using LorviNex.Airport;
using LorviNex.Generation;
using LorviNex.Launch;
using UnityEngine;
using UnityEngine.InputSystem;
using Zorro.Core;

namespace LorviNex.Editor
{
    /// <summary>
    /// The level editor mode. F8 toggles it while a map is loaded.
    ///
    /// The camera roams freely, the character is frozen and invincible, the fog waits and the HUD
    /// is hidden. Every change is kept in the session and autosaved every two minutes.
    /// </summary>
    internal sealed class EditorMode : MonoBehaviour
    {
        internal static EditorMode Instance { get; private set; }
        internal static bool Active => Instance != null && Instance._active;

        private const float AutosaveInterval = 120f;

        private bool _active, _quitting;
        private readonly List<(Rigidbody rb, bool kinematic, bool gravity)> _frozen = new();
        private MapHandler _seenHandler;

        private EditorCamera _camera;
        private EditorUi _ui;
        private EditorTools _tools;

        private float _nextAutosave;
        private bool _invincibleBefore;
        private CursorLockMode _cursorLockBefore;
        private bool _cursorVisibleBefore;
        private static bool _flyModWarned, _uiToolkitChecked;

        internal EditorTools Tools => _tools;

        private void Awake()
        {
            Instance = this;
            _ui = gameObject.AddComponent<EditorUi>();
            // Each component is added disabled-by-default only after creation, so Enter() can hand
            // them the camera before they run; they must stay off until then because _camera is
            // null outside editing.
            gameObject.AddComponent<PrefabIcons>();
            gameObject.AddComponent<MaterialIcons>();
            _tools = gameObject.AddComponent<EditorTools>();
            _ui.enabled = false;     // they turn on when the editor turns on
            _tools.enabled = false;
            // Unsubscribed in OnDestroy; without that the static event would keep calling into a
            // destroyed instance.
            Loc.Changed += CmDropToast;
        }

        /// <summary>A toast written in the other language must not linger.</summary>
        private static void CmDropToast() => EditorSession.StatusUntil = 0f;

        private float _fogWaitBefore = -1f;
        private float _autoEnterAt = -1f;     // when a launch asked for the editor
        private bool _hudWasEnabled = true;   // so the HUD comes back as the game had it


        private void Update()
        {
            long fTicks = Bridge.DebugFrames.Begin(); long fMem = Bridge.DebugFrames.BeginMem();
            try { UpdateInner(); }
            finally
            {
                Bridge.DebugFrames.End("EditorMode.Update", fTicks);
                Bridge.DebugFrames.EndMem("EditorMode.Update", fMem);
            }
        }

        private void UpdateInner()
        {
            var kb = Keyboard.current;
            if (kb == null) return;

            // A build in progress owns the map – the editor waits until it is done.
            if (ForgeLoad.Busy)
            {
                // Resetting here means the 1.5 s settle delay in AutoEnter starts over after the
                // build, instead of firing the moment Busy clears.
                _autoEnterAt = -1f;     // a pending auto-enter waits its turn too
                if (kb.f8Key.wasPressedThisFrame && !_quitting)
                    EditorSession.Say(Loc.Tr("Die Karte wird noch aufgebaut – den Editor gibt es danach (F8).", "The map is still being built – the editor opens afterwards (F8)."), 4f);
                return;
            }

            var handler = Singleton<MapHandler>.Instance;
            // The MapHandler singleton is recreated between maps: a new one ends the session,
            // a missing one (or a lost camera) closes the editor.
            bool loaded = _seenHandler != null && !ReferenceEquals(handler, _seenHandler);
            bool lost = _active && (handler == null || _camera == null);
            // Leave() runs before _seenHandler is updated and before the load check, so the
            // autosave in Leave still belongs to the old session.
            if (lost) Leave();   // map left → menu
            if (loaded)   // a load ends waiting for an exit
            {
                EditorSession.EndSession();
                // A new map is the only thing that clears the quitting latch besides a failed
                // quit; until then F8 and auto-enter stay silent.
                _quitting = false;
            }
            _seenHandler = handler;

            if (lost) return;
            if (_quitting) return;

            if (kb.f8Key.wasPressedThisFrame && !EditorUi.ModalOpen && !WorkshopPanel.IsOpen)
            {
                // Leaving is always allowed; only entering depends on the launch mode.
                if (_active || LaunchPlan.EditorAllowed)
                    Toggle();
                else
                {
                    string mode = LaunchPlan.Label("edit");
                    EditorSession.Say(Loc.Tr("Editor nur im Abflug-Modus „" + mode + "“ – am Terminal wählen.", "The editor only works in “" + mode + "” mode – choose it at the departure terminal."), 5f);
                }
            }
            // A launch that asked for the editor keeps the request alive until the map and
            // player have settled.
            if (!_active && LaunchPlan.EditRequested) AutoEnter();
            if (!_active) return;

            // Autosave – cheap, writes only when something changed.
            if (Time.unscaledTime > _nextAutosave)
            {
                // Unscaled time, so a paused or slowed game (timeScale 0) still autosaves every
                // 120 s.
                _nextAutosave = Time.unscaledTime + AutosaveInterval;
                EditorSession.Autosave();
            }

            // Pieces follow the focused segment's visibility whenever it changes.
            if (SegmentFocus.PiecesDirty) SegmentFocus.ApplyToPieces();

            // Terrain that settled under a mouse button is re-stamped once the button is released.
            var held = Mouse.current;
            // Pump is told each frame whether a button is still held; resnap work waits for
            // release.
            TerrainResnap.Pump(held != null && (held.leftButton.isPressed || held.rightButton.isPressed));
        }

        private void LateUpdate()
        {
            // The game (re)locks the cursor every frame – we keep it free while editing.
            if (!_active) return;
            // Written only when different, so the property is not set every frame once it is
            // already free.
            if (Cursor.lockState != CursorLockMode.None) Cursor.lockState = CursorLockMode.None;
            if (!Cursor.visible) Cursor.visible = true;
        }

        internal void Toggle()     // F8 button on the panel
        {
            if (_active) Leave();
            else Enter();
        }

        internal void SetActive(bool on)
        {
            if (on && !_active) Enter();
            else if (!on && _active) Leave();
        }

        /// <summary>The editor's fly camera rig while the editor is on, otherwise null.</summary>
        internal EditorCamera CameraRig => _active ? _camera : null;

        /// <summary>A launch asked for the editor: once the map has finished its start routine and
        /// no segment jump is pending, wait a short beat, then enter the editor on the segment the
        /// map starts in and look at the player (or at the segment's anchor).</summary>
        private void AutoEnter()
        {
            var handler = Singleton<MapHandler>.Instance;
            // Any unmet condition restarts the wait, so the 1.5 s beat is counted from the moment
            // everything is ready, not from the request.
            if (handler == null || Character.localCharacter == null || !handler.hasFinishedStartRoutine || StartSegmentJumper.Pending > 0) { _autoEnterAt = -1f; return; }
            // First ready frame only arms the timer, e.g. ready at t = 10 s → enter at t = 11.5 s.
            if (_autoEnterAt < 0f) { _autoEnterAt = Time.time + 1.5f; return; }
            if (Time.time < _autoEnterAt) return;

            LaunchPlan.EditRequested = false;
            _autoEnterAt = -1f;
            if (!EditorSession.HasMap) EditorSession.NewMap();    // no build ran – at least have something to work on
            // Clamped so a stored start segment beyond the known segments cannot index past the
            // last one; with SegmentFocus.Count of 0 the upper bound is -1 and the result is -1.
            int seg = EditorSession.HasMap ? Mathf.Clamp(EditorSession.Map.Base.StartSegment, 0, SegmentFocus.Count - 1) : 0;

            Enter();
            // Enter() returns early without setting _active when no MapHandler exists, so the rest
            // must not touch _camera.
            if (!_active) return;    // entering gave up (nothing on the island yet)
            SegmentFocus.Set(seg);
            // Look at the player if we can, else at the segment's anchor.
            Vector3? anchor = Character.localCharacter != null ? Character.localCharacter.Center : SegmentFocus.Anchor(seg);
            if (anchor != null) _camera.LookAt(anchor.Value, 60f);
            string where = SegmentFocus.Label(seg);
            EditorSession.Say(Loc.Tr("Bearbeite " + where + " – nur dieses Segment ist sichtbar, „Sicht“ oben wechselt es. P spielt hier, F8 schließt den Editor.", "Editing " + where + " – only this segment is visible; “View” at the top switches it. P plays right here, F8 closes the editor."), 8f);
        }

        private void Enter()
        {
            if (Singleton<MapHandler>.Instance == null) { EditorSession.Say(Loc.Tr("Editor nur auf der Insel – erst einchecken.", "The editor only works on the island – check in first.")); return; }

            var cam = MainCamera.instance != null ? MainCamera.instance.cam : Camera.main;
            // The editor camera is created before freezing so the LookAt below and the tools have
            // a rig to drive.
            _camera = EditorCamera.Create(cam);

            // Pause the local character: every body stops simulating.
            FreezeCharacter(true);
            WarnFlyModKeys();
            HoldFog(true);     // the fog waits while we edit
            ShowHud(false);    // the editor is a clear screen – HUD is restored on Leave
            SetInvincible(true);

            // The game re-locks the cursor constantly (LateUpdate pins that down) –
            // remember what it was so Leave() can put it back as found.
            _cursorLockBefore = Cursor.lockState;
            _cursorVisibleBefore = Cursor.visible;

            // What the map asks of the native terrain, remembered per map.
            if (EditorSession.BootStripMode == null)
                EditorSession.BootStripMode = EditorSession.Map != null ? EditorSession.Map.Base.StripNative : "none";

            EditorSession.RefreshMarkers();
            // Remember the native pieces at their original places and put scene pieces where the map moved them.
            Build.SegmentPlacer.RememberOriginals(Singleton<MapHandler>.Instance, EditorSession.Map?.Base);
            if (EditorSession.HasMap)
            {
                Build.SegmentPlacer.Apply(EditorSession.Map, null);     // the map on the island right away
                Build.StageFires.Apply(EditorSession.Map, null, false);
            }
            Build.ForgeVisibility.ShowAll();
            EditorSession.SyncCommittedMoves();
            // Invalidate then Ensure forces a fresh scan for this map rather than reusing a
            // catalog from a previous one.
            NativeCatalog.Invalidate();
            NativeCatalog.Ensure();             // the live native catalog for this map
            EditorSession.InvalidateObjects();  // objects themselves are scanned lazily when the panel or picker needs them
            EditorSession.EnsureHistory();      // a map that came without one starts it now

            SegmentFocus.Reapply();
            _nextAutosave = Time.unscaledTime + AutosaveInterval;

            _tools.Camera = _camera;
            _ui.Camera = _camera;
            _tools.enabled = true;
            _ui.enabled = true;
            // Set last: Active and CameraRig report the editor only once every piece above is in
            // place.
            _active = true;

            var player = Character.localCharacter;
            if (player != null) _camera.LookAt(player.Center, 30f);

            EditorSession.Say(EditorSession.HasMap
                ? Loc.Tr("Editor an – Karte „" + EditorSession.Map.Title + "“. H zeigt alle Tasten.", "Editor on – map “" + EditorSession.Map.Title + "”. H shows all shortcuts.")
                : Loc.Tr("Editor an – keine Karte geladen. Im Inspektor „Neue Karte anlegen“. H zeigt alle Tasten.", "Editor on – no map loaded. Use “Create a new map” in the Inspector. H shows all shortcuts."), 6f);
            LogUiToolkitAvailability();
        }

        private void Leave()
        {
            // Terrain that settled under a mouse button is re-stamped before leaving.
            int late = TerrainResnap.Flush();
            if (late > 0) Plugin.Log.LogInfo($"[Forge/Editor] Beim Verlassen {late} Fläche(n) nach dem Modellieren genau neu gestreut.");
            EditorSession.Autosave();

            // Carry the game mode's rules over to the test run.
            try
            {
                LorviNex.Teams.TeamState.SyncLiveRules();
            }
            catch (System.Exception ex) { Plugin.Log.LogWarning($"[Forge/Editor] Spielmodus für den Testlauf übernehmen: {ex.Message}"); }
            SegmentFocus.Restore();
            _tools.enabled = false;
            _ui.enabled = false;
            // The camera may already be gone when Leave runs because it was lost, hence the null
            // check.
            if (_camera != null) _camera.Destroy();
            _camera = null;
            FreezeCharacter(false);
            HoldFog(false);
            ShowHud(true);
            SetInvincible(false);
            Cursor.lockState = _cursorLockBefore;
            Cursor.visible = _cursorVisibleBefore;
            // Cleared last, so Active stays true while teardown runs.
            _active = false;
            EditorSession.Say(EditorSession.Dirty
                ? Loc.Tr("Editor aus. Ungespeicherte Änderungen liegen in map.autosave.json – F8, dann Strg+S.", "Editor off. Unsaved changes are in map.autosave.json – F8, then Ctrl+S.")
                : Loc.Tr("Editor aus.", "Editor off."));
        }

        /// <summary>
        /// „Hauptmenü“ in the editor panel: optionally save first (via <see cref="EditorSession.Save"/>),
        /// otherwise discard the changes, then disconnect and leave the room the game's own way.
        /// </summary>
        internal void QuitToMainMenu(bool save)
        {
            if (_quitting) return;
            // A failed save returns before anything is latched, leaving the editor usable.
            if (save && EditorSession.HasMap && EditorSession.Dirty && !EditorSession.Save()) return;   // stay put so the player can supply a name
            if (!save) EditorSession.DiscardChanges();

            LaunchPlan.EditRequested = false;            // no editor pulled after the visit
            // Set before the disconnect so the frames until the next load ignore F8 and
            // auto-enter.
            _quitting = true;                            // hands input back to the game UI until the next load settles the latch
            _ui.enabled = false;
            _tools.enabled = false;

            try
            {
                Plugin.Log.LogInfo($"[Forge/Editor] Ins Hauptmenü{(save ? "." : " (Änderungen verworfen, Sicherung in map.autosave.json).")}");
                GameHandler.GetService<ConnectionService>().StateMachine.SwitchState<DisconnectingState>(false);
                NetworkConnector.LeaveRoom();
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"[Forge/Editor] Hauptmenü: {e}");
                // On failure the latch is released and the editor closed so the player is not
                // stuck in a disabled editor.
                _quitting = false;
                if (_active) Leave();
                EditorSession.Say(Loc.Tr("Zurück ins Hauptmenü ging nicht – bitte über das Pausenmenü (Esc) verlassen.", "Couldn't return to the main menu – please leave via the pause menu (Esc)."), 6f);
            }
        }

        /// <summary>
        /// The "So Fly" mod toggles the character's flight with a single key, which may collide with
        /// the editor's own keys. One warning per session when its toggle needs no modifier.
        /// </summary>
        private static void WarnFlyModKeys()
        {
            if (_flyModWarned) return;
            try
            {
                if (!Chainloader.PluginInfos.TryGetValue("exampleauthor.So_Fly", out var info)
                    || info?.Instance == null) return;
                string toggle = null;
                bool requireModifier = false;
                foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> kv in info.Instance.Config)
                {
                    if (kv.Key.Key == "FlyToggleKey") toggle = kv.Value.BoxedValue?.ToString();
                    if (kv.Key.Key == "RequireModifierKey" && kv.Value.BoxedValue is bool req) requireModifier = req;
                }

                // A required modifier means the toggle cannot fire from the bare key; no
                // configured toggle means nothing to compare.
                if (requireModifier || string.IsNullOrEmpty(toggle)) return;   // safe combo, or nothing to report
                // Only flag toggles that the editor's own keys use.
                string[] conflictFamily = { "F", "G", "R", "Q", "E", "B", "H", "P", "Delete", "Home" };
                // Exact, case-sensitive match against the key's string form; any other key is left
                // unreported.
                if (System.Array.IndexOf(conflictFamily, toggle) < 0) return;

                // Set only once a conflict is found, so a non-conflicting config is checked again
                // on the next entry.
                _flyModWarned = true;
                Plugin.Log.LogWarning($"[Forge/Editor] Mod „So Fly“ schaltet Flug mit {toggle} ohne Zusatztaste um – im Editor ist {toggle} belegt. Empfehlung: in exampleauthor.So_Fly.cfg RequireModifierKey = true (dann Alt+{toggle}).");
                EditorSession.Say(Loc.Tr("Achtung: Der Mod „So Fly“ schaltet mit " + toggle + " seinen Flug um – auch hier im Editor. Danach fliegt die Figur beim Spielen davon. Abhilfe: in seiner Einstellung RequireModifierKey = true (Alt+" + toggle + ").", "Heads-up: the mod “So Fly” toggles its flight with " + toggle + " – here in the editor too. The character then flies off when you play. Fix: set RequireModifierKey = true in its config (Alt+" + toggle + ")."), 10f);
            }
            catch { }
        }

        /// <summary>
        /// „Spielen“: leave the editor and drop the player at a point of the map – the given spot,
        /// what the camera looks at, the selection, or the camera position.
        /// </summary>
        internal void PlayHere(Vector3? at = null)
        {
            Vector3? target = ResolvePlayPoint(at);
            if (target == null) { EditorSession.Say(Loc.Tr("Kein Boden in Sicht – erst auf ein Stück der Karte schauen oder etwas auswählen, dann „Spielen“ (P).", "No ground in sight – look at part of the map or select something, then “Play” (P)."), 6f); return; }
            Vector3 point = target.Value;

            // Read before Leave, because Leave restores the segment focus.
            int focused = SegmentFocus.Focus;     // which segment the editor was showing

            // Leave must run before teleporting: a frozen, kinematic character would not take the
            // warp.
            Leave();   // character unfrozen, HUD back

            // Jump the game's own way only when the focused segment is not the current one.
            var handler = Singleton<MapHandler>.Instance;
            // A negative focus means no segment is focused and no jump is made.
            if (focused >= 0 && handler != null && focused != handler.currentSegment)
            {
                try
                {
                    MapHandler.JumpToSegmentLogic((Segment)focused, new HashSet<int> { Peak.Network.NetCode.Session.SeatNumber }, repairNets: false, forceJumpAnyway: true);
                    string seg = SegmentFocus.Label(focused);
                    EditorSession.Say(Loc.Tr("Sprung ins Segment " + seg + ".", "Jumping to segment " + seg + "."), 3f);
                }
                catch (System.Exception e) { Plugin.Log.LogError($"[Forge/Editor] Segmentsprung: {e}"); }
            }

            // The playtest guard learns the target before the player is placed there.
            PlaytestGuard.LastPlayTarget = point;
            EditorSession.TeleportPlayer(point);
            StartCoroutine(LandingGuard(point));

            try
            {
                if (FakeItemManager.Instance != null) FakeItemManager.Instance.RefreshList();
            }
            catch (System.Exception e) { Plugin.Log.LogWarning($"[Forge/Editor] FakeItems: {e.Message}"); }

            EditorSession.Say(Loc.Tr("Viel Spaß beim Testen. F8 bringt dich zurück in den Editor.", "Have fun testing. F8 takes you back to the editor."), 4f);
        }

        /// <summary>
        /// After the drop: wait for the warp to finish (bounded), then for two seconds brake ragdoll
        /// parts that move far too fast, unless the editor is back on or the player's own launch or
        /// grapple is moving them. Logs a warning when parts were braked or the landing is far off.
        /// </summary>
        private IEnumerator LandingGuard(Vector3 target)
        {
            var character = Character.localCharacter;
            if (character == null) yield break;

            float start = Time.unscaledTime;
            float maxSpeed = 0f; string fastest = null; int clamped = 0;
            // Waits at least 0.3 s and at most 8 s: the warping flag may not be raised at once,
            // and a stuck warp must not hold the guard forever.
            while (character != null && Time.unscaledTime - start < 8f
                   && (character.warping || Time.unscaledTime - start < 0.3f))
                yield return new WaitForFixedUpdate();

            float settled = Time.unscaledTime;
            while (character != null && Time.unscaledTime - settled < 2f)
            {
                yield return new WaitForFixedUpdate();
                // Re-entering the editor freezes the body again, so braking would fight it.
                if (_active || character.refs?.ragdoll?.partList == null) yield break;
                // The player's own launches and grapples are not clamped.
                if (Build.ForgeLaunch.LastLocalLaunch > Time.unscaledTime - 3f
                    || Build.Items.ForgeGrapple.Pulling(character)) yield break;
                foreach (var bp in character.refs.ragdoll.partList)
                {
                    var rb = bp != null ? bp.Rig : null;
                    if (rb == null || rb.isKinematic) continue;
                    float s = rb.linearVelocity.magnitude;
                    if (s > maxSpeed) { maxSpeed = s; fastest = bp.name; }
                    // Scales speed down to 25 m/s keeping direction, e.g. 50 m/s × 25/50 → 25 m/s;
                    // spin is dropped.
                    if (s > 25f) { rb.linearVelocity *= 25f / s; rb.angularVelocity = Vector3.zero; clamped++; }
                }
            }
            if (character == null) yield break;
            // Inside a gravity field the miss is measured across the local up direction; elsewhere
            // only horizontally on X/Z, so falling height never counts.
            float off = Build.ForgeUp.InField(target) ? Vector3.ProjectOnPlane(character.Center - target, Build.ForgeUp.GravityAt(target)).magnitude
                : Vector3.Distance(new Vector3(character.Center.x, 0f, character.Center.z), new Vector3(target.x, 0f, target.z));
            if (clamped > 0 || off > 6f)
                Plugin.Log.LogWarning($"[Forge/Editor] Hier spielen: Ziel {Build.TerrainBuilder.Fmt(target)}, gelandet {Build.TerrainBuilder.Fmt(character.Center)} ({off:0.#} m daneben), "
                    + $"schnellstes Glied {fastest ?? "-"} {maxSpeed:0.#} m/s, {clamped}× gebremst.");
        }

        /// <summary>
        /// Where “Spielen” drops the player: the given spot, else whatever the camera points at,
        /// else the selection, else the camera position – each settled onto ground.
        /// </summary>
        internal Vector3? ResolvePlayPoint(Vector3? at = null)
        {
            // An explicit spot that finds no ground falls through to the camera ray rather than
            // failing.
            if (at != null && Settle(at.Value, out Vector3 picked)) return picked;

            // What the camera falls on is what the user means.
            if (Physics.Raycast(new Ray(_camera.transform.position, _camera.transform.forward), out RaycastHit hit, 3000f, EditorTools.GroundMask, QueryTriggerInteraction.Ignore)
                && Settle(hit.point, out Vector3 onSight))
                return onSight;

            Vector3? sel = EditorSession.SelectedPosition();
            if (sel != null && Settle(sel.Value, out Vector3 onSel)) return onSel;
            // Last resort: the camera position itself, settled onto whatever ground lies below or
            // just above.
            if (Settle(_camera.transform.position, out Vector3 inFront)) return inFront;
            return null;
        }

        /// <summary>
        /// A point → a standing place: first out of any collider the point sits inside, then a
        /// raycast down, else a short raycast up; false when there is no ground around at all.
        /// </summary>
        private static bool Settle(Vector3 point, out Vector3 standing)
        {
            standing = point;

            Vector3 up = Build.ForgeUp.GravityAt(point);   // "up" for this place
            // Inside a collider: walk up until the sphere is clear again.
            if (Physics.CheckSphere(point, 0.6f, EditorTools.GroundMask, QueryTriggerInteraction.Ignore))
                for (float r = 1f; r <= 80f; r += 1f)
                {
                    Vector3 cand = point + up * r;
                    if (!Physics.CheckSphere(cand, 0.6f, EditorTools.GroundMask, QueryTriggerInteraction.Ignore)) { point = cand; break; }
                }

            // Casts from 2 m above down 302 m, so it covers about 300 m below the point.
            if (Physics.Raycast(point + up * 2f, -up, out RaycastHit up_hit, 302f, EditorTools.GroundMask, QueryTriggerInteraction.Ignore))
            {
                // 0.1 m above the hit keeps the player from starting inside the surface.
                standing = up_hit.point + up * 0.1f;
                return true;
            }
            // Fallback from 4 m below up 6 m, reaching only 2 m above the point, for ground just
            // over it.
            if (Physics.Raycast(point - up * 4f, up, out RaycastHit down_hit, 6f, EditorTools.GroundMask, QueryTriggerInteraction.Ignore))
            {
                standing = down_hit.point + up * 0.1f;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Moving the character while it is frozen (editing): thaw it, warp it, wait for the warp
        /// to settle, then freeze it again.
        /// </summary>
        internal void WarpWhileFrozen(Vector3 position)
        {
            var character = Character.localCharacter;
            if (character == null) return;

            StartCoroutine(Warp());

            IEnumerator Warp()
            {
                FreezeCharacter(false);
                EditorSession.WarpNow(character, position);

                // Hold on until the warp is settled.
                yield return null;
                // Bounded to 5 s so a warp that never clears still refreezes the character.
                float until = Time.unscaledTime + 5f;
                while (character != null && character.warping && Time.unscaledTime < until) yield return null;
                yield return new WaitForFixedUpdate();
                // If the editor was left meanwhile the character stays thawed; Leave already
                // restored it.
                if (character == null || !_active) yield break;
                foreach (var rb in character.GetComponentsInChildren<Rigidbody>(true))
                {
                    // Setting velocity on kinematic bodies is skipped; only simulated parts keep
                    // momentum.
                    if (rb.isKinematic) continue;
                    rb.linearVelocity = Vector3.zero;
                    rb.angularVelocity = Vector3.zero;
                }
                FreezeCharacter(true);
            }
        }

        private void FreezeCharacter(bool freeze)
        {
            var character = Character.localCharacter;
            if (character == null) return;

            if (freeze)
            {
                // Cleared first so a second freeze without a thaw records the current,
                // already-frozen state; a thaw afterwards would then leave the body kinematic.
                _frozen.Clear();
                foreach (var rb in character.GetComponentsInChildren<Rigidbody>(true))
                {
                    _frozen.Add((rb, rb.isKinematic, rb.useGravity));
                    rb.linearVelocity = Vector3.zero;
                    rb.isKinematic = true;
                    rb.useGravity = false;
                }
                return;
            }

            foreach (var (rb, kinematic, grav) in _frozen)
            {
                // Bodies destroyed while frozen are skipped.
                if (rb == null) continue;
                rb.isKinematic = kinematic;
                rb.useGravity = grav;
            }
            _frozen.Clear();
        }

        private void SetInvincible(bool on)
        {
            var character = Character.localCharacter;
            if (character == null || character.data == null) return;
            // The previous value is restored rather than false, so invincibility granted elsewhere
            // survives the editor.
            if (on) { _invincibleBefore = character.data.isInvincible; character.data.isInvincible = true; }
            else character.data.isInvincible = _invincibleBefore;
        }

        /// <summary>The HUD is game UI – the editor is a clear screen.</summary>
        private void ShowHud(bool show)
        {
            var gui = GUIManager.instance;
            if (gui == null || gui.hudCanvas == null) return;
            // The restored value is what the HUD had on entry, not simply visible.
            if (!show) { _hudWasEnabled = gui.hudCanvas.enabled; gui.hudCanvas.enabled = false; }
            else gui.hudCanvas.enabled = _hudWasEnabled;
        }

        /// <summary>The fog waits while editing – its wait time is pushed far out and restored afterwards.</summary>
        private void HoldFog(bool hold)
        {
            var fog = Singleton<OrbFogHandler>.Instance;
            if (fog == null) return;
            if (hold)
            {
                _fogWaitBefore = fog.maxWaitTime;
                // 1e9 s is effectively forever for one editing session.
                fog.maxWaitTime = 1e9f;
            }
            else if (_fogWaitBefore >= 0)
            {
                fog.maxWaitTime = _fogWaitBefore;
                _fogWaitBefore = -1f;
            }
        }

        /// <summary>Logs once whether any UI Toolkit PanelSettings are loaded at runtime.</summary>
        private static void LogUiToolkitAvailability()
        {
            if (_uiToolkitChecked) return;
            // Set before scanning, so even a throwing scan is never repeated.
            _uiToolkitChecked = true;
            var panels = Resources.FindObjectsOfTypeAll<UnityEngine.UIElements.PanelSettings>();
            Plugin.Log.LogInfo(panels.Length > 0
                ? $"[Forge/Editor] UI Toolkit: {panels.Length} PanelSettings gefunden ('{panels[0].name}')."
                : "[Forge/Editor] UI Toolkit: kein PanelSettings zur Laufzeit geladen.");
        }

        private void OnDestroy()
        {
            Loc.Changed -= CmDropToast;
            // Leave still uses Instance-independent state, so it runs before the instance is
            // cleared.
            if (_active) Leave();
            // Cleared only if still this instance, so a newer EditorMode is not unset.
            if (Instance == this) Instance = null;
        }
    }
}
