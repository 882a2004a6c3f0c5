/*
 * Provides two components for the editor's test run: PlaytestFly toggles noclip flight for the
 * local character, and PlaytestGuard keeps that character from dying. The boot methods attach each
 * one to the host object they are given, or to a new persistent GameObject, with the guard booting
 * at 103 and flight at 104. PlaytestGuard.Active gates both components: flight stops itself once
 * Active turns false, and the guard does nothing while it is false. The guard records a safe
 * grounded position and pose, revives on death or passing out, and moves parts with non-finite
 * positions back. A Harmony prefix on RPCA_Die turns local deaths into queued revives. The guard
 * reads PlaytestFly.Flying so it does not treat flight as falling, and both components zero the
 * fall counters so that a landing is not judged a fall.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using LorviNex.Airport;
using LorviNex.Build;
using LorviNex.Net;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LorviNex.Editor;

/// <summary>
/// Flugmodus im Testlauf: Geschwindigkeit auf alle Körperteile der eigenen Figur, Schwerkraft und Kollisionen
/// der Körperteile aus (Noclip).
/// Taste N (Einstellungen umbindbar), WASD + Leertaste hoch / Strg·C runter, Umschalt schnell.
/// Nur im Testlauf aktiv (PlaytestGuard.Active) – draußen schaltet er sich selbst ab.
/// </summary>
[DefaultExecutionOrder(10000)]
internal sealed class PlaytestFly : MonoBehaviour
{
    /// <summary>
    /// Bound once in Boot; it stays null if no config was available, and then Update and KeyName
    /// fall back to N.
    /// </summary>
    internal static ConfigEntry<Key>? FlyKey;

    private static PlaytestFly? _instance;
    /// <summary>
    /// False before Boot has run and whenever no flight is on; PlaytestGuard reads it to skip
    /// fall-away detection.
    /// </summary>
    internal static bool Flying => _instance != null && _instance._on;
    private bool _on;
    private Character? _char;
    /// <summary>
    /// Each ragdoll rigidbody with its original useGravity and detectCollisions, captured in Begin.
    /// It is also the set that FixedUpdate drives and Stop restores, so it is only filled while
    /// flying.
    /// </summary>
    private readonly List<(Rigidbody, bool, bool)> _saved = new();
    // Geschwindigkeit am Körper.
    private const float Speed = 12f;
    /// <summary>
    /// Both speeds are in units per second, set directly as linear velocity; holding Shift picks
    /// FastSpeed.
    /// </summary>
    private const float FastSpeed = 40f;

    [PmfBoot(104)]
    internal static void Boot(BootContext ctx)
    {
        var cfg = ctx?.Config ?? Plugin.Instance?.Config;
        // Standard N, in den Einstellungen umbindbar/deaktivierbar.
        if (cfg != null && FlyKey == null)
            FlyKey = cfg.Bind("Editor", "FlyKey", Key.N,
                "Fliegen mit Noclip im Testlauf des Editor-Flugs (WASD, Leertaste hoch, Strg runter, Umschalt schnell). None = aus.");
        // Without a host, a new object kept across scene loads holds the component.
        var go = ctx?.Host;
        if (go == null)
        {
            go = new GameObject("LorviNex_PlaytestFly");
            UnityEngine.Object.DontDestroyOnLoad(go);
        }
        // Looking for an existing component first means a repeated Boot does not add a second one;
        // _instance always points at the component found or added.
        _instance = go.GetComponent<PlaytestFly>() ?? go.AddComponent<PlaytestFly>();
    }

    /// <summary>
    /// A null FlyKey gives a null Value and falls to "N"; a binding of None gives null, which makes
    /// the hint text in Begin lose the key name.
    /// </summary>
    internal static string? KeyName => FlyKey?.Value switch
    {
        Key.None => null,
        { } k => GuiText.KeyName(k),
        _ => "N",
    };

    /// <summary>
    /// The stop check runs before the active check, so leaving the test run or switching characters
    /// ends flight even when the toggle key cannot be read.
    /// </summary>
    private void Update()
    {
        bool active = PlaytestGuard.Active;
        if (_on)
        {
            // Testlauf vorbei oder andere Figur – Fliegen beenden.
            if (!active || Character.localCharacter != _char) { Stop(); return; }
        }
        if (!active) return;
        var kb = Keyboard.current;
        var key = FlyKey?.Value ?? Key.N;
        // No toggle without a keyboard, with the key unbound, or while the workshop panel is open.
        if (kb == null || key == Key.None || WorkshopPanel.IsOpen) return;
        // Ignored while chat is being typed, so typing the bound letter does not toggle flight.
        if (kb[key].wasPressedThisFrame && !ForgeChat.Typing)
        {
            if (_on) Stop();
            else Begin();
        }
    }

    private void Begin()
    {
        var c = Character.localCharacter;
        // Without a ragdoll there is nothing to drive, so flight silently stays off.
        if (c == null || c.refs?.ragdoll == null) return;
        _char = c;
        // Clearing first keeps stale entries from being restored by a later Stop.
        _saved.Clear();
        // Schwerkraft und Kollisionen jedes Körperteils merken und abschalten.
        foreach (var bp in c.refs.ragdoll.partList)
        {
            var rb = bp != null ? bp.Rig : null;
            if (rb == null) continue;
            _saved.Add((rb, rb.useGravity, rb.detectCollisions));
            rb.useGravity = false;
            rb.detectCollisions = false;
            // Zeroing the velocity stops any fall momentum from carrying into flight.
            rb.linearVelocity = Vector3.zero;
        }
        _on = true;
        Plugin.Log.LogInfo("[Forge/Editor] Testlauf: Fliegen an (Noclip).");
        EditorSession.Say(Loc.Tr("Fliegen an – WASD, Leertaste hoch, Strg runter, Umschalt schnell. " + KeyName + " landet wieder.",
                                  "Flying on – WASD, Space up, Ctrl down, Shift fast. " + KeyName + " lands again."), 4f, true);
    }

    /// <summary>
    /// The _on guard makes repeated calls from Update, the toggle and OnDisable harmless.
    /// </summary>
    private void Stop()
    {
        if (!_on) return;
        _on = false;
        foreach (var (rb, grav, col) in _saved)
        {
            // Rigidbodies destroyed during flight compare equal to null in Unity and are skipped.
            if (rb == null) continue;
            rb.useGravity = grav;
            rb.detectCollisions = col;
            // Zeroing the velocity keeps the flight speed from carrying into the landing.
            rb.linearVelocity = Vector3.zero;
        }
        _saved.Clear();
        // Fallzähler und Zeit seit dem letzten Bodenkontakt nullen, damit die Landung nicht als Sturz zählt.
        if (_char != null && _char.data != null)
        {
            _char.data.fallSeconds = 0f;
            _char.data.sinceGrounded = 0f;
        }
        _char = null;
        Plugin.Log.LogInfo("[Forge/Editor] Testlauf: Fliegen aus.");
        // After the test run has ended only the log line is written, with no on-screen message.
        if (PlaytestGuard.Active)
            EditorSession.Say(Loc.Tr("Fliegen aus.", "Flying off."), 2f, true);
    }

    /// <summary>
    /// Velocity is set on every physics step instead of adding forces, so all parts move together
    /// at exactly the chosen speed. Opposite keys cancel: W and S held together give zero input and
    /// the character hovers.
    /// </summary>
    private void FixedUpdate()
    {
        if (!_on || _char == null) return;
        var kb = Keyboard.current;
        var cam = Camera.main;
        var input = Vector3.zero;
        if (kb != null && cam != null)
        {
            // Richtungen der Blickkamera.
            var fwd = cam.transform.forward;
            var right = cam.transform.right;
            // Oben/unten = relativ zur eigenen Schwerkraft.
            var up = ForgeGravityFrame.Of(_char).Active ? ForgeGravityFrame.Of(_char).Up : Vector3.up;
            if (kb.wKey.isPressed) input += fwd;
            if (kb.sKey.isPressed) input -= fwd;
            if (kb.dKey.isPressed) input += right;
            if (kb.aKey.isPressed) input -= right;
            if (kb.spaceKey.isPressed) input += up;
            if (kb.leftCtrlKey.isPressed || kb.cKey.isPressed) input -= up;
        }
        float speed = kb != null && kb.leftShiftKey.isPressed ? FastSpeed : Speed;
        // Normierte Richtung, ohne Eingabe Stillstand.
        var velocity = input.sqrMagnitude > 1e-4f ? input.normalized * speed : Vector3.zero;
        foreach (var (rb, _, _) in _saved)
        {
            if (rb == null) continue;
            rb.linearVelocity = velocity;
            // Clearing angular velocity keeps the parts from spinning while they have no
            // collisions.
            rb.angularVelocity = Vector3.zero;
        }
        // Fallzähler während des Flugs nullen.
        var d = _char.data;
        if (d != null) { d.fallSeconds = 0f; d.sinceGrounded = 0f; }
    }

    /// <summary>
    /// Restores gravity and collisions if the component is disabled or destroyed mid-flight.
    /// </summary>
    private void OnDisable() => Stop();
}

/// <summary>
/// Im Testlauf nicht sterben: letzte sichere Stelle festhalten (immer mit Boden darunter), bei Tod/Bewusstlosigkeit
/// wiederbeleben. Ein Sturz ins Nichts oder langes Fallen holt einen zur sicheren Stelle zurück.
/// </summary>
internal sealed class PlaytestGuard : MonoBehaviour
{
    private static PlaytestGuard? _instance;
    /// <summary>
    /// Starting at -10 means the first revive is not held back by the 0.4 second gap; _lastRescue
    /// does the same for its 0.5 second gap.
    /// </summary>
    private float _lastRevive = -10f;
    private Vector3 _safe;
    private bool _hasSafe;
    private float _nextSafe;
    /// <summary>
    /// Set by DiePatch and used up in the next Update that gets past the throttle.
    /// </summary>
    private bool _reviveQueued;
    private bool _fromDeath;
    /// <summary>
    /// Each rigidbody's offset from the character center when the last safe point was taken.
    /// </summary>
    private readonly Dictionary<Rigidbody, Vector3> _pose = new();
    private float _lastRescue = -10f;

    /// <summary>Ersatzpunkt für die Rettung, solange keine sichere Stelle bekannt ist.</summary>
    internal static Vector3? LastPlayTarget;

    private static bool Finite(Vector3 v)
        => !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z)
           && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);

    /// <summary>
    /// Any exception while reading these values counts as inactive.
    /// </summary>
    internal static bool Active
    {
        get
        {
            try
            {
                return LorviNex.Launch.LaunchPlan.EditorAllowed && !EditorMode.Active && Character.localCharacter != null
                       && UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "WilIsland"
                       && !LoadingScreenHandler.loading;
            }
            catch { return false; }
        }
    }

    [PmfBoot(103)]
    internal static void Boot(BootContext ctx)
    {
        var go = ctx?.Host;
        if (go == null)
        {
            go = new GameObject("LorviNex_PlaytestGuard");
            DontDestroyOnLoad(go);
        }
        _instance = go.GetComponent<PlaytestGuard>() ?? go.AddComponent<PlaytestGuard>();
        // Clears the safe point and any queued revive on each scene load, so a position from an
        // earlier scene is never used.
        UnityEngine.SceneManagement.SceneManager.sceneLoaded += (_, __) =>
        {
            if (_instance != null) { _instance._hasSafe = false; _instance._reviveQueued = false; }
        };
    }

    private void Update()
    {
        // Active ensures localCharacter is not null here.
        if (!Active) return;
        var c = Character.localCharacter;
        var d = c.data;
        if (d == null) return;
        // Real time is used, so the throttles do not depend on the time scale.
        float now = Time.realtimeSinceStartup;
        // Figur oder ein Körperteil mit NaN/Infinity-Position: Rettung statt normaler Prüfung.
        if (!Finite(c.Center) || (c.refs?.ragdoll?.partList?.Exists(p => p != null && p.Rig != null && !Finite(p.Rig.position)) ?? false))
        {
            // Rescue runs at most every 0.5 seconds, and the normal checks are skipped while
            // positions are broken.
            if (now - _lastRescue > 0.5f) { _lastRescue = now; Rescue(c); }
            return;
        }

        // Relativ zur Schwerkraft: ein Boden darunter, an dem die Figur steht (Wände/Decken zählen nicht).
        bool ground = Physics.Raycast(c.Center, -ForgeUp.GravityAt(c.Center), out _, 3f,
                                      ForgeMasks.TerrainMapDefault, QueryTriggerInteraction.Ignore);
        // A new safe point is taken at most every 0.5 seconds, and only when the character is
        // grounded, conscious, not falling and has terrain within 3 units along gravity.
        if (now >= _nextSafe && d.isGrounded && !d.dead && !d.passedOut && !d.fullyPassedOut
            && d.fallSeconds <= 0.01f && ground)
        {
            _nextSafe = now + 0.5f;
            _safe = c.Center;
            _hasSafe = true;
            // Körperposition relativ zur Figurenmitte sichern – die Rettung stellt die Figur in dieser Pose wieder her.
            if (c.refs?.ragdoll?.partList != null)
            {
                // The pose is rebuilt as a whole; parts with non-finite positions are left out.
                _pose.Clear();
                foreach (var bp in c.refs.ragdoll.partList)
                    if (bp != null && bp.Rig != null && Finite(bp.Rig.position))
                        _pose[bp.Rig] = bp.Rig.position - c.Center;
            }
        }

        // Fall ins Nichts abfangen (nicht beim Fliegen)
        bool fellAway = !PlaytestFly.Flying && _hasSafe
                        && (Vector3.Dot(_safe - c.Center, ForgeUp.GravityAt(_safe)) > 250f || d.fallSeconds > 12f);

        // ForgeUp.GravityAt points up here, since its negation is the raycast's downward
        // direction. With a safe point at height 100 and world up, a center at -160 gives a dot
        // product of 260, which is over 250, so the character has fallen away.
        if (d.dead || d.passedOut || d.fullyPassedOut || _reviveQueued || fellAway)
        {
            // Inside the 0.4 second gap nothing is cleared, so the same condition triggers again
            // on a later frame.
            if (now - _lastRevive < 0.4f) return;
            _lastRevive = now;
            // A death, a fall away or more than 1.5 seconds of falling warps to the safe point, if
            // one exists; otherwise the character is revived in place.
            bool toSafe = _fromDeath || fellAway || d.fallSeconds > 1.5f;
            _reviveQueued = false;
            _fromDeath = false;
            Revive(c, toSafe && _hasSafe);
        }
    }

    // Wiederherstellung nach NaN an der Figur: jeden Körperteil (Transform und Rigidbody) an die letzte sichere
    // Stelle setzen, in der dort gesicherten Pose.
    private void Rescue(Character c)
    {
        try
        {
            // Falls back to LastPlayTarget, and to the origin when neither point exists, though
            // the next check then returns.
            var target = _hasSafe && Finite(_safe)
                         ? _safe
                         : LastPlayTarget ?? Vector3.zero;
            if (!_hasSafe && !LastPlayTarget.HasValue)
            {
                Plugin.Log.LogWarning("[Forge/Editor] Testlauf: Figur ist kaputt gerechnet (NaN), aber es gibt keinen Rettungspunkt – F8 und erneut P.");
                return;
            }
            var up = ForgeUp.GravityAt(target);
            Quaternion rot = ForgeUp.RotAt(target);
            // Each part is placed 1.2 units above the target along local up.
            target += up * 1.2f;
            int n = 0;
            foreach (var bp in c.refs.ragdoll.partList)
            {
                var rb = bp != null ? bp.Rig : null;
                if (rb == null) continue;
                // Parts with no saved offset are stacked along up, 0.08 units per part index, so
                // the fourth part sits 0.24 above the target.
                var off = _pose.TryGetValue(rb, out var o) && Finite(o) ? o : up * (0.08f * n);
                var pos = target + off;
                // Transform and rigidbody are set together so the visible and physical positions
                // match at once.
                bp.transform.SetPositionAndRotation(pos, rot);
                rb.position = pos;
                rb.rotation = rot;
                // Velocities are only written on non-kinematic bodies.
                if (!rb.isKinematic) { rb.linearVelocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
                n++;
            }
            // Zeroed so the guard does not see the rescue as a long fall on the next frame.
            if (c.data != null) { c.data.fallSeconds = 0f; c.data.sinceGrounded = 0f; }
            Plugin.Log.LogWarning($"[Forge/Editor] Testlauf: Figur war kaputt gerechnet (Position NaN) – an {target} zurückgesetzt. "
                             + "Häufige Ursache: ein Flug-Mod (z. B. So Fly, Taste F) wurde im Editor mit umgeschaltet.");
            EditorSession.Say(Loc.Tr("Deine Figur war „ins Nichts“ gerechnet und ist zurückgesetzt. "
                                   + "Läuft ein Flug-Mod (z. B. So Fly auf F)? Dann ist sein Flug evtl. noch an.",
                                     "Your character had been computed “into the void” and was reset. "
                                   + "Is a fly mod running (e.g. So Fly on F)? Its flight may still be on."),
                              7f, true);
        }
        catch (Exception ex) { Plugin.Log.LogWarning($"[Forge/Editor] Testlauf-Rettung: {ex.Message}"); }
    }

    private void Revive(Character c, bool toSafe)
    {
        try
        {
            // The character is revived before any warp to the safe point.
            c.ReviveCharacter(false);
            if (toSafe)
                ForgeWarp.To(c, _safe, true);
            Plugin.Log.LogInfo($"[Forge/Editor] Testlauf: wiederbelebt{(toSafe ? $" an der letzten sicheren Stelle {_safe}" : "")} – im Editor-Flug stirbt man nicht.");
            EditorSession.Say(Loc.Tr("Testlauf: wiederbelebt – beim Testen kannst du nicht sterben. F8 öffnet den Editor.",
                              "Test run: revived – you can’t die while testing. F8 opens the editor."), 3f, true);
        }
        catch (Exception ex) { Plugin.Log.LogWarning($"[Forge/Editor] Testlauf-Wiederbeleben: {ex.Message}"); }
    }

    /// <summary>
    /// Fängt RPCA_Die der eigenen Figur im Testlauf ab; PlaytestGuard belebt sie im nächsten Update an der
    /// sicheren Stelle wieder.
    /// </summary>
    [PmfPatch("editor")]
    [HarmonyPatch(typeof(Character), nameof(Character.RPCA_Die))]
    internal static class DiePatch
    {
        /// <summary>
        /// First priority runs this before other prefixes; returning false skips the original
        /// RPCA_Die.
        /// </summary>
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        static bool Prefix(Character __instance)
        {
            try
            {
                // Deaths of other characters, deaths outside the test run, and deaths before the
                // guard exists pass through unchanged.
                if (__instance == null || !__instance.IsLocal || !PlaytestGuard.Active || _instance == null)
                    return true;
                // The revive happens in PlaytestGuard.Update, where _fromDeath makes it warp to
                // the safe point.
                _instance._reviveQueued = true;
                _instance._fromDeath = true;   // ein echter Tod → an der sicheren Stelle
                Plugin.Log.LogInfo("[Forge/Editor] Testlauf: Tod abgefangen.");
                return false;
            }
            catch { return true; }
        }
    }
}
