#nullable disable
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using LorviNex.Build;
using LorviNex.Format;
using LorviNex.Generation;
using LorviNex.Net;
using UnityEngine;

namespace LorviNex.Teams
{
    // Battle-Royale-Absprung: ein Flugzeug fliegt zu Rundenbeginn einen zufälligen Kurs über das Gebiet.
    // Die Spieler werden auf ihren Sitz gewarpt, springen mit der Leertaste ab, lenken mit WASD und öffnen den Fallschirm.
    // Die Strecke führt über das Gebiet hinweg; kurz vor ihrem Ende springt jeder automatisch ab.
    // Fallschirmhöhe, Gleit- und Sinkgeschwindigkeit kommen aus den Regeln.
    internal static class RoyaleDrop
    {
        internal enum Stage { None, Boarding, Riding, Falling, Gliding, Landed }
        internal static Stage State { get; private set; } = Stage.None;

        private static Vector2 _start, _dir;            // Start der Strecke (Kreisrand) + Richtung (gelost je Lauf)
        private static float _length, _speed, _alt;
        private static int _seat;
        private static bool _haveLine;
        private static Transform _plane, _prop;
        private static RoyaleRules _rules;
        private static float _stageSince;
        private static bool _jumpPrev, _jumpEdge;
        // Fallstatus-Diagnose (vom Tick erfasst, im Fallen angezeigt): Höhe über Grund und Fallrate
        internal static float LastAgl = -1f;
        internal static bool ForceJump;                                   // Debug-Taste: nächsten Frame als Sprung werten
        internal static float LastVy, LastHz, LastTarget;                 // Geschwindigkeitsregler-Diagnose
        private static readonly RaycastHit[] Hits = new RaycastHit[16];  // keine Allokation pro Boden-Raycast
        private static int _groundMask = -1;

        internal static bool Airborne => State == Stage.Boarding || State == Stage.Riding || State == Stage.Falling || State == Stage.Gliding;
        internal static float Progress => _haveLine && _length > 0f ? Mathf.Clamp01((Elapsed * _speed) / _length) : 0f;
        internal static Vector3 PlanePos => _haveLine ? PosAt(Elapsed) : Vector3.zero;
        /// <summary>
        /// A negative or missing round time counts as 0, so before the round clock starts the plane
        /// waits at the start of the track.
        /// </summary>
        private static float Elapsed => TeamMatch.RoundElapsed(SessionState.Room) is double d && !(d < 0) ? (float)d : 0f;

        private static Vector3 PosAt(float t)
        {
            // The distance is capped at the track length plus 200 m, so the plane stops at that
            // point instead of flying on. With a 304 m track it halts 504 m from the start.
            var d = _start + _dir * Mathf.Min(t * _speed, _length + 200f);
            return new Vector3(d.x, _alt, d.y);
        }

        // ─── Start der Runde ───
        internal static void Begin(Character c, RoyaleRules r, Vector2 center, float radius, float baseY)
        {
            _rules = r;
            var room = SessionState.Room;
            // The course depends only on the room seed and run number, so every client that shares
            // them draws the same angle and track without syncing it.
            var rnd = new System.Random(room.Seed * 5 + room.Run * 23);
            double angle = rnd.NextDouble() * Math.PI * 2d;                    // Kursrichtung aus dem Seed des Laufs
            _dir = new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle));
            // The margin is applied on both sides of the center, so the track starts and ends
            // outside the area. With a radius of 100, the margin is 152, the track is 304 m, and
            // it starts 152 m before the center.
            float margin = radius * 1.12f + 40f;
            _start = center - _dir * margin;                       // Mitte der Strecke über dem Gebiet
            _length = margin * 2f;
            _speed = Mathf.Clamp(r.PlaneSpeed, 8f, 80f);
            // Flugweg frei halten: Geländespitzen entlang der Strecke abtasten (Gebietsmitte allein genügt
            // für ebene Areale, wäre aber neben steilen Wänden gefährlich).
            float peak = baseY;
            const int samples = 40;
            for (int i = 0; i <= samples; i++)
            {
                var p = _start + _dir * (_length * i / samples);
                // Each sample ray starts at 3000 m and reaches down 6000 m, so terrain between
                // -3000 and 3000 is found. Misses leave the peak unchanged.
                if (Physics.Raycast(new Vector3(p.x, 3000f, p.y), Vector3.down, out var h, 6000f,
                        LayerMask.GetMask("Terrain", "Map"), QueryTriggerInteraction.Ignore))
                    peak = Mathf.Max(peak, h.point.y);
            }
            // The altitude is at least 60 m (or the rule's Drop) above baseY and always 45 m above
            // the highest sampled terrain point. With baseY 0, Drop 50 and a peak of 80, the
            // altitude is max(60, 125) = 125.
            _alt = Mathf.Max(baseY + Mathf.Max(60f, r.Drop), peak + 45f);
            var peers = PhotonNetwork.PlayerList.OrderBy(p => p.ActorNumber).ToList();
            // Seats are ranked by ascending actor number, so each client gets a distinct, stable
            // seat. If the local player is not in the list, FindIndex returns -1 and this clamps
            // it to seat 0.
            _seat = Math.Max(0, peers.FindIndex(p => p.ActorNumber == PhotonNetwork.LocalPlayer.ActorNumber));
            _haveLine = true;
            EnsurePlane();
            SetStage(Stage.Boarding);
            TeamLog.Info($"Battle Royale: Flugzeug von {_start} Richtung {_dir} auf {_alt:0} m, {_speed:0} m/s, {_length:0} m – Sitz {_seat}.");
            if (Plugin.Instance != null) Plugin.Instance.StartCoroutine(Board(c));
        }

        private static IEnumerator Board(Character c)
        {
            // Boarding waits at most 15 s for spawn placement. After that it warps anyway.
            float until = Time.time + 15f;
            yield return new WaitForSeconds(0.8f);
            while (SpawnPlacer.Pending && Time.time < until) yield return new WaitForSeconds(0.25f); // Spielverteilung zuerst
            // If the character died or the stage changed during the wait, the warp is skipped, so
            // a reset round never pulls the player back into the plane.
            if (c == null || c.data == null || c.data.dead || State != Stage.Boarding) yield break;
            try { c.photonView.RPC("WarpPlayerRPC", RpcTarget.All, SeatPos(), true); }
            catch (Exception e) { TeamLog.Warn("Flugzeug: " + e.Message); }
            yield return new WaitForSeconds(0.35f);
            // This only advances if nothing else changed the stage during the short settle delay
            // after the warp.
            if (State == Stage.Boarding) SetStage(Stage.Riding);
        }

        internal static void Reset()
        {
            State = Stage.None;
            _haveLine = false;
            ForceJump = false;
            if (_plane != null) _plane.gameObject.SetActive(false);
        }

        private static void SetStage(Stage s) { State = s; _stageSince = Time.time; }

        // Sitzpositionen: 3 Plätze je Reihe, fest per Sitzrang (Actor) – im Koordinatensystem des Flugzeugs.
        private static Vector3 SeatPos()
        {
            int row = _seat / 3, col = _seat % 3;
            // Seats run three per row, and each further row is 1.5 m toward the tail. Seat 4 is
            // row 1, column 1, which gives the local point (0, 2.35, -0.3).
            var local = new Vector3((col - 1) * 1.5f, 2.35f, 1.2f - row * 1.5f); // über dem Sitz, weitere Reihen Richtung Heck (-Z)
            return PlaneRot() * local + PlanePos;
        }

        private static Quaternion PlaneRot() => Quaternion.LookRotation(new Vector3(_dir.x, 0f, _dir.y), Vector3.up);

        // ─── Tick: Plane-Bewegung, Stufenwechsel nach Strecke ───
        internal static void Update()
        {
            // Sprungflanke wird je Frame registriert, weil FixedUpdate mehrfach je Frame laufen kann
            // und das Kantenflag sonst je Teilschritt verbrauchen würde.
            var peek = Character.localCharacter;
            bool jp = peek != null && peek.input != null && peek.input.jumpIsPressed;   // input kann mitten im Spiel null sein
            if (jp && !_jumpPrev) _jumpEdge = true;   // akkumuliert zwischen zwei Frames
            _jumpPrev = jp;
            if (ForceJump) { _jumpEdge = true; ForceJump = false; }  // Debug-Taste löst genau diesen Pfad aus
            if (!_haveLine) return;
            float t = Elapsed;
            // The plane is hidden 160 m past the track end, before PosAt stops moving it at 200 m.
            bool alive = t * _speed < _length + 160f;                 // nach der letzten Stelle verschwindet das Flugzeug
            if (_plane != null)
            {
                if (_plane.gameObject.activeSelf != alive) _plane.gameObject.SetActive(alive);
                if (alive)
                    _plane.SetPositionAndRotation(PosAt(t), PlaneRot());
                if (_prop != null) _prop.localRotation = Quaternion.Euler(0f, 0f, Time.time * 900f % 360f);
            }
            var c = Character.localCharacter;
            if (c == null || c.data == null) return;
            // After death the stage becomes Landed, which stops the riding and falling logic but
            // keeps the line active.
            if (c.data.dead) { if (State != Stage.None) SetStage(Stage.Landed); return; }
            switch (State)
            {
                case Stage.Riding:
                    // If the player never presses the key, release happens automatically once 94 %
                    // of the track is flown.
                    if (_jumpEdge || Progress > 0.94f) Release(c);   // Leertaste oder Strecke zuende
                    break;
                case Stage.Falling:
                    // Presses in the first 0.35 s of falling are ignored, so the chute cannot open
                    // right after leaving the seat.
                    if (_jumpEdge && Time.time - _stageSince > 0.35f) OpenChute(c, "Leertaste");
                    break;
            }
            // The edge is cleared every frame, even when no stage used it, so a press only counts
            // in the frame it is seen.
            _jumpEdge = false;   // Sprungflanke verbraucht
        }

        // ─── Physik je FixedUpdate ───
        internal static void FixedUpdate()
        {
            var c = Character.localCharacter;
            if (c == null || c.data == null || c.data.dead || !_haveLine) return;
            switch (State)
            {
                case Stage.Riding:
                    Hold(c);
                    break;
                case Stage.Falling:
                    FreeFall(c);
                    break;
                case Stage.Gliding:
                    GlideStep(c);
                    if (c.data.isGrounded || c.data.isClimbing)   // Boden berührt – außer auf dem Flugzeugdach
                    {
                        if (!OnPlane(c)) { SetStage(Stage.Landed); TeamLog.Info("Battle Royale: gelandet."); }
                    }
                    break;
                case Stage.Landed:
                    // Nachlande-Sicherung: ist der Spieler innerhalb von 60 s nach der Landung wieder
                    // mehr als 12 m über Grund in der Luft, fällt er erneut.
                    if (Time.time - _stageSince < 60f && !c.data.isGrounded && !c.data.isClimbing && GroundBelow(c) > 12f)
                        SetStage(Stage.Falling);
                    break;
            }
        }

        private static void Hold(Character c)
        {
            var hips = c.GetBodypartRig(BodypartType.Hip);
            if (hips == null) return;
            Vector3 off = SeatPos() - hips.position;
            // Only a downward correction of up to 0.5 m per step is allowed. Offsets inside ±0.5 m
            // are scaled to a fifth, so a 0.4 m offset moves the body 0.08 m.
            off.y = Mathf.Max(off.y, -0.5f);                 // Abwärtskorrektur begrenzen
            if (off.y < 0.5f && off.y > -0.5f) off.y *= 0.2f; // mittlere Zone: sanft dämpfen
            Vector3 vel = new Vector3(_dir.x, 0f, _dir.y) * _speed;
            foreach (var b in c.refs.ragdoll.partList)
            {
                // Kinematic parts are skipped here and in every velocity loop, because their
                // velocity is not driven by physics.
                if (b == null || b.Rig == null || b.Rig.isKinematic) continue;
                Vector3 tgt = b.Rig.position + off;
                b.transform.position = tgt;                   // selber Zielpunkt auch am GameObject
                b.Rig.position = tgt;
                var v = b.Rig.linearVelocity;
                // Upward vertical velocity is capped at 0.5 m/s. Horizontal velocity is forced to
                // the plane's, so the body travels along with the seat.
                b.Rig.linearVelocity = new Vector3(vel.x, Mathf.Min(v.y, 0.5f), vel.z);
            }
            // Fall- und Bodenzeit zurücksetzen, damit kein Fallschaden entsteht.
            c.data.sinceGrounded = 0f;
            c.data.fallSeconds = 0f;
        }

        // ─── Abspringen: halbe Fluggeschwindigkeit entlang der Strecke, leicht nach oben ───
        private static void Release(Character c)
        {
            // With a speed of 40, the body leaves at 20 m/s along the track and 2 m/s upward.
            Vector3 v = new Vector3(_dir.x, 0f, _dir.y) * (_speed * 0.5f) + Vector3.up * 2f;
            foreach (var b in c.refs.ragdoll.partList)
            {
                if (b == null || b.Rig == null || b.Rig.isKinematic) continue;
                b.Rig.linearVelocity = v;
            }
            // The fall's horizontal velocity starts at the release velocity, so steering blends
            // away from it gradually.
            _airVel = new Vector2(v.x, v.z);
            SetStage(Stage.Falling);
            TeamLog.Info($"Battle Royale: abgesprungen bei {c.Center} ({Progress:P0} der Strecke).");
        }

        // Wunschrichtung aus WASD relativ zur Blickrichtung (W/S = vorne/hinten, A/D = seitlich)
        private static Vector3 Steer(Character c, float speed)
        {
            Vector2 mv = c.input != null ? c.input.movementInput : Vector2.zero;
            Vector3 f = c.data.lookDirection_Flat; f.y = 0f;
            Vector3 r = c.data.lookDirection_Right; r.y = 0f;
            return Vector3.ClampMagnitude(f.normalized * mv.y + r.normalized * mv.x, 1f) * speed;
        }

        // nächster Boden unter der Mitte (Map/Terrain; Teile des Flugzeugs werden übersprungen)
        private static float GroundBelow(Character c)
        {
            Vector3 center = c.Center;
            if (_groundMask == -1) _groundMask = LayerMask.GetMask("Terrain", "Map");  // einmal cachen (Hot Path)
            int n = Physics.RaycastNonAlloc(center, Vector3.down, Hits, 2000f, _groundMask, QueryTriggerInteraction.Ignore);
            // If nothing is hit within 2000 m, the result is 2000. That keeps the chute closed
            // when no ground is found.
            float best = 2000f;
            for (int i = 0; i < n; i++)
            {
                var col = Hits[i].collider;     // leere Treffer überspringen
                if (col == null) continue;
                // Hits on the plane's own colliders are skipped, so its wooden floor never counts
                // as ground.
                if (_plane != null && col.transform.IsChildOf(_plane)) continue;
                best = Mathf.Min(best, Hits[i].distance);
            }
            return best;
        }

        // Steht der Spieler auf dem Flugzeug? Reine Geometrie im lokalen Koordinatensystem des Flugzeugs.
        private static bool OnPlane(Character c)
        {
            if (_plane == null || !_plane.gameObject.activeSelf) return false;
            var lp = _plane.InverseTransformPoint(c.Center);
            // The box is in the plane's local meters, just above the wooden floor at y 1.75, and
            // spans roughly its length and width.
            return Mathf.Abs(lp.x) < 3.5f && lp.z > -7f && lp.z < 5.5f && lp.y > 1.2f && lp.y < 5f;
        }

        private static void FreeFall(Character c)
        {
            float agl = GroundBelow(c);
            var v = c.GetBodypartRig(BodypartType.Hip)?.linearVelocity ?? Vector3.zero;
            LastAgl = agl; LastVy = v.y;
            // Fallschirmhöhe: mindestens 12 m über Grund + 0.8 m je m/s schneller-als-20-Fall (Sturz = früher).
            float openAt = Mathf.Max(_rules?.OpenHeight ?? 30f, 12f) + Mathf.Max(0f, -v.y - 20f) * 0.8f;
            // While the player is still on the plane box, neither the chute nor steering is
            // handled.
            if (OnPlane(c)) return;   // sobald auf dem Dach, nichts treiben
            if (agl < openAt) { OpenChute(c, $"Höhe {agl:0} < {openAt:0} m"); return; }
            // The 0.4 s grace keeps a grounded flag that is still set from the plane from opening
            // the chute at once.
            if (c.data.isGrounded && Time.time - _stageSince > 0.4f) { OpenChute(c, "am Boden"); return; }
            Vector3 t = Steer(c, 16f);                                       // kleine Steuerung im Sturz
            // The blend is 2.5 % per physics step, so free-fall steering reacts slowly. The target
            // is limited to 16 m/s.
            _airVel = Vector2.Lerp(_airVel, new Vector2(t.x, t.z), 0.025f);
        }

        private static float _airY;   // Sinkrate je FixedUpdate während Glide (Apply hält sie)
        private static Vector2 _airVel;   // Horizontalgeschwindigkeit je FixedUpdate – einziger Halter im Fallstatus

        private static void GlideStep(Character c)
        {
            // The rule values are clamped to 2–40 m/s for gliding and 1–20 m/s for sinking.
            // Without rules, 12 and 6 are used.
            float speed = Mathf.Clamp(_rules?.Glide ?? 12f, 2f, 40f);
            float descent = Mathf.Clamp(_rules?.Descent ?? 6f, 1f, 20f);
            Vector3 target = Steer(c, speed);
            _airVel = Vector2.Lerp(_airVel, new Vector2(target.x, target.z), 0.06f);
            // The sink rate eases toward the descent speed by 8 % per step, starting from the fall
            // speed set when the chute opened.
            _airY = Mathf.Lerp(_airY, -descent, 0.08f);
            // Durchsetzung in Apply (nach der Kraftsummierung des Spiels, je Bodypart).
            var v = c.GetBodypartRig(BodypartType.Hip)?.linearVelocity ?? Vector3.zero;   // für den Status-Anzeiger
            LastVy = v.y; LastHz = new Vector2(v.x, v.z).magnitude; LastTarget = target.magnitude;
        }

        /// <summary>Setzt je FixedUpdate nach den Kräften des Spiels die Geschwindigkeit der Bodyparts.</summary>
        internal static void Apply(Character c)
        {
            // nur der lokale Spieler und nur in der Luft
            if (c == null || c != Character.localCharacter || c.data == null || c.data.dead || c.data.isGrounded || c.data.isClimbing) return;
            // While the player is falling but on the plane, velocities are left to the game.
            if (State == Stage.Falling && !OnPlane(c))
            {
                // Horizontalgeschwindigkeit direkt setzen, Sinken auf höchstens 42 m/s begrenzen,
                // aufwärts bleibt unberührt.
                foreach (var b in c.refs.ragdoll.partList)
                {
                    if (b == null || b.Rig == null || b.Rig.isKinematic) continue;
                    var bv = b.Rig.linearVelocity;
                    // Only downward speed is limited to 42 m/s. Upward motion and slower falls
                    // keep their value, while the horizontal velocity is fully replaced.
                    b.Rig.linearVelocity = new Vector3(_airVel.x, Mathf.Max(bv.y, -42f), _airVel.y);
                }
            }
            else if (State == Stage.Gliding)
            {
                // Gleitgeschwindigkeit und Sinkrate je Bodypart setzen.
                foreach (var b in c.refs.ragdoll.partList)
                {
                    if (b == null || b.Rig == null || b.Rig.isKinematic) continue;
                    // Gliding replaces all three velocity components, so the game's own forces
                    // have no effect on them in this stage.
                    b.Rig.linearVelocity = new Vector3(_airVel.x, _airY, _airVel.y);
                }
            }
        }

        private static void OpenChute(Character c, string why)
        {
            // The glide starts from the current vertical speed, so the sink rate blends from there
            // instead of jumping. If the hip is missing, -10 is used.
            _airY = c.GetBodypartRig(BodypartType.Hip)?.linearVelocity.y ?? -10f;
            // If SetParachute throws, the stage still becomes Gliding, so the velocity control
            // applies even without the visual.
            try { c.refs.balloons.SetParachute(true); }   // Fallschirm des Spiels
            catch (Exception e) { TeamLog.Warn("Fallschirm: " + e.Message); }
            SetStage(Stage.Gliding);
            TeamLog.Info($"Battle Royale: Fallschirm offen ({why}), {GroundBelow(c):0} m über dem Boden.");
        }

        // ─── Hinweise ───
        private static readonly GUIContent HintContent = new GUIContent();   // wiederverwendet, keine Allokation je Frame
        internal static void OnGUI()
        {
            // Drawing happens only in the Repaint event, so the label is not drawn again for
            // layout or input events.
            if (Event.current.type != EventType.Repaint || !_haveLine) return;
            if (LorviNex.Editor.EditorMode.Active || LoadingScreenHandler.loading || !WorldUi.InIsland) return;
            string line = State switch
            {
                Stage.Riding => Loc.Tr("LEERTASTE – abspringen", "SPACE – jump"),
                Stage.Falling => Loc.Tr("LEERTASTE – Fallschirm öffnen  ·  WASD – lenken", "SPACE – open parachute  ·  WASD – steer"),
                Stage.Gliding => Loc.Tr("WASD – gleiten", "WASD – glide"),
                _ => null
            };
            if (line == null) return;
            float s = TeamUi.UiScale;
            var st = TeamUi.Style(Mathf.RoundToInt(22 * s), TextAnchor.MiddleCenter, bold: true);
            HintContent.text = line;
            var sz = st.CalcSize(HintContent);
            // The box is centered horizontally, padded by 20 scaled pixels on each side, with its
            // top edge at 72 % of the screen height.
            var r = new Rect((Screen.width - sz.x - 40f * s) * 0.5f, Screen.height * 0.72f, sz.x + 40f * s, 44f * s);
            var prev = GUI.color; GUI.color = new Color(0, 0, 0, 0.55f);
            GUI.DrawTexture(r, Texture2D.whiteTexture); GUI.color = prev;
            GUI.Label(r, line, st);
        }

        // ─── Flugzeugmesh aus Primitives: Rumpf, Fenster, Tragfläche, Heckflosse, Propeller ───
        private static void EnsurePlane()
        {
            // The plane is built once and reused on later rounds. Reset only deactivates it.
            if (_plane != null) { _plane.gameObject.SetActive(true); return; }
            var root = new GameObject("LorviNex_RoyalePlane");
            // DontDestroyOnLoad keeps the cached transform valid across scene loads.
            UnityEngine.Object.DontDestroyOnLoad(root);
            _plane = root.transform;
            var white = Mat(new Color(0.95f, 0.95f, 0.93f));
            var blue = Mat(new Color(0.18f, 0.34f, 0.78f));
            var wood = Mat(new Color(0.55f, 0.38f, 0.22f));
            var dark = Mat(new Color(0.15f, 0.15f, 0.17f));
            // Rumpf (zur Fluglinie längs +Z)
            Part(PrimitiveType.Capsule, root.transform, new Vector3(0f, 0f, 0f), Quaternion.Euler(90f, 0f, 0f), new Vector3(3.2f, 8.5f, 3.2f), white);
            Part(PrimitiveType.Cylinder, root.transform, new Vector3(0f, -0.2f, 0f), Quaternion.Euler(90f, 0f, 0f), new Vector3(3.26f, 3.2f, 3.26f), blue);
            Part(PrimitiveType.Cube, root.transform, new Vector3(0f, 0.2f, 1f), Quaternion.identity, new Vector3(24f, 0.35f, 3.6f), white);          // Tragfläche
            Part(PrimitiveType.Cube, root.transform, new Vector3(-10.5f, 0.25f, 1f), Quaternion.identity, new Vector3(3f, 0.38f, 3.62f), blue);      // Flügelspitzen
            Part(PrimitiveType.Cube, root.transform, new Vector3(10.5f, 0.25f, 1f), Quaternion.identity, new Vector3(3f, 0.38f, 3.62f), blue);
            Part(PrimitiveType.Cube, root.transform, new Vector3(0f, 1.9f, -7.2f), Quaternion.identity, new Vector3(0.35f, 3.2f, 2.4f), blue);      // Leitflosse
            Part(PrimitiveType.Cube, root.transform, new Vector3(0f, 0.5f, -7.4f), Quaternion.identity, new Vector3(8f, 0.3f, 1.8f), white);        // Höhenruder
            // Fenster/Cockpit vorn
            Part(PrimitiveType.Sphere, root.transform, new Vector3(0f, 0.8f, 6f), Quaternion.identity, new Vector3(2f, 1.3f, 2.2f), Mat(new Color(0.55f, 0.8f, 0.95f)));
            // Propellernabe vorn + rotierender Propeller
            Part(PrimitiveType.Cylinder, root.transform, new Vector3(0f, 0f, 8.6f), Quaternion.Euler(90f, 0f, 0f), new Vector3(0.7f, 0.4f, 0.7f), dark);
            var prop = new GameObject("Propeller").transform;
            prop.SetParent(root.transform, false);
            prop.localPosition = new Vector3(0f, 0f, 9.05f);
            Part(PrimitiveType.Cube, prop, Vector3.zero, Quaternion.identity, new Vector3(5.2f, 0.35f, 0.12f), dark);
            _prop = prop;
            // Boden über dem Rumpf mit Collider, damit die Spieler auf dem Flugzeug stehen können.
            var ramp = Part(PrimitiveType.Cube, root.transform, new Vector3(0f, 1.75f, -0.8f), Quaternion.identity, new Vector3(5f, 0.3f, 10f), wood, true);
            // If the "Map" layer does not exist, NameToLayer returns -1, and layer 0 is used
            // instead.
            ramp.gameObject.layer = LayerMask.NameToLayer("Map") >= 0 ? LayerMask.NameToLayer("Map") : 0; // Map-Schicht, falls vorhanden
            foreach (float sx in new[] { -2.45f, 2.45f })
                Part(PrimitiveType.Cube, root.transform, new Vector3(sx, 2.3f, -0.8f), Quaternion.identity, new Vector3(0.12f, 0.12f, 10f), wood);
        }

        // keepCollider=true behält den Collider; sonst wird er entfernt.
        private static Transform Part(PrimitiveType type, Transform parent, Vector3 pos, Quaternion rot, Vector3 scale, Material mat, bool keepCollider = false)
        {
            var o = GameObject.CreatePrimitive(type);
            o.transform.SetParent(parent, false);
            o.transform.localPosition = pos; o.transform.localRotation = rot; o.transform.localScale = scale;
            // Destroy removes the collider at the end of the frame, not immediately.
            if (!keepCollider) UnityEngine.Object.Destroy(o.GetComponent<Collider>());   // reine Optik
            var r = o.GetComponent<MeshRenderer>();
            if (mat != null) r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            return o.transform;
        }

        private static Material Mat(Color c)
        {
            var sh = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
            // If neither shader exists, null is returned, and Part keeps the primitive's default
            // material.
            if (sh == null) return null;
            var m = new Material(sh); if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
            m.color = c; if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.25f);
            return m;
        }
    }

    // Postfix nach CharacterBalloons.FixedUpdate: die Geschwindigkeit wird erst nach den Ballonkräften gesetzt.
    [PmfPatch("teams")]
    [HarmonyPatch(typeof(CharacterBalloons), "FixedUpdate")]
    internal static class RoyaleGlidePatch
    {
        private static void Postfix(CharacterBalloons __instance)
        {
            // Both postfixes call Apply, so the velocity is set again after each of the two
            // components' FixedUpdate. Whichever runs last in a step decides.
            if (RoyaleDrop.State != RoyaleDrop.Stage.Gliding && RoyaleDrop.State != RoyaleDrop.Stage.Falling) return;
            // Exceptions are swallowed so that an error here does not break the game's
            // FixedUpdate.
            try { RoyaleDrop.Apply(__instance.character); } catch { }
        }
    }

    // Postfix nach CharacterMovement.FixedUpdate: ebenso nach den Bewegungskräften des Spiels.
    [PmfPatch("teams")]
    [HarmonyPatch(typeof(CharacterMovement), "FixedUpdate")]
    internal static class RoyaleAirPatch
    {
        private static void Postfix(CharacterMovement __instance)
        {
            if (RoyaleDrop.State != RoyaleDrop.Stage.Gliding && RoyaleDrop.State != RoyaleDrop.Stage.Falling) return;
            try { RoyaleDrop.Apply(__instance.character); } catch { }
        }
    }
}
