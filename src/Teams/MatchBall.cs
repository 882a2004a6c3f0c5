using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using LorviNex.Build;
using LorviNex.Build.Items;
using LorviNex.Editor;
using LorviNex.Format;
using LorviNex.Generation;
using LorviNex.Launch;
using LorviNex.Net;
using UnityEngine;

namespace LorviNex.Teams;

using Player = Photon.Realtime.Player;

// The arena's ball (game:"soccer") – a PHYSICAL ball:
//   * it is a RIGIDBODY (size, bounciness and model from the ball rules), so it rolls along slopes and bounces off
//     walls, ramps and props;
//   * with shooting on, a kick sends it along the look direction (`kick` strength, raised more when looking up);
//   * a player who just RUNS into it pushes it (dribbling);
//   * a goal is a trigger zone with "effects":[{"kind":"goal"}] -> point + ball back to the kickoff + goal sound.
//
// Master-client authority: the master owns the rigidbody, sweeps the "goal" zones, stores the ball state in the Room
// Properties and resets the ball. The others show a view that interpolates the ~15 Hz state packets.
internal static class MatchBall
{
    // Ball events (sent under event code 176):
    //   15: shot  [15,run,0,dx,dy,dz,strength,0,0] / touch [15,run,1,px,py,pz,vx,vy,vz] – the sender is the actor.
    //   16: [16,run,px,py,pz,vx,vy,vz,bounces,impact,kickoffs] – authoritative state (master -> others, 15 Hz).
    //   17: [17,run,team,delay,scorer,own] – goal for `team`; kickoff frozen for `delay`.
    private const byte EvKick = 15, EvState = 16, EvGoal = 17;

    private const int KindShot = 0, KindTouch = 1;
    private const string BallLayer = "DontCollideWithCharacter"; // physical, characters fall through

    private static GameObject _phys;
    private static Rigidbody _rb;
    private static string _physKey, _physLook, _physBounce;  // BallLook rule key + bounce folded together: changed -> rebuild
    private static string _bounceStr;                        // Bounce rule, formatted, for the physics material
    private static float _bounceFor = float.NaN;
    private static GameObject _view;    // model-backed view of the state (no rigidbody)
    private static string _viewKey;
    private static GameObject _preview; // editor preview: the ball where it will rest at kickoff
    private static string _previewKey;
    private static bool _master;
    private static bool _practice;
    private static float _nextSend;
    private static float _nextRoom;
    private static float _frozenUntil;     // rigidbody is kinematic until then (kickoff after a goal)
    private static float _touchAt, _shotAt;
    private static bool _kickoffFreeze;    // the kinematic phase is a kickoff phase: count a kickoff when it ends
    private static int _run = int.MinValue;  // round the ball was built for
    private static float _homeAt = -1f;      // when to warp back to the spawn after a goal (-1 = none)
    private static float _kickoffAt = -1f;   // end of the kickoff countdown (-1 = none)

    // Client interpolation.
    private static Vector3 _netPos, _netVel, _shown;
    private static float _netAt;
    private static bool _hasNet;
    private static int _bounces = 0, _kickoffs = 0;   // sim-side counters (master), sent with the state packet
    private static float _bounceImpact = 0;           // last contact force
    private static float _lastBounceSound = 0;        // thinning of the bounce sound
    private static int _netBounces = -1, _netKickoffs = -1;  // client: last seen values (-1 = uninitialised)
    private static int _lastKicker = -1;  // who touched or kicked last (actor number), credited for goals

    /// The ball game is live: a soccer match is running in the room (not in the editor).
    internal static bool Active
    {
        get
        {
            try
            {
                GameSpec g = TeamState.Config.Game;
                return g != null && g.Mode == "soccer" && PhotonNetwork.InRoom && SessionState.Room.Phase == SessionPhase.Running && LaunchPlan.FlightMode != "edit";
            }
            catch { return false; }
        }
    }
    /// The editor map's game config, when it is a soccer arena.
    private static GameSpec EditorGame
    {
        get
        {
            try { return LaunchPlan.FlightMode == "edit" && EditorSession.Map?.Game is { Mode: "soccer" } g ? g : null; }
            catch { return null; }
        }
    }
    /// The solo practice ball in the editor playtest.
    internal static bool Practice
    {
        get
        {
            try { return EditorGame != null && PlaytestGuard.Active; }
            catch { return false; }
        }
    }
    private static bool PreviewWanted
    {
        get
        {
            try { return EditorMode.Active && EditorGame != null; }
            catch { return false; }
        }
    }
    /// Shooting is on in the current ball game.
    internal static bool KickMode => (Practice || Active) && Rules.Shoot;
    /// The "kick" mutator is on: in the editor playtest or in a running match.
    internal static bool KickMutator
    {
        get
        {
            try
            {
                if (LaunchPlan.FlightMode == "edit")
                    return EditorSession.Map?.Game is { } g && g.Has("kick") && PlaytestGuard.Active;
                GameSpec gm = TeamState.Config.Game;
                return gm != null && gm.Has("kick") && PhotonNetwork.InRoom && SessionState.Room.Phase == SessionPhase.Running;
            }
            catch { return false; }
        }
    }
    /// Either kind of kicking is on.
    internal static bool AnyKick => KickMode || KickMutator;
    /// The game config of wherever you are (editor or match).
    private static GameSpec CurrentGame
    {
        get
        {
            try { return LaunchPlan.FlightMode == "edit" ? (EditorSession.Map?.Game ?? TeamState.Config.Game) : TeamState.Config.Game; }
            catch { return null; }
        }
    }
    /// Kick rules of the current game config, with defaults when none are set.
    internal static KickRules Kick => CurrentGame?.KickR ?? new KickRules();
    /// Delay between kicks: from the ball rules in the ball game, otherwise from the kick rules.
    internal static float KickDelayNow => KickMode ? Rules.KickDelay : Kick.Delay;
    /// The ball rules: the editor map's in a soccer editor session, otherwise the running game config's, otherwise defaults.
    internal static BallRules Rules
    {
        get { GameSpec eg = EditorGame; return eg != null ? eg.BallR : TeamState.Config.Game?.BallR ?? new BallRules(); }
    }
    private static float Radius => Rules.Size * 0.5f;

    // ---------------------------------------------------- state overall ----------------------------------------------------
    /// Position of the ball (zero vector, if none is seen).
    internal static Vector3 Position => _master && _phys != null ? _phys.transform.position : _shown;
    internal static Vector3 Velocity
    {
        get { return _master && _rb != null ? (_rb.isKinematic ? Vector3.zero : _rb.linearVelocity) : _netVel; }
    }
    internal static bool Present => _master ? _phys != null : _hasNet;
    internal static bool Frozen => _master && _rb != null && _rb.isKinematic; // kickoff freeze
    internal static bool IsPractice => _practice;
    /// Who has kicked last (actor number or -1).
    internal static int LastKicker => _lastKicker;
    /// Total bounces of the body (master's count; clients take it from the state packets).
    internal static int Bounces => _master ? _bounces : _netBounces;

    /// The kickoff preview ball is shown.
    internal static bool PreviewShown => _preview != null && _preview.activeSelf;

    /// Model name of the ball.
    internal static string LookName => Rules.ModelOrDefault;

    // ---------------------------------------------------- World ----------------------------------------------------

    /// The zones carrying an effect of the given kind.
    private static IEnumerable<(ForgeEffectZone zone, EffectSpec fx)> ZonesOf(string kind)
    {
        foreach (ForgeEffectZone z in ForgeEffectZone.Active)
            if (z?.Effects != null)
                foreach (EffectSpec fx in z.Effects)
                    if (fx != null && string.Equals(fx.Kind, kind, StringComparison.OrdinalIgnoreCase))
                        yield return (z, fx);
    }

    /// Kickoff spot – the middle of the field: a "ball" effect zone, otherwise the middle between two goal zones,
    /// otherwise the middle of the spawn points (+3 up), otherwise in front of the local player.
    internal static Vector3 Kickoff()
    {
        ForgeEffectZone ballZone = ZonesOf("ball").Select(x => x.zone).FirstOrDefault();
        if (ballZone != null)
            return new Vector3(ballZone.Bounds.center.x, ballZone.Bounds.min.y + Radius + 0.3f, ballZone.Bounds.center.z);

        List<Vector3> goals = ZonesOf("goal").Select(x => x.zone.Bounds.center).ToList();
        if (goals.Count >= 2)
            return Vector3.Lerp(goals[0], goals[1], 0.5f) + Vector3.up * 2f;

        var pts = new List<Vector3>();
        for (int i = 0; i < ForgeSpawns.Count; i++)
        {
            Transform t = ForgeSpawns.PointTransform(i);
            if (t != null) pts.Add(t.position);
        }
        if (pts.Count > 0)
            return pts.Aggregate(Vector3.zero, (a, p) => a + p) / pts.Count + Vector3.up * 3f;

        Character lp = Character.localCharacter;
        return lp != null ? lp.Center + lp.data.lookDirection_Flat * 4f + Vector3.up * 2f : Vector3.up * 50f;
    }

    /// Kickoff position FOR THE PREVIEW: the kickoff, dropped onto the map - so the preview ball
    /// stands on the ground.
    private static Vector3 KickoffRest()
    {
        Vector3 k = Kickoff();
        if (Physics.Raycast(k + Vector3.up * 2f, Vector3.down, out RaycastHit h, 30f, ForgeMasks.TerrainMap, QueryTriggerInteraction.Ignore))
            return h.point + Vector3.up * Radius;
        return k;
    }

    /// Does this point lie in an "eliminate"/"respawn" zone of the map? (acts like an out-of-bounds area)
    private static bool InOutZone(Vector3 p)
    {
        foreach (ForgeEffectZone z in ForgeEffectZone.Active)
        {
            if (z?.Effects == null || !z.Inside(p)) continue;
            foreach (EffectSpec fx in z.Effects)
                if (fx != null && (string.Equals(fx.Kind, "eliminate", StringComparison.OrdinalIgnoreCase)
                                   || string.Equals(fx.Kind, "respawn", StringComparison.OrdinalIgnoreCase)))
                    return true;
        }
        return false;
    }

    // ---------------------------------------------------- Physics body (master) ----------------------------------------------------

    /// Builds the body from the ball rules, or rebuilds it when look or bounciness change (position and velocity carry over).
    private static void EnsurePhys(Vector3 at, Vector3 vel)
    {
        BallRules r = Rules;
        if (_bounceStr == null || r.Bounce != _bounceFor) // format only when the rule changes
        {
            _bounceFor = r.Bounce;
            // Invariant formatting with two decimals, so a change below 0.005 folds to the same
            // key and does not rebuild.
            _bounceStr = r.Bounce.ToString("0.00", CultureInfo.InvariantCulture);
        }
        string look = BallLook.Key(r);
        // Fast path: nothing changed since the last call, so there is no string build and no
        // rebuild.
        if (_phys != null && look == _physLook && _bounceStr == _physBounce) return;
        string key = look + "|" + _bounceStr;

        // Same look and bounciness: only remember them, no rebuild.
        if (_phys != null && _physKey == key)
        {
            _physLook = look; _physBounce = _bounceStr;
            return;
        }

        // A rebuild keeps the old body's position, velocity and kickoff freeze, so changing a rule
        // mid-play does not drop or release the ball.
        bool frozen = false;
        if (_phys != null)
        {
            at = _phys.transform.position;
            vel = _rb != null && !_rb.isKinematic ? _rb.linearVelocity : Vector3.zero;
            frozen = _rb != null && _rb.isKinematic;
            DestroyPhys();
        }

        _phys = BallLook.Build(r, "LorviNex_Ball");
        _physKey = key; _physLook = look; _physBounce = _bounceStr;
        // Own layer: Characters fall through (DontCollideWithCharacter), Map, platforms and props bounce off.
        int layer = LayerMask.NameToLayer(BallLayer);
        if (layer >= 0) _phys.layer = layer;
        _phys.transform.position = at;

        var col = _phys.AddComponent<SphereCollider>();
        col.radius = r.Size * 0.5f;
        col.sharedMaterial = new PhysicsMaterial("LorviNex_Ball")
        {
            bounciness = r.Bounce,
            dynamicFriction = 0.4f,
            staticFriction = 0.4f,
            bounceCombine = PhysicsMaterialCombine.Maximum,
            frictionCombine = PhysicsMaterialCombine.Average
        };

        _rb = _phys.AddComponent<Rigidbody>();
        _rb.mass = 2f;
        _rb.linearDamping = 0.15f;          // rolls lightly, eventually comes to rest
        _rb.angularDamping = 0.4f;
        _rb.interpolation = RigidbodyInterpolation.Interpolate;
        // Continuous detection keeps a hard shot from tunnelling through thin walls or props.
        _rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        _rb.isKinematic = frozen;
        if (!frozen) _rb.linearVelocity = vel;
        _phys.AddComponent<BallBody>();
    }

    private static void Teleport(Vector3 at)
    {
        // With a kinematic rigidbody, move through rigidbody AND transform (otherwise the collider lags behind).
        _rb.position = at;
        _rb.rotation = Quaternion.identity;
        _phys.transform.SetPositionAndRotation(at, Quaternion.identity);
    }

    private static void ResetBall(float freeze, bool kickoff)
    {
        if (_phys == null) return;
        if (!_rb.isKinematic) { _rb.linearVelocity = Vector3.zero; _rb.angularVelocity = Vector3.zero; }
        _rb.isKinematic = true;
        Teleport(Kickoff());
        // At least 0.3 s, so even a zero freeze gives one kinematic phase before release.
        _frozenUntil = Time.time + Mathf.Max(0.3f, freeze);
        _kickoffFreeze = kickoff; // a kickoff freeze counts a kickoff when it ends
    }

    /// <summary>
    /// With reset, 2 s more, so players warped home at +1.4 s have time before the ball is
    /// released.
    /// </summary>
    private static float GoalFreeze => Rules.Reset ? 2.5f + 2f : 2.5f;

    // ---------------------------------------------------- simulation (master) ----------------------------------------------------

    private static void SimTick(bool real)
    {
        RoomSnapshot s = SessionState.Room;
        if (real)
        {
            if (!StartCountdown.MatchStarted(s, out _)) return;
            // A round change rebuilds the ball from scratch at the kickoff and clears the last
            // kicker.
            if (_run != s.Run)
            {
                // New round: build the ball at the kickoff.
                _run = s.Run;
                DestroyPhys();
                EnsurePhys(Kickoff(), Vector3.zero);
                ResetBall(1.5f, false);
                _lastKicker = -1;
                TeamLog.Info($"Bergfußball: Ball „{Rules.ModelOrDefault}“ am Anstoß {_phys.transform.position}, {ZonesOf("goal").Count()} Tor-Zonen.");
            }
        }
        else if (_phys == null) // practice ball: right at the kickoff
        {
            EnsurePhys(Kickoff(), Vector3.zero);
            ResetBall(0.6f, false);
            _lastKicker = -1;
            TeamLog.Info($"Bergfußball (Übung): Übungsball „{Rules.ModelOrDefault}“ am Anstoß {_phys.transform.position}.");
        }

        // A new master builds the ball where the last state put it; otherwise follow rule changes.
        if (_phys == null)
            EnsurePhys(_hasNet ? _netPos : Kickoff(), _hasNet ? _netVel : Vector3.zero);
        else
            EnsurePhys(_phys.transform.position, Vector3.zero);

        // Kickoff phase over -> release the ball.
        if (_rb.isKinematic && Time.time >= _frozenUntil)
        {
            _rb.isKinematic = false;
            // Only goal resets count a kickoff; round starts and out-of-bounds resets pass false
            // and release silently.
            if (_kickoffFreeze) { _kickoffs++; OnKickoffLocal(); }
            _kickoffFreeze = false;
        }

        Vector3 p = _phys.transform.position;

        // Goal zones: score, announce and put the ball back to the kickoff.
        if (!real || TeamState.Winner < 0)
        {
            // A frozen ball sitting at the kickoff cannot score, even if the kickoff lies inside a
            // goal zone.
            if (!_rb.isKinematic)
                foreach (var (zone, fx) in ZonesOf("goal"))
                    if (zone.Inside(p))
                    {
                        // Zone team missing -> team 0. With two teams scorer = 1 − clamp(against):
                        // goal of team 1 -> team 0 scores; in other modes any nonzero team counts
                        // as team 1's goal for team 0.
                        int against = fx.Team ?? 0;   // the team whose goal this zone is
                        // the other team scores
                        int scorerTeam = TeamState.Config.Mode == "teams" && TeamState.Config.Count == 2
                            ? 1 - Mathf.Clamp(against, 0, 1)
                            : (against == 0 ? 1 : 0);
                        float freeze = GoalFreeze;
                        if (real)
                        {
                            Player lk = _lastKicker >= 0 ? PhotonNetwork.CurrentRoom?.GetPlayer(_lastKicker) : null;
                            int lkTeam = lk != null ? TeamRules.TeamOf(lk) : -1;
                            // Own goal: the last toucher belongs to the team whose goal it is; the
                            // point then goes to the side, not the player.
                            bool ownGoal = lk != null && lkTeam == against;
                            if (lk != null && lkTeam == scorerTeam) MatchScore.Add(TeamRules.KeyOf(lk), 1, 0, 0);
                            else MatchScore.AddSide(scorerTeam, 1);  // no scorer of that team -> the goal counts for the team
                            string scorer = lk?.NickName ?? "";
                            TeamLog.Info($"Bergfußball: Tor für {TeamState.LogName(scorerTeam)} (Tor von {TeamState.LogName(against)})" + (scorer.Length > 0 ? $", {(ownGoal ? "Eigentor von" : "Schütze")} {scorer}" : "") + ".");
                            // Sent reliably to all, including the master itself, so its own OnGoal
                            // runs through the same event path.
                            PhotonNetwork.RaiseEvent(176, new object[] { EvGoal, s.Run, scorerTeam, freeze, scorer, ownGoal }, new RaiseEventOptions { Receivers = ReceiverGroup.All }, SendOptions.SendReliable);
                        }
                        else
                        {
                            TeamLog.Info($"Bergfußball (Übung): Tor in der Zone von Team {against + 1} bei {p}.");
                            OnGoal(scorerTeam, freeze, "", false, true);
                        }
                        ResetBall(freeze, true);
                        _lastKicker = -1;
                        // Only one goal per tick; after the reset the ball is no longer in the
                        // zone.
                        break;
                    }
        }

        // Out of boundaries: below the map or into an "eliminate"/"respawn" zone -> back to the kickoff spot.
        float fall = (real ? TeamState.Config.Game : EditorGame)?.CombatRules?.VoidY ?? Kickoff().y - 80f;
        // Out-zones only count while the ball moves, so a kickoff placed inside one cannot loop
        // resets.
        if (p.y < fall || (!_rb.isKinematic && InOutZone(p)))
        {
            TeamLog.Info($"Bergfußball: Ball im Aus bei {p} ({(p.y < fall ? "unter der Fallgrenze" : "Ausscheide-/Rücksetzzone")}) – zurück zum Anstoß.");
            ResetBall(1.5f, false);
            _lastKicker = -1;
        }

        if (!real) return;

        // Authoritative state for the clients (15 Hz).
        float now = Time.unscaledTime;
        if (now >= _nextSend)
        {
            _nextSend = now + 1f / 15f;
            Vector3 pos = _phys.transform.position;
            Vector3 vel = _rb.isKinematic ? Vector3.zero : _rb.linearVelocity;
            // Unreliable is enough: a lost packet is replaced ~0.067 s later. Receivers = Others,
            // so the master keeps its own body.
            PhotonNetwork.RaiseEvent(176, new object[] { EvState, s.Run, pos.x, pos.y, pos.z, vel.x, vel.y, vel.z, _bounces, _bounceImpact, _kickoffs },
                new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendUnreliable);
            // The room property is written once a second as a fallback for late joiners and a new
            // master, who read it in ReadRoom.
            if (now >= _nextRoom)
            {
                _nextRoom = now + 1f;
                Hashtable props = new Hashtable();
                // Run is stored as a float; ReadRoom casts it back with (int) and compares it with
                // the round.
                props.Add("pmf.ball", new float[] { s.Run, pos.x, pos.y, pos.z, vel.x, vel.y, vel.z });
                SessionState.SetRoom(props);
            }
        }
    }

    /// A shot by `actor` in `dir` with strength `strength`. Called only in the master's sim.
    private static void MasterShot(int actor, Vector3 dir, float strength)
    {
        // No shots while frozen, so kickoff countdowns cannot be skipped.
        if (_phys == null || _rb == null || _rb.isKinematic) return;
        Character c = MatchObjects.CharOfActor(actor);
        if (c == null || !TeamMatch.IsAlive(c)) return;
        // Checked against the master's view of the character, not the sender's, with 4.5 units of
        // slack over the radius.
        if ((c.Center - _phys.transform.position).magnitude > Radius + 4.5f) return; // too far away to shoot
        dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.forward;
        // Strength is clamped to 0..2×Kick; a local shot uses at most 1.3×Kick, so the limit
        // leaves room for network skew.
        strength = Mathf.Clamp(strength, 0f, Rules.Kick * 2f); // plausibility limit
        _rb.linearVelocity = dir * strength + _rb.linearVelocity * 0.15f; // keep a little of the previous movement
        // Spin axis up × dir with ω = v/r, floored at radius 0.2 so tiny balls do not spin wildly.
        _rb.angularVelocity = Vector3.Cross(Vector3.up, dir) * (strength / Mathf.Max(0.2f, Radius)); // roughly rolling
        _lastKicker = actor;
    }

    /// A player touches the ball: push it away from the player and keep it at least at dribble speed ahead of them.
    private static void MasterTouch(int actor, Vector3 at, Vector3 vel)
    {
        if (_phys == null || _rb == null || _rb.isKinematic) return;
        Character c = MatchObjects.CharOfActor(actor);
        if (c == null || !TeamMatch.IsAlive(c)) return;
        // If the reported position is over 6 units from the master's character, the master's own
        // position is used instead.
        if ((c.Center - at).magnitude > 6f) at = c.Center; // distrust a far-off sender position
        Vector3 bp = _phys.transform.position;
        if ((bp - at).magnitude > Radius + 3f) return; // only when actually close
        Vector3 push = bp - at; push.y = 0f;
        if (push.sqrMagnitude < 0.0001f) push = c.data.lookDirection_Flat;
        push.Normalize();
        Vector3 bv = _rb.linearVelocity;
        Vector3 pv = new Vector3(vel.x, 0f, vel.z);
        // Negative means the ball moves toward the player relative to them; 1.35× cancels that and
        // bounces it slightly away.
        float contact = Vector3.Dot(bv - pv, push);   // the ball's speed away from the player
        Vector3 add = Vector3.zero;
        if (contact < 0f) add += -1.35f * contact * push;
        // Dribble: push the ball ahead when it is too slow
        float min = Rules.Dribble;
        if (min > 0f)
        {
            // Target speed along the push is Dribble × (player speed along push + 1.5). Example:
            // Dribble 1, player 4 m/s -> 5.5 m/s.
            float need = min * (Mathf.Max(0f, Vector3.Dot(pv, push)) + 1.5f);
            float cur = Vector3.Dot(bv + add, push);
            // A small lift of at most 1.2 keeps the pushed ball from dragging along the ground.
            if (cur < need) add += (need - cur) * push + Vector3.up * Mathf.Min(1.2f, need * 0.12f);
        }
        if (add.sqrMagnitude < 0.0001f) return;
        // Total change per touch is capped at 25 m/s.
        if (add.magnitude > 25f) add = add.normalized * 25f;
        _rb.AddForce(add, ForceMode.VelocityChange);
        _lastKicker = actor;
    }

    /// A bounce reported by the ball body (master only).
    internal static void OnBounce(float impact)
    {
        // Clients get bounces through the counter in the state packet, not from this.
        if (!_master) return;
        _bounces++;
        _bounceImpact = impact;
        PlayBounce(Position, impact);
    }

    /// The local character running into the ball: touch it (directly on the master, otherwise via event).
    private static void LocalTouch()
    {
        Character c = Character.localCharacter;
        if (c == null || c.data == null || c.data.dead || !Present) return;
        // A 0.15 s touch cooldown, and no touch for 0.35 s after a shot, so running after a kick
        // does not override it.
        if (Time.time < _touchAt || Time.time < _shotAt) return;
        Vector3 d = Position - c.Center;
        Vector3 flat = new Vector3(d.x, 0f, d.z);
        // The touch box is smaller than InReach's, so shooting reaches farther than dribbling.
        if (flat.magnitude > Radius + 0.45f || d.y > Radius + 1f || d.y < -(Radius + 1.3f)) return; // not touching
        Vector3 vel;
        try { vel = c.data.avarageVelocity; }
        catch { vel = Vector3.zero; }
        _touchAt = Time.time + 0.15f;
        if (_master)
            MasterTouch(PhotonNetwork.LocalPlayer.ActorNumber, c.Center, vel);
        else
            PhotonNetwork.RaiseEvent(176, new object[] { EvKick, SessionState.Room.Run, KindTouch, c.Center.x, c.Center.y, c.Center.z, vel.x, vel.y, vel.z },
                new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
    }

    // ---------------------------------------------------- Shot / touch of the local character ----------------------------------------------------

    /// Can this character hit the ball: close enough and within the look cone.
    internal static bool InReach(Character c, float extra = 0f)
    {
        if (c == null || c.data == null || !Present || (!Active && !Practice)) return false;
        Vector3 look = FlatLook(c);
        Vector3 d = Position - c.Center;
        Vector3 flat = new Vector3(d.x, 0f, d.z);
        if (flat.magnitude > Radius + 1.25f + extra || d.y > Radius + 1.6f + extra * 0.5f || d.y < -(Radius + 1.8f + extra * 0.5f)) return false;
        // Within 0.2 units horizontally the angle is meaningless, so it counts as in reach.
        return flat.sqrMagnitude <= 0.04f || Vector3.Angle(look, flat) <= 75f + extra * 15f;
    }

    private static Vector3 FlatLook(Character c)
    {
        Vector3 f = c.data.lookDirection;
        Vector3 flat = new Vector3(f.x, 0f, f.z);
        if (flat.sqrMagnitude < 0.0001f) flat = c.data.lookDirection_Flat;
        return flat.normalized;
    }

    /// Shoots the ball if the character reaches it: along the look, raised more when looking up. `contact` is the
    /// point where the ball was hit.
    internal static bool TryShoot(Character c, float stamina, out Vector3 contact, float extra = 0f)
    {
        contact = default;
        if (!InReach(c, extra)) return false;
        Vector3 look = c.data.lookDirection;
        Vector3 flat = FlatLook(c);
        Vector3 pb = Position;
        Vector3 d = pb - c.Center;
        Vector3 ctc = new Vector3(d.x, 0f, d.z);
        // Base lift 0.22 plus up to ~1 more for looking up (look.y clamped to 0..0.9).
        float up = 0.22f + Mathf.Clamp(look.y, 0f, 0.9f) * 1.1f; // lob when looking up
        Vector3 dir = (flat + Vector3.up * up).normalized;
        // Stamina 0 -> 0.6×Kick, 1 -> 1.3×Kick.
        float strength = Rules.Kick * Mathf.Lerp(0.6f, 1.3f, Mathf.Clamp01(stamina));
        // The contact point is the ball's surface facing the player, or facing the look direction
        // when the player stands on its centre.
        contact = pb - (ctc.sqrMagnitude > 0.0001f ? ctc.normalized : flat) * Radius;
        _shotAt = Time.time + 0.35f;
        if (_master) MasterShot(PhotonNetwork.LocalPlayer.ActorNumber, dir, strength);
        else PhotonNetwork.RaiseEvent(176, new object[] { EvKick, SessionState.Room.Run, KindShot, dir.x, dir.y, dir.z, strength, 0f, 0f }, new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
        return true;
    }

    // ---------------------------------------------------- Goal reactions (all) ----------------------------------------------------

    private static void OnGoal(int scorer, float freeze, string who, bool own, bool practice)
    {
        int mine = TeamRules.TeamOf(PhotonNetwork.LocalPlayer);
        bool ours = practice || scorer == mine;
        string en = TeamUi.TeamName(scorer);
        string huge, sub;
        if (practice) { huge = "TOR!"; sub = "GOAL!"; }
        else if (own) { huge = $"EIGENTOR – {who}"; sub = $"OWN GOAL – {who}"; }
        else if (ours) { huge = who.Length > 0 ? $"TOR!  {who}" : "TOR!"; sub = who.Length > 0 ? $"GOAL!  {who}" : "GOAL!"; }
        else { huge = $"TOR – {en}" + (who.Length > 0 ? $" ({who})" : ""); sub = $"GOAL – {en}" + (who.Length > 0 ? $" ({who})" : ""); }
        // Green for our goal, red for theirs.
        ForgeHud.Show(huge, sub, ours ? new Color(0.4f, 0.95f, 0.4f) : new Color(1f, 0.5f, 0.4f), 2.5f);
        PlayAtListener(Rules.GoalSoundOrDefault, 0.9f);
        if (Rules.Reset) _homeAt = Time.time + 1.4f;   // with `reset` back to the spawn after a moment
        // The countdown ends at the same freeze the master uses, and is cleared early when the
        // kickoff event arrives.
        _kickoffAt = Time.time + freeze; // kickoff countdown
    }

    private static void OnKickoffLocal()
    {
        PlayAtListener(Rules.KickoffSoundOrDefault, 0.55f);
        _kickoffAt = -1f; // kickoff happened: countdown over
    }

    /// After a goal with `reset`: the local character goes back to its spawn. No-op when dead.
    private static void WarpHome()
    {
        Character c = Character.localCharacter;
        if (c == null || c.data == null || c.data.dead) return;
        try
        {
            Vector3 spawn = MatchRounds.SpawnFor(c, out float? facing);
            TeamLog.Info($"Bergfußball: nach dem Tor zurück an den Spawn {spawn}.");
            ForgeWarp.To(c, spawn, true, facing, false);
        }
        catch (Exception e)
        {
            TeamLog.Warn($"Bergfußball: zurück zum Spawn – {e.Message}");
        }
    }

    private static void PlayBounce(Vector3 at, float impact)
    {
        // Same 1.5 impact / 0.12 s limits as BallBody, so master and clients thin the sounds
        // alike.
        if (impact < 1.5f || Time.time - _lastBounceSound < 0.12f) return; // no sound from every rolling contact
        _lastBounceSound = Time.time;
        ItemSounds.Play(Rules.SoundOrDefault, RuntimeGenerator.ActiveMapDir, at, Mathf.Clamp(impact / 10f, 0.25f, 1f));
    }

    private static void PlayAtListener(string sound, float volume)
    {
        if (string.IsNullOrEmpty(sound)) return;
        Camera cam = MainCamera.instance != null ? MainCamera.instance.cam : Camera.main;
        Vector3 at = cam != null ? cam.transform.position : Character.localCharacter != null ? Character.localCharacter.Center : Vector3.zero;
        ItemSounds.Play(sound, RuntimeGenerator.ActiveMapDir, at, volume);
    }

    // ---------------------------------------------------- Events ----------------------------------------------------

    internal static bool Handles(byte kind) => kind == EvKick || kind == EvState || kind == EvGoal;

    private static float F(object o) => Convert.ToSingle(o, CultureInfo.InvariantCulture);
    private static int I(object o) => Convert.ToInt32(o, CultureInfo.InvariantCulture);

    internal static void OnEvent(byte kind, object[] d, int sender)
    {
        // Packets from another round are ignored, so a late event from the previous round cannot
        // touch the new ball.
        if (I(d[1]) != SessionState.Room.Run) return;
        Player master = PhotonNetwork.MasterClient;

        switch (kind)
        {
            case EvKick: // [15, run, kind, px, py, pz, vx, vy, vz] – master only
                if (!PhotonNetwork.IsMasterClient) return;
                if (d.Length >= 9)
                {
                    Vector3 pos = new Vector3(F(d[3]), F(d[4]), F(d[5])), impulse = new Vector3(F(d[6]), F(d[7]), F(d[8]));
                    // A touch packet carries the sender's position in slots 3-5 and velocity in
                    // 6-8; a shot packet puts the direction in 3-5 and strength in slot 6, so the
                    // same vector read as `pos` is the shot direction here.
                    if (I(d[2]) == KindTouch) MasterTouch(sender, pos, impulse);
                    else MasterShot(sender, pos, F(d[6]));
                }
                else if (d.Length >= 6)
                    MasterShot(sender, new Vector3(F(d[2]), F(d[3]), F(d[4])), F(d[5])); // older format
                return;
            case EvState:
                // Only the current master's packets are accepted, so a stale sender after a master
                // switch cannot move the view; short packets are dropped.
                if (master != null && sender != master.ActorNumber || d.Length < 8) return;
                SetNet(new Vector3(F(d[2]), F(d[3]), F(d[4])), new Vector3(F(d[5]), F(d[6]), F(d[7])));
                if (d.Length >= 11) // [.., bounces, impact, kickoffs] – bounce/kickoff sounds
                {
                    int nb = I(d[8]), nk = I(d[10]);
                    // Counters start at -1, so the first packet only records them and plays no
                    // sound; after that any change in the count plays one bounce at the shown
                    // position.
                    if (_netBounces >= 0 && nb != _netBounces) PlayBounce(_shown, F(d[9]));
                    if (_netKickoffs >= 0 && nk != _netKickoffs) OnKickoffLocal();
                    _netBounces = nb; _netKickoffs = nk;
                }
                return;
            case EvGoal:
                if (master != null && sender != master.ActorNumber || d.Length < 3) return;
                int scorer = I(d[2]);
                // Missing fields fall back to a 2 s freeze, no scorer name and no own goal, so
                // shorter goal packets still work.
                float freeze = d.Length > 3 ? F(d[3]) : 2f;
                string who = d.Length > 4 ? d[4] as string ?? "" : "";
                bool own = d.Length > 5 && d[5] is bool ownFlag && ownFlag;
                OnGoal(scorer, freeze, who, own, false);
                return;
        }
    }

    private static void SetNet(Vector3 p, Vector3 v)
    {
        // First packet or a jump (kickoff): snap instead of sliding over.
        if (!_hasNet || (p - _shown).sqrMagnitude > 400f) _shown = p;
        _netPos = p; _netVel = v; _netAt = Time.time; _hasNet = true;
    }

    /// No state packet yet: take the ball state stored in the room, if it belongs to this round.
    private static void ReadRoom()
    {
        if (_hasNet) return;
        // Only values from this round are taken; after the first real packet the room value is
        // ignored.
        if (SessionState.RoomValue("pmf.ball") is float[] bs && bs.Length >= 7 && (int)bs[0] == SessionState.Room.Run)
            SetNet(new Vector3(bs[1], bs[2], bs[3]), new Vector3(bs[4], bs[5], bs[6]));
    }

    // ---------------------------------------------------- View for non-masters and editor preview ----------------------------------------------------

    private static void DrawView()
    {
        if (_master || !_hasNet)
        {
            if (_view != null) _view.SetActive(false);
            return;
        }
        string key = BallLook.Key(Rules);
        // A look change destroys and rebuilds the view model.
        if (_view != null && _viewKey != key) { UnityEngine.Object.Destroy(_view); _view = null; }
        if (_view == null) { _view = BallLook.Build(Rules, "LorviNex_BallView"); _viewKey = key; }

        // Extrapolation is capped at 0.3 s; with packets every ~0.067 s, a stalled stream stops
        // the ball drifting after 0.3 s of velocity. Example: vel (10,0,0), 0.1 s since the packet
        // -> target is 1 unit ahead.
        float dt = Mathf.Min(Time.time - _netAt, 0.3f);
        Vector3 target = _netPos + _netVel * dt;
        // Moves about 14 × deltaTime of the way per frame (at 60 fps roughly 23%), which smooths
        // the 15 Hz steps.
        _shown = Vector3.Lerp(_shown, target, Mathf.Clamp01(Time.deltaTime * 14f));
        _view.SetActive(true);
        _view.transform.position = _shown;
        if (_netVel.sqrMagnitude > 0.01f)
            _view.transform.Rotate(Vector3.Cross(Vector3.up, _netVel).normalized, _netVel.magnitude / Mathf.Max(0.1f, Radius) * 57.2957795f * Time.deltaTime, Space.World);
    }

    /// Shows the ball at its kickoff spot as a preview in the editor.
    private static void DrawPreview()
    {
        string key = BallLook.Key(Rules);
        if (_preview != null && _previewKey != key) { UnityEngine.Object.Destroy(_preview); _preview = null; }
        if (_preview == null)
        {
            _preview = BallLook.Build(Rules, "LorviNex_BallPreview");
            _previewKey = key;
            int lyr = LayerMask.NameToLayer(BallLayer);
            if (lyr >= 0) _preview.layer = lyr;
            _preview.AddComponent<SphereCollider>().radius = Rules.Size * 0.5f;
            _preview.AddComponent<BallPreviewMarker>();
        }
        _preview.SetActive(true);
        // The preview is placed each frame, so it follows edits to the zones and spawns.
        _preview.transform.position = KickoffRest();
        _preview.transform.Rotate(Vector3.up, 25f * Time.unscaledDeltaTime, Space.World);
    }

    /// Where the preview ball rests, or null.
    internal static Vector3? PreviewPosition =>
        _preview != null && _preview.activeSelf ? _preview.transform.position : null;

    private static void HidePreview() { if (_preview != null) { UnityEngine.Object.Destroy(_preview); _preview = null; } }

    // ---------------------------------------------------- Cleanup ----------------------------------------------------

    private static void DestroyPhys()
    {
        if (_phys != null) UnityEngine.Object.Destroy(_phys);
        _phys = null;
        _rb = null;
        // Clearing the key makes the next EnsurePhys build a new body.
        _physKey = null;
    }

    internal static void Reset()
    {
        DestroyPhys();
        if (_view != null) UnityEngine.Object.Destroy(_view);
        _view = null;
        _run = int.MinValue;
        _master = false;
        _practice = false;
        _hasNet = false;
        _netBounces = _netKickoffs = -1;
        _homeAt = -1f;
        _kickoffAt = -1f;
        _lastKicker = -1;
        // not _preview: that follows PreviewWanted
    }

    /// Editor tests: set the ball to this position with this speed (master only).
    internal static string TestPlace(Vector3 at, Vector3 vel)
    {
        if (!_master || _phys == null) return "kein Ball auf diesem Rechner (nur Master bzw. Übungsball)";
        // Placing releases the ball and clears the kickoff flag, so a test placement never counts
        // a kickoff.
        _rb.isKinematic = false;
        _kickoffFreeze = false;
        Teleport(at);
        _rb.linearVelocity = vel;
        _rb.angularVelocity = Vector3.zero;
        return null;
    }

    [PmfBoot(121)]
    internal static void Boot(BootContext ctx)
    {
        GameObject host = ctx?.Host ?? null;
        if (host == null) { host = new GameObject("LorviNex_Ball"); UnityEngine.Object.DontDestroyOnLoad(host); }
        host.AddComponent<Runner>();
    }

    /// Reports the ball body's contacts as bounces.
    private sealed class BallBody : MonoBehaviour
    {
        private float _last;
        private void OnCollisionEnter(Collision c)
        {
            float impact = c.relativeVelocity.magnitude;
            if (impact < 1.5f || Time.time - _last < 0.12f) return;
            _last = Time.time;
            OnBounce(impact);
        }
    }

    private sealed class Runner : MonoBehaviour
    {
        private float _warnAt;

        private void Update()
        {
            try
            {
                bool prac = Practice;
                bool match = !prac && Active;
                if (PreviewWanted) DrawPreview(); else HidePreview();  // editor: the ball on its kickoff spot

                // No ball game at hand: Cleanup, once.
                if (!prac && !match)
                {
                    if (_phys != null || _view != null || _practice) Reset();
                    return;
                }
                // Switching between practice and a match rebuilds everything from clean state.
                if (prac != _practice) { Reset(); _practice = prac; }

                if (prac) // solo practice: simulate locally
                {
                    _master = true;
                    SimTick(false);
                }
                else if (PhotonNetwork.IsMasterClient)
                {
                    if (!_master)
                    {
                        // Just became master: take over from the last known state; in the same round keep it.
                        _master = true;
                        ReadRoom();
                        if (_view != null) _view.SetActive(false);
                        // A new master that already has a state from this round adopts the round,
                        // so SimTick does not rebuild the ball at the kickoff.
                        if (_run != SessionState.Room.Run && _hasNet) _run = SessionState.Room.Run;
                    }
                    SimTick(true);
                }
                else
                {
                    // A lost master role destroys the body; the view takes over from packets.
                    if (_master) { _master = false; DestroyPhys(); }
                    ReadRoom();
                }

                if (_homeAt > 0f && Time.time >= _homeAt) { _homeAt = -1f; WarpHome(); }
                LocalTouch();
                DrawView();
            }
            catch (Exception e)
            {
                // Errors in Update are logged at most once every 10 s.
                if (Time.unscaledTime < _warnAt) return;
                _warnAt = Time.unscaledTime + 10f;
                TeamLog.Warn("Ball: " + e.Message);
            }
        }

        private void Awake() => useGUILayout = false;

        /// Kickoff countdown and the kick hint near the ball.
        private void OnGUI()
        {
            if (Event.current.type != EventType.Repaint || (!_practice && !Active)) return;
            if (EditorMode.Active || LoadingScreenHandler.loading || TeamUi.EndScreenOpen) return;
            Character c = Character.localCharacter;
            float kickoffIn = _kickoffAt - Time.time;
            // The countdown shows only in its last 3.2 s.
            bool kickoffish = kickoffIn > 0f && kickoffIn <= 3.2f;
            bool near = Present && c != null && c.data != null && !c.data.dead && c.data.currentItem == null
                        && (Position - c.Center).magnitude <= Radius + 4f;
            if (!kickoffish && !near) return;
            using (Loc.UiNumberScope __uiNumbers = Loc.UiNumbers())
            {
                float s = TeamUi.UiScale;
                Matrix4x4 keep = GUI.matrix;
                GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1f));
                try
                {
                    float gw = Screen.width / s, gh = Screen.height / s;
                    // Positions are in unscaled units, because GUI.matrix scales everything by s.
                    if (kickoffish) TeamUi.Shadowed(new Rect(0, gh * 0.36f + 60f, gw, 34f), Loc.Tr("ANSTOSS IN", "KICK-OFF IN") + "  " + Mathf.CeilToInt(kickoffIn), TeamUi.Style(26, TextAnchor.MiddleCenter, bold: true), new Color(1f, 0.85f, 0.5f));
                    if (near) TeamUi.Plate(new Rect(0, gh - 160f, gw, 24f), Rules.Shoot ? Loc.Tr("Rechte Maustaste: schießen (Blick = Richtung, nach oben = Heber)  ·  hineinlaufen: dribbeln", "Right mouse: kick (look = direction, look up = lob)  ·  run into it: dribble") : Loc.Tr("Hineinlaufen: schießen und dribbeln", "Run into it: kick and dribble"), TeamUi.Style(16, TextAnchor.MiddleCenter, false, true), new Color(1f, 0.85f, 0.5f));
                }
                finally { GUI.matrix = keep; }
            }
        }
    }
}
