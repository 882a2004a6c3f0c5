/*
 * Runs a shared-world battle royale mode while the configured game mode is "royale" and the room
 * is running. It builds a sequence of shrinking circles from the room seed and run number, so
 * every client with the same rules computes the same rings. A Runner component attached at boot
 * calls Tick every frame. Tick drops the local player once per run, draws the current ring and a
 * preview of the next, and injures the local character while it stands outside. Current maps
 * elapsed round time onto wait and shrink segments between consecutive circles, and LocalOutside
 * drives a screen tint in OnGUI.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using LorviNex.Build;
using LorviNex.Build.Items;
using LorviNex.Format;
using LorviNex.Generation;
using LorviNex.Launch;
using LorviNex.Net;
using UnityEngine;

namespace LorviNex.Teams;

/// <summary>
/// „Battle Royale": alle teilen sich die Welt. Die Ringe ergeben sich aus Map + Seed, sodass jeder
/// Client dieselben Ringe rechnet. Wer außerhalb des sicheren Kreises steht, nimmt Schaden.
/// </summary>
internal static class MatchRoyale
{
    /// <summary>Ein Ring. Jeder folgende liegt innerhalb des vorigen.</summary>
    struct Circle { internal Vector2 C; internal float R; }

    /// <summary>
    /// Circles[0] is the start ring and Circles[i] the ring reached after phase i, so a built list
    /// holds Phases+1 entries; Current reads Circles[idx + 1].
    /// </summary>
    static readonly List<Circle> Circles = new();
    /// <summary>
    /// The int.MinValue sentinels make the first real run number count as new, which forces a
    /// circle build or a drop.
    /// </summary>
    static int _circlesRun = int.MinValue;
    static int _dropRun = int.MinValue;

    /// <summary>
    /// Set from the circle centre's height and used as the y of the random and fixed drop points
    /// and of the plane drop.
    /// </summary>
    static float _baseY;
    /// <summary>
    /// Seconds spent outside the circle; damage is applied only once this reaches 0.5 s.
    /// </summary>
    static float _damageAcc;
    static RoyaleWall? _wall;
    static RoyaleWall? _nextWall;
    const float WallBottom = -40f;
    const float WallTop = 340f;

    internal static bool Active
    {
        get
        {
            // Any exception while reading the config or session state counts as inactive.
            try { return TeamState.Config.Game?.Mode == "royale" && SessionState.Room.Phase == SessionPhase.Running && LaunchPlan.FlightMode != "edit"; }
            catch { return false; }
        }
    }

    /// <summary>
    /// Without configured royale rules, a fresh RoyaleRules with its defaults is created on every
    /// access.
    /// </summary>
    static RoyaleRules Rules => TeamState.Config.Game?.RoyaleR ?? new RoyaleRules();

    /// <summary>Ringe rechnen: Start = Map-Mittelpunkt/-Radius, Endradius = Radius*EndRatio.</summary>
    static void EnsureCircles()
    {
        RoomSnapshot room = SessionState.Room;
        // A build is reused only for the same run and a non-empty list.
        if (_circlesRun == room.Run && Circles.Count > 0) return;

        _circlesRun = room.Run;
        Circles.Clear();
        RoyaleRules r = Rules;

        var pts = new List<Vector3>();
        for (int i = 0; i < ForgeSpawns.Count; i++) { Transform t = ForgeSpawns.PointTransform(i); if (t != null) pts.Add(t.position); }

        Vector3 center;
        // The centre comes from the configured point first, then the average of the spawn points,
        // then the local character, and finally the origin.
        if (r.Center != null) center = new Vector3(r.Center[0], r.Center[1], r.Center[2]);
        else if (pts.Count > 0) center = pts.Aggregate(Vector3.zero, (a, b) => a + b) / pts.Count;
        else center = Character.localCharacter != null ? Character.localCharacter.Center : Vector3.zero; // Spiel am Ort des Spielers

        // Example: if the farthest spawn is 100 m from the centre horizontally, the start radius
        // is 130; with no spawns and no configured radius it is 150.
        float start = r.Radius > 0 ? r.Radius
                    : pts.Count > 0 ? pts.Max(p => Vector2.Distance(new Vector2(p.x, p.z), new Vector2(center.x, center.z))) + 30f
                    : 150f;

        _baseY = center.y; // Höhe für die Abwurfpunkte

        var rng = new System.Random(room.Seed * 31 + room.Run * 7919);
        var cur = new Circle { C = new Vector2(center.x, center.z), R = start };
        Circles.Add(cur);

        for (int i = 1; i <= r.Phases; i++)
        {
            // The radius falls linearly to start*EndRatio. Example: start 200, Phases 4, EndRatio
            // 0.2 gives 160 at i=1 and 40 at i=4.
            float target = start * (1f - (float)i / r.Phases * (1f - r.EndRatio));
            // Moving the centre by at most the radius difference keeps the new circle inside the
            // old one. Max clamps this to 0 if the target grows.
            float maxShift = Mathf.Max(0f, cur.R - target); // neuer Kreis MUSS im alten liegen
            double a = rng.NextDouble() * Math.PI * 2.0;
            // The square root spreads the offset uniformly over the disk's area instead of
            // bunching it near the centre.
            double d = Math.Sqrt(rng.NextDouble()) * maxShift;
            Circle nxt = new() { C = cur.C + new Vector2((float)(Math.Cos(a) * d), (float)(Math.Sin(a) * d)), R = target };
            Circles.Add(nxt);
            cur = nxt;
        }
    }

    /// <summary>
    /// Aktuelle Radien.
    /// Timeline je Phase: [Wait=warten][Shrink=zum nächsten Ring gleiten].
    /// </summary>
    internal static bool Current(out Vector2 center, out float radius, out int phase, out bool shrinking, out float nextIn, out Vector2 nextCenter, out float nextRadius)
    {
        // These defaults are what callers get on a false return; nextIn stays -1 when no change is
        // coming.
        center = Vector2.zero; radius = 0; phase = 0; shrinking = false; nextIn = -1; nextCenter = Vector2.zero; nextRadius = 0;
        if (!Active) return false;
        EnsureCircles();
        RoyaleRules r = Rules;
        double t = Math.Max(0, TeamMatch.RoundElapsed(SessionState.Room));
        // Example: Wait 60 and Shrink 30 give per 90. At t=80 the code takes idx 0 and u 80, so it
        // is shrinking with k=0.667 and nextIn 10. At t=100 it takes idx 1 and u 10, so it waits
        // on Circles[1] with nextIn 50.
        float per = r.Wait + r.Shrink;
        int idx = (int)(t / per);
        // After the last phase the final circle holds, and the "next" circle equals it.
        if (idx >= r.Phases) { var last = Circles[^1]; center = last.C; radius = last.R; phase = r.Phases; nextCenter = last.C; nextRadius = last.R; return true; }

        float u = (float)(t - idx * per);
        Circle A = Circles[idx], B = Circles[idx + 1];
        phase = idx; nextCenter = B.C; nextRadius = B.R;
        if (u < r.Wait) { center = A.C; radius = A.R; nextIn = r.Wait - u; }
        else { float k = Mathf.Clamp01((u - r.Wait) / r.Shrink); center = Vector2.Lerp(A.C, B.C, k); radius = Mathf.Lerp(A.R, B.R, k); shrinking = true; nextIn = per - u; }
        return true;
    }

    /// <summary>Wände zeichnen und Schaden außerhalb des Kreises verteilen.</summary>
    static void Tick(float dt)
    {
        // While inactive, the walls are hidden and any drop in progress is reset.
        if (!Active) { ShowRings(false); if (RoyaleDrop.State != RoyaleDrop.Stage.None) RoyaleDrop.Reset(); return; }
        Character? me = Character.localCharacter;
        if (me == null || me.data == null) return;

        RoomSnapshot room = SessionState.Room;
        if (!StartCountdown.MatchStarted(room, out _)) return; // vor dem Freisetzen gibt es keinen Kreis

        // Ein neuer Lauf = ein neuer Abwurf.
        if (_dropRun != room.Run) { _dropRun = room.Run; StartDrop(me); }

        if (!Current(out Vector2 c, out float radius, out _, out bool shrinking, out _, out Vector2 nextCenter, out float nextRadius)) return;

        // Both walls are created on the first active tick and reused afterwards.
        if (_wall == null)
        {
            Color wallCol = new(0.52f, 0.20f, 0.95f);
            _wall = new RoyaleWall("LorviNex_RoyaleWall", wallCol, 0.62f, 34f, additive: false);
        }
        if (_nextWall == null)
        {
            // Vorschau des nächsten Kreises
            Color nextCol = new(1f, 1f, 1f);
            _nextWall = new RoyaleWall("LorviNex_RoyaleNext", nextCol, 0.22f, 60f, additive: true);
        }

        // The wall reaches at least WallTop, and 150 m above the player when the player is higher.
        float top = Mathf.Max(WallTop, me.Center.y + 150f);

        // Der aktuelle Kreis
        _wall.Draw(c, radius, WallBottom, top, Time.time);

        // die Vorschau des NÄCHSTEN nur, wenn er sich vom aktuellen unterscheidet
        if (Mathf.Abs(nextRadius - radius) < 0.5f && (nextCenter - c).sqrMagnitude < 0.25f) _nextWall.Show(false);
        else _nextWall.Draw(nextCenter, nextRadius, WallBottom, top * 0.6f, Time.time * 0.6f);

        // Schaden außerhalb des sicheren Kreises: alle 0,5 s
        if (me.data.dead || TeamState.Winner >= 0 || RoyaleDrop.Airborne) { _damageAcc = 0; return; }
        // Distance is measured in the horizontal x/z plane only.
        bool outside = Vector2.Distance(new Vector2(me.Center.x, me.Center.z), c) > radius;
        if (!outside) { _damageAcc = 0; return; }

        _damageAcc += dt;
        if (_damageAcc < 0.5f) return;
        // Damage scales with the accumulated time, so Rules.Damage acts per second. Example:
        // Damage 4 over 0.52 s gives an injury of 2.08.
        ForgeEffects.ChangeStatus(me, CharacterAfflictions.STATUSTYPE.Injury, Rules.Damage * _damageAcc);
        _damageAcc = 0;
    }

    /// <summary>Wie weit steht der Spieler außerhalb des sicheren Kreises? (&lt;= 0 = darin.)</summary>
    internal static float LocalOutside
    {
        get
        {
            Character? me = Character.localCharacter;
            // NaN means there is no local character or no active circle; OnGUI tests for it.
            if (me == null || !Current(out Vector2 c, out float radius, out _, out _, out _, out _, out _)) return float.NaN;
            return Vector2.Distance(new Vector2(me.Center.x, me.Center.z), c) - radius;
        }
    }

    /// <summary>
    /// Abwurf an den Start:
    ///   * plane  – Flug über die Insel
    ///   * random – irgendwo zufällig im Startkreis (gleicher Seed → gleicher Punkt)
    ///   * fixed  – entlang einer gemeinsamen Linie verteilt, reihum (links…rechts)
    ///   * spawn  – dort, wo der Spieler steht
    /// Jeder setzt sich selbst.
    /// </summary>
    static void StartDrop(Character c)
    {
        RoyaleRules r = Rules;
        // A Drop of 0 or less disables the drop; otherwise it is the height above ground for the
        // coroutine modes.
        if (r.Drop <= 0 || Plugin.Instance == null) return;
        EnsureCircles();

        if (r.DropMode == "plane") { RoyaleDrop.Begin(c, r, Circles[0].C, Circles[0].R, _baseY); return; }

        Plugin.Instance.StartCoroutine(Drop(c, DropPoint(c, r), r.Drop));
    }

    static Vector3 DropPoint(Character c, RoyaleRules r)
    {
        // Every mode except spawn works from the start circle.
        Circle c0 = Circles[0];
        RoomSnapshot room = SessionState.Room;
        int actor = PhotonNetwork.LocalPlayer.ActorNumber;
        if (r.DropMode == "spawn") return c.Center;

        if (r.DropMode == "random")
        {
            // A per-actor seed gives each player their own reproducible point within 80% of the
            // start radius.
            var rng = new System.Random(room.Seed * 17 + room.Run * 131 + actor * 977);
            double a = rng.NextDouble() * Math.PI * 2.0;
            double d = Math.Sqrt(rng.NextDouble()) * c0.R * 0.8;
            return new Vector3(c0.C.x + (float)(Math.Cos(a) * d), _baseY, c0.C.y + (float)(Math.Sin(a) * d));
        }

        // fixed
        var shared = new System.Random(room.Seed * 5 + room.Run * 23);
        // This seed is the same for all players, so everyone shares one line direction.
        double ang = shared.NextDouble() * Math.PI * 2.0;
        var dir = new Vector2((float)Math.Cos(ang), (float)Math.Sin(ang));
        // Sorting by actor number makes every client agree on the order; a missing local player
        // falls back to index 0.
        List<Photon.Realtime.Player> players = PhotonNetwork.PlayerList.OrderBy(p => p.ActorNumber).ToList();
        int k = Math.Max(0, players.FindIndex(p => p.ActorNumber == actor));
        // Example: with 3 players, t is 0, 0.5 and 1, which places them at -0.75R, 0 and +0.75R
        // along the line. A lone player lands at the centre.
        float t = players.Count <= 1 ? 0.5f : (float)k / (players.Count - 1);
        Vector2 at = c0.C + dir * Mathf.Lerp(-0.75f, 0.75f, t) * c0.R;
        return new Vector3(at.x, _baseY, at.y);
    }

    static IEnumerator Drop(Character c, Vector3 at, float height)
    {
        // den Fallschirm einmalig geben
        if (!CustomItems.GiveToLocal(ItemCatalog.Resolve("Parachute") ?? "Parachute", out string dErr))
            TeamLog.Warn("Abwurf: Fallschirm nicht gegeben – " + dErr);

        // warten, bis die Spawns gesetzt sind (höchstens 15 s)
        float activeUntil = Time.time + 15f;
        // The waits let spawn placement finish first, so the warp is not overridden by it.
        yield return new WaitForSeconds(0.8f);
        while (SpawnPlacer.Pending && Time.time < activeUntil) yield return new WaitForSeconds(0.25f);
        yield return new WaitForSeconds(0.5f);

        // After the waits the character may be gone or dead.
        if (c == null || c.data == null || c.data.dead) yield break;

        // Boden unter dem Abwurfpunkt suchen
        float ground = at.y;
        // The ray starts at y 3000 and reaches down to -3000, ignoring triggers; if it hits
        // nothing, the drop point's own y is kept as ground.
        if (Physics.Raycast(new Vector3(at.x, 3000f, at.z), Vector3.down, out RaycastHit hit, 6000f,
                            LayerMask.GetMask("Terrain", "Map", "Default"), QueryTriggerInteraction.Ignore))
            ground = hit.point.y;
        Vector3 skyAt = new(at.x, ground + height, at.z);
        TeamLog.Info($"Battle Royale: Abwurf bei {skyAt} (Boden {ground:0} m).");

        // The RPC targets all clients, so everyone sees the move; a failure is only logged.
        try { c.photonView.RPC("WarpPlayerRPC", RpcTarget.All, skyAt, true); }
        catch (Exception ex) { TeamLog.Warn("Abwurf: " + ex.Message); }
    }

    static void ShowRings(bool on)
    {
        // The walls exist only after the first active tick.
        _wall?.Show(on);
        _nextWall?.Show(on);
    }

    internal static void Reset()
    {
        // Resetting _circlesRun forces a rebuild, but _dropRun is kept, so the next drop waits for
        // a new run.
        Circles.Clear(); _circlesRun = int.MinValue;
        ShowRings(false);
        RoyaleDrop.Reset();
    }

    [PmfBoot(116)]
    internal static void Boot(BootContext? ctx)
    {
        GameObject? host = ctx != null ? ctx.Host : null;
        // Without a host from the context, the runner gets its own object that survives scene
        // loads.
        if (host == null) { host = new GameObject("LorviNex_Royale"); UnityEngine.Object.DontDestroyOnLoad(host); }
        host.AddComponent<Runner>();
    }

    private sealed class Runner : MonoBehaviour
    {
        /// <summary>
        /// Limits warnings to one per 10 s of unscaled time, shared by Update and FixedUpdate.
        /// </summary>
        float _warnAt;
        void Update()
        {
            try { Tick(Time.deltaTime); if (Active) RoyaleDrop.Update(); }
            catch (Exception ex) { if (Time.unscaledTime < _warnAt) return; _warnAt = Time.unscaledTime + 10f; TeamLog.Warn("Battle Royale: " + ex.Message); }
        }

        void FixedUpdate()
        {
            try { if (Active) RoyaleDrop.FixedUpdate(); }
            catch (Exception ex) { if (Time.unscaledTime < _warnAt) return; _warnAt = Time.unscaledTime + 10f; TeamLog.Warn("Battle Royale (Abwurf): " + ex.Message); }
        }

        void OnGUI()
        {
            // Drawing happens only in Repaint events and only on the island.
            if (Event.current.type != EventType.Repaint || !Active || !WorldUi.InIsland) return;
            if (Editor.EditorMode.Active || LoadingScreenHandler.loading) return;
            float outside = LocalOutside;   // <= 0 = sicher, >0 = wie weit draußen
            // RoyaleDrop draws before the early returns, so its UI shows even inside the circle.
            RoyaleDrop.OnGUI();
            if (float.IsNaN(outside) || outside <= 0f || RoyaleDrop.Airborne) return; // im Anflug kein Schimmer
            Character? me = Character.localCharacter;
            if (me == null || me.data == null || me.data.dead) return;

            // je weiter draußen, desto stärker der Schimmer; pulsiert
            float strength = Mathf.Clamp01(0.10f + outside / 120f) * (0.85f + 0.15f * Mathf.Sin(Time.time * 3f));
            // The previous GUI colour is restored so later GUI drawing is not tinted.
            Color prev = GUI.color;
            GUI.color = new Color(0.45f, 0.18f, 0.85f, Mathf.Min(0.32f, strength));
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = prev;
        }
    }
}
