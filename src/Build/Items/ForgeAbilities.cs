/*
 * Reads a JSON list of ability definitions for an item, caches the parsed result per JSON text,
 * and keeps one runtime State per definition at the same index. One-shot abilities fire through
 * TryFire from primary press, release, full charge or jump. Continuous abilities (thrust, float,
 * glide) are switched with SetOn, and FixedUpdate applies their forces and records the result in
 * Applying, which then drives fuel drain, stamina use, visuals and loop sound. Every state change
 * and launch goes out as a Photon RPC to all clients when in a room; otherwise the RPC method is
 * called directly. Remaining fuel and uses persist in the item's data entries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using LorviNex.Bridge;
using UnityEngine;
using Zorro.Core;

namespace LorviNex.Build.Items;

/// <summary>
/// Fähigkeiten am Gerät, bis zu vier pro Item - eine Karte pro Eintrag, und drückt ein Spieler, was nicht
/// geht, klickt das Ding hörbar zurück statt still zu nichts.
/// Drücken: stoßen, Ladung sammeln (Taste hinziehen, loslassen schießt je nach Zug halb), Stauraum: stopp.
/// </summary>
public sealed class ForgeAbilities : ItemActionBase
{
    /// <summary>
    /// Ability list as JSON. EnsureParsed reads it once per instance, because _ready stays true, so
    /// changing it afterwards has no effect on this component.
    /// </summary>
    public string Json = "";
    /// <summary>
    /// Local offset used as the origin for shot effects, rope shots, grapples, thruster effects and
    /// loop audio.
    /// </summary>
    public Vector3 Nozzle = new(0f, 0f, 0.5f);

    /// <summary>
    /// _defs and _st are parallel arrays of equal length; index i of one belongs to index i of the
    /// other.
    /// </summary>
    AbilityDef[] _defs = Array.Empty<AbilityDef>();
    State[] _st = Array.Empty<State>();
    /// <summary>
    /// Cache shared by every instance, keyed by the JSON text, so items with identical JSON reuse
    /// the same AbilityDef array. A definition changed in one instance would change it in all of
    /// them.
    /// </summary>
    static readonly Dictionary<string, AbilityDef[]> Parsed = new();
    /// <summary>
    /// Maps an item to its enabled component so that FloatFor can find the abilities of the item a
    /// character is holding.
    /// </summary>
    static readonly Dictionary<Item, ForgeAbilities> ByItem = new();
    /// <summary>
    /// Runtime state of one ability. On is the requested switch state from toggle, hold or jump
    /// input. Applying is whether FixedUpdate actually applied the effect in the last step. Fuel
    /// and Uses stay at -1 until Start loads them, and only for definitions that have such a limit.
    /// </summary>
    sealed class State
    {
        internal bool On;
        internal float NextUse;
        internal bool Applying;
        internal GameObject Fx;
        internal AudioSource Loop;
        internal float Fuel = -1f;
        internal int Uses = -1;
    }
    /// <summary>
    /// Match the base values of FuelKey and UsesKey below.
    /// </summary>
    internal const DataEntryKey FuelKey0 = (DataEntryKey)41, UsesKey0 = (DataEntryKey)45;
    internal IReadOnlyList<AbilityDef> Defs => _defs;

    /// <summary>
    /// Static, so they affect whichever instance's HolderUpdate runs. Until those times, hold and
    /// jump count as held. ForceJumpPress is a single jump press that is cleared once used or once
    /// ForceJumpUntil has passed.
    /// </summary>
    internal static float ForceHoldUntil, ForceJumpUntil;
    internal static bool ForceJumpPress;

    ForgeItemCore _core;
    /// <summary>
    /// _chargeFired stops OnRelease from firing a second time after a completed charge. _broken
    /// keeps Break from consuming twice. _holdPrev and _wantPrev hold last frame's input so the
    /// activation sound plays only on the press edge.
    /// </summary>
    bool _ready, _chargeFired, _broken, _holdPrev, _wantPrev;
    /// <summary>Der letzte Schub, in m/s.</summary>
    internal static Vector3 LastLaunch;
    /// <summary>
    /// Set once a thrown item has spawned its platform, so it spawns only once; PopThrown clears it
    /// again if spawning fails.
    /// </summary>
    bool _thrownDone;
    /// <summary>
    /// Audio sources from the game, used only as templates for clip and mixer settings. They are
    /// cached statically and looked up lazily in LoopSource.
    /// </summary>
    static AudioSource _jetTemplate, _windTemplate;

    void Awake()
    {
        item = GetComponent<Item>();
        _core = GetComponent<ForgeItemCore>();
    }

    /// <summary>
    /// Called from every entry point, because RPCs, Update or StateJson can run before OnEnable or
    /// Start. _ready is set before parsing, so a failed parse is not retried by this instance. The
    /// empty result is cached as well, so the same bad JSON logs its warning only once.
    /// </summary>
    void EnsureParsed()
    {
        if (_ready) return;
        _ready = true;
        if (!Parsed.TryGetValue(Json ?? "", out var parsed))
        {
            try
            {
                // Each definition goes through Clamped() before caching, so everything downstream
                // sees values that are already limited.
                parsed = (JsonConvert.DeserializeObject<List<AbilityDef>>(Json ?? "[]") ?? new List<AbilityDef>())
                    .Select(a => a.Clamped()).ToArray();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[Forge] Item-Fähigkeiten lesen: " + ex.Message);
                parsed = Array.Empty<AbilityDef>();
            }
            Parsed[Json ?? ""] = parsed;
        }
        _defs = parsed;
        _st = _defs.Select(_ => new State()).ToArray();
    }

    public override void OnEnable()
    {
        base.OnEnable();
        EnsureParsed();
        // If several components register the same item, the one enabled last wins.
        if (item != null) ByItem[item] = this;
    }

    public override void OnDisable()
    {
        base.OnDisable();
        // Removes the entry only if it still points to this instance, so a newer registration for
        // the same item survives.
        if (item != null && ByItem.TryGetValue(item, out var me) && ReferenceEquals(me, this)) ByItem.Remove(item);
        // Switches every ability off locally and stops its effects and loop sound. No RPC is sent.
        for (int i = 0; i < _st.Length; i++) { _st[i].On = false; SetApplying(i, false); }
    }

    /// <summary>
    /// Loads the persisted counters. If the item has no entry yet, GetData creates one with the
    /// full value: a definition with Uses 3 and no data starts at 3, while saved data of 1 resumes
    /// at 1.
    /// </summary>
    public override void Start()
    {
        base.Start();
        EnsureParsed();
        for (int i = 0; i < _defs.Length; i++)
        {
            var d = _defs[i];
            if (d.OneShot && d.Uses > 0)
                _st[i].Uses = item.GetData(UsesKey(i), () => new IntItemData { Value = d.Uses }).Value;
            if (!d.OneShot && d.Fuel > 0f)
                _st[i].Fuel = item.GetData(FuelKey(i), () => new FloatItemData { Value = d.Fuel }).Value;
        }
        UpdateBar();
        // Runs after the counters load, so the bar is correct and the closed state is shown from
        // the first frame.
        CollectStateParts();
    }

    /// <summary>
    /// Child objects whose visibility follows the open state. A positive value shows the child when
    /// open, a negative value shows it when closed. _open starts at -1 so the first SetOpen call
    /// always applies.
    /// </summary>
    readonly List<(GameObject go, int open)> _stateParts = new();
    int _open = -1;

    /// <summary>
    /// OpenState returns 0 for names that are not state parts. The visual root itself is excluded
    /// even if its name matches.
    /// </summary>
    void CollectStateParts()
    {
        _stateParts.Clear();
        var visual = transform.Find("ForgeVisual");
        if (visual == null) return;
        foreach (var t in visual.GetComponentsInChildren<Transform>(true))
        {
            var o = GameModels.OpenState(t.name);
            if (o != 0 && t != visual) _stateParts.Add((t.gameObject, o));
        }
        if (_stateParts.Count > 0) SetOpen(false);
    }

    void SetOpen(bool open)
    {
        int v = open ? 1 : 0;
        // Skips the loop when nothing changed, because UpdatePresentation calls this every frame.
        if (_open == v) return;
        _open = v;
        foreach (var (go, o) in _stateParts)
            if (go != null) go.SetActive(o > 0 ? open : !open);
    }

    /// <summary>
    /// True while a continuous ability, other than parachute or an always-on held effect, is
    /// switched on. Abilities triggered by "air" are checked by Applying instead: no input path
    /// sets their On flag, so Applying is their only sign of activity.
    /// </summary>
    bool WantsOpen()
    {
        for (int i = 0; i < _defs.Length; i++)
        {
            var d = _defs[i];
            if (d.OneShot || d.Do == "parachute" || d.On == "held") continue;
            if ((d.On == "air" ? _st[i].Applying : _st[i].On)) return true;
        }
        return false;
    }

    /// <summary>
    /// The index is clamped to 0..3, so fuel keys stay within 41–44 and use keys within 45–48.
    /// </summary>
    static DataEntryKey FuelKey(int i) => (DataEntryKey)(byte)(41 + Mathf.Clamp(i, 0, 3));
    static DataEntryKey UsesKey(int i) => (DataEntryKey)(byte)(45 + Mathf.Clamp(i, 0, 3));

    /// <summary>
    /// Maps the item's primary-use events: start is press, finished cast is full charge, cancel is
    /// early release, and stash turns abilities off. Delegate.Remove in Unsubscribe matches these
    /// handlers by target and method, so fresh Action instances remove them.
    /// </summary>
    public override void Subscribe()
    {
        if (item == null) return;
        item.OnPrimaryStarted = (Action)Delegate.Combine(item.OnPrimaryStarted, new Action(OnPress));
        item.OnPrimaryFinishedCast = (Action)Delegate.Combine(item.OnPrimaryFinishedCast, new Action(OnChargeFull));
        item.OnPrimaryCancelled = (Action)Delegate.Combine(item.OnPrimaryCancelled, new Action(OnRelease));
        item.onStashAction = (Action)Delegate.Combine(item.onStashAction, new Action(OnStash));
    }

    public override void Unsubscribe()
    {
        if (item == null) return;
        item.OnPrimaryStarted = (Action)Delegate.Remove(item.OnPrimaryStarted, new Action(OnPress));
        item.OnPrimaryFinishedCast = (Action)Delegate.Remove(item.OnPrimaryFinishedCast, new Action(OnChargeFull));
        item.OnPrimaryCancelled = (Action)Delegate.Remove(item.OnPrimaryCancelled, new Action(OnRelease));
        item.onStashAction = (Action)Delegate.Remove(item.onStashAction, new Action(OnStash));
    }

    /// <summary>
    /// Non-null only on the client of the character holding the item. Input handling and firing
    /// happen only there, and other clients learn the results through the RPCs.
    /// </summary>
    Character LocalHolder
    {
        get
        {
            var h = item != null && item.itemState == ItemState.Held ? item.holderCharacter : null;
            return h != null && h.IsLocal ? h : null;
        }
    }

    /// <summary>
    /// Press and tie one-shots fire at full strength. Toggles flip and play the sound when they
    /// turn on.
    /// </summary>
    void OnPress()
    {
        var ch = LocalHolder;
        if (ch == null) return;
        for (int i = 0; i < _defs.Length; i++)
        {
            var d = _defs[i];
            if ((d.On == "press" || d.On == "tie") && d.OneShot) TryFire(i, 1f);
            else if (d.On == "toggle") SetOn(i, !_st[i].On, true);
        }
    }

    void OnChargeFull()
    {
        if (LocalHolder == null) return;
        // Marked before firing, so the cancel event that follows a completed cast does not fire a
        // second time.
        _chargeFired = true;
        for (int i = 0; i < _defs.Length; i++)
            if (_defs[i].On == "charge") TryFire(i, 1f);
    }

    void OnRelease()
    {
        var ch = LocalHolder;
        // The flag is read and reset before the holder check, so a stale full charge cannot
        // suppress a later release.
        var full = _chargeFired;
        _chargeFired = false;
        if (ch == null || full || item.finishedCast) return;
        float p = item.castProgress;
        // Releases below 15 percent do nothing. Above that, strength rises linearly from 0.25 to
        // 1: a release at p = 0.5 fires at Lerp(0.25, 1, 0.5) = 0.625.
        if (p < 0.15f) return;
        for (int i = 0; i < _defs.Length; i++)
            if (_defs[i].On == "charge") TryFire(i, Mathf.Lerp(0.25f, 1f, p));
    }

    void OnStash()
    {
        var ch = LocalHolder;
        if (ch == null) return;
        // Turns off silently whatever is on when the item is put away.
        for (int i = 0; i < _defs.Length; i++) if (_st[i].On) SetOn(i, false, false);
    }

    void Update()
    {
        EnsureParsed();
        var ch = LocalHolder;
        // The holding client reads input, and any other state runs the thrown-platform check.
        // Presentation runs in both cases so remote clients also see effects.
        if (ch != null) HolderUpdate(ch);
        else ThrownUpdate();
        UpdatePresentation();
    }

    /// <summary>
    /// -2 means not yet computed and -1 means no aim check. It is computed only once, since the
    /// definitions do not change after parsing.
    /// </summary>
    int _aimIndex = -2;

    /// <summary>
    /// Returns the first primary ability only if every ability using the primary input is a
    /// press-triggered rope, chain, grapple or platform. Any other primary user, or a ForgeWeapon
    /// component, disables the aim check.
    /// </summary>
    int AimIndex
    {
        get
        {
            if (_aimIndex != -2) return _aimIndex;
            _aimIndex = -1;
            if (GetComponent<ForgeWeapon>() != null) return _aimIndex;
            for (int i = 0; i < _defs.Length; i++)
            {
                var d = _defs[i];
                if (!d.UsesPrimary) continue;
                if (!(d.On == "press" && (d.Do == "rope" || d.Do == "chain" || d.Do == "grapple" || d.Do == "platform")))
                    { _aimIndex = -1; return _aimIndex; }
                if (_aimIndex < 0) _aimIndex = i;
            }
            return _aimIndex;
        }
    }

    /// <summary>
    /// Out of uses means not usable. A cloud platform needs no aim point, and other kinds go
    /// through their world or grapple aim tests.
    /// </summary>
    internal bool CanAim(Character ch, int i)
    {
        var d = _defs[i];
        if (d.Uses > 0 && _st[i].Uses <= 0) return false;
        switch (d.Do)
        {
            case "rope":
                return ForgeWorld.Aim(d.Range, out _);
            case "chain":
                return ForgeWorld.ChainTarget(d, out _);
            case "grapple":
                return ForgeGrapple.Aim(ch, d, out _, out _);
            case "platform":
                return d.Spawn == "cloud" || ForgeWorld.Aim(d.Range, out _);
            default:
                return true;
        }
    }

    void HolderUpdate(Character ch)
    {
        int ai = AimIndex;
        // Greys out the primary use while the aim test fails, for example when there is no surface
        // in range.
        if (ai >= 0) item.overrideUsability = Optionable<bool>.Some(CanAim(ch, ai));
        bool up = ch.data.fullyConscious && !ch.data.dead;
        bool hold = up && (item.isUsingPrimary || Time.time < ForceHoldUntil);
        bool jumpNow = up && (ch.input.jumpIsPressed || Time.time < ForceJumpUntil);
        bool jumpTake = up && (ch.input.jumpWasPressed || ForceJumpPress);
        bool air = !ch.data.isGrounded && !ch.data.isClimbingAnything;
        if (ForceJumpPress && Time.time > ForceJumpUntil) ForceJumpPress = false;
        // A forced jump press on the ground performs the real jump first and is kept for later, so
        // a jump-triggered one-shot fires only once the character is airborne.
        if (ForceJumpPress && ch.data.isGrounded)
        {
            try { ch.refs.movement.TryToJump(); } catch { }
            jumpTake = false;
        }
        // Requires 0.25 s since the jump, so the press that starts a normal jump does not also
        // trigger an air ability.
        bool airborne = air && ch.data.sinceJump > 0.25f;
        for (int i = 0; i < _defs.Length; i++)
        {
            var d = _defs[i];
            var st = _st[i];
            switch (d.On)
            {
                case "hold":
                    if (hold != st.On) SetOn(i, hold, hold && !_holdPrev);
                    break;
                // A jump one-shot fires on a new press in the air and consumes a forced press. A
                // continuous jump ability stays on while jump is held in the air.
                case "jump" when d.OneShot:
                    if (jumpTake && airborne) { TryFire(i, 1f); ForceJumpPress = false; }
                    break;
                case "jump":
                {
                    bool want = jumpNow && airborne;
                    if (want != st.On) SetOn(i, want, want && !_wantPrev);
                    break;
                }
            }
            // Fuel counts seconds of Applying time: Fuel 5 gives five seconds. It is written back
            // to item data each frame, and reaching zero calls Empty.
            if (!d.OneShot && d.Fuel > 0f && st.Applying && st.Fuel > 0f)
            {
                st.Fuel = Mathf.Max(0f, st.Fuel - Time.deltaTime);
                item.GetData(FuelKey(i), () => new FloatItemData { Value = d.Fuel }).Value = st.Fuel;
                if (st.Fuel <= 0f) Empty(i);
                UpdateBar();
            }
            // Stamina is a per-second cost, taken only while the effect is actually applied.
            if (!d.OneShot && d.Stamina > 0f && st.Applying)
                ch.UseStamina(d.Stamina * Time.deltaTime, true, false);
        }
        // Stored after the loop because every hold or jump ability in this item shares the same
        // edge flags.
        _holdPrev = hold;
        _wantPrev = jumpNow && airborne;
    }

    void SetOn(int i, bool on, bool sound)
    {
        var st = _st[i];
        // Turning on without fuel plays the refusal click and falls through as off. This still
        // turns off an ability that was on.
        if (on && !HasFuel(i))
        {
            if (sound) ItemSounds.Play("game:SFXI Climb Rope Grab 1", "", transform.position, 0.5f);
            on = false;
        }
        if (st.On == on) return;
        // The RPC targets all clients including the sender, so local state changes through the
        // same method. The current fuel travels with it, and the sound flag only when switching
        // on.
        if (photonView != null && PhotonNetwork.InRoom)
            photonView.RPC(nameof(RPC_ForgeAbility), RpcTarget.All, (byte)i, on, st.Fuel, sound && on);
        else
            RPC_ForgeAbility((byte)i, on, st.Fuel, sound && on);
    }

    [PunRPC]
    public void RPC_ForgeAbility(byte index, bool on, float fuel, bool sound)
    {
        EnsureParsed();
        if (index >= _st.Length) return;
        var st = _st[index];
        st.On = on;
        // Fuel is taken from the sender only for fuel-limited abilities; otherwise it stays -1.
        if (_defs[index].Fuel > 0f) st.Fuel = fuel;
        if (sound && _core != null) _core.PlayLocal("ability", transform.position);

        // A toggle that owns the main prompt shows the stop or close text while on, and its normal
        // text while off.
        if (_defs[index].On == "toggle" && item != null && item.UIData != null && UsesPrompt(index))
            item.UIData.mainInteractPrompt = on ? ToggleOffPrompt(_defs[index]) : PromptFor(_defs[index]);
    }

    /// <summary>
    /// Broadcasts the ability as off with zero fuel, then breaks the item if its definition asks
    /// for that.
    /// </summary>
    void Empty(int i)
    {
        var st = _st[i];
        if (photonView != null && PhotonNetwork.InRoom) photonView.RPC(nameof(RPC_ForgeAbility), RpcTarget.All, (byte)i, false, 0f, false);
        else RPC_ForgeAbility((byte)i, false, 0f, false);
        st.Fuel = 0f;
        if (_defs[i].BreakWhenEmpty) Break();
    }

    /// <summary>
    /// One-shots and abilities without a fuel limit always count as fuelled; limited ones need fuel
    /// above zero.
    /// </summary>
    bool HasFuel(int i) => _defs[i].OneShot || _defs[i].Fuel <= 0f || _st[i].Fuel > 0f;

    void Break()
    {
        if (item == null || _broken) return;
        _broken = true;
        // ConsumeDelayed is the item's own consume coroutine. _broken ensures it is started at
        // most once even if uses and fuel both run out.
        try { item.StartCoroutine(item.ConsumeDelayed(false)); }
        catch (Exception ex) { Plugin.Log.LogWarning("[Forge] Item verbrauchen: " + ex.Message); }
    }

    /// <summary>
    /// The first definition with a uses or fuel limit drives the item's bar, and later ones are
    /// ignored. With 2 of 4 uses left the bar reads 0.5.
    /// </summary>
    void UpdateBar()
    {
        if (item == null) return;
        for (int i = 0; i < _defs.Length; i++)
        {
            var d = _defs[i];
            if (d.OneShot && d.Uses > 0)
            { item.SetUseRemainingPercentage(Mathf.Clamp01((float)_st[i].Uses / d.Uses)); break; }
            if (!d.OneShot && d.Fuel > 0f)
            { item.SetUseRemainingPercentage(Mathf.Clamp01(_st[i].Fuel / d.Fuel)); break; }
        }
    }

    // ---------------- Schuss ----------------

    /// <summary>Schießt die Karte <paramref name="i"/> des lokalen Halters, <paramref name="strength"/> in 0..1 für die Ladung.</summary>
    internal bool TryFire(int i, float strength)
    {
        // Checks run in order: holder and index, one-shot, cooldown, remaining uses, then stamina,
        // which needs at least half the cost. Refusals for uses and stamina play the click, and a
        // cooldown refusal is silent.
        var ch = LocalHolder;
        if (ch == null || i < 0 || i >= _defs.Length) return false;
        var d = _defs[i];
        var st = _st[i];
        if (!d.OneShot) return false;
        if (Time.time < st.NextUse) return false;
        if (d.Uses > 0 && st.Uses <= 0) { ItemSounds.Play("game:SFXI Climb Rope Grab 1", "", transform.position, 0.5f); return false; }
        if (d.Stamina > 0f && ch.GetTotalStamina() < d.Stamina * 0.5f) { ItemSounds.Play("game:SFXI Climb Rope Grab 1", "", transform.position, 0.5f); return false; }
        if (d.On == "tie")
        {
            // A tie ability costs nothing unless ForgeTie.Tie succeeds.
            if (!ForgeTie.Tie(ch, item.itemID, i)) return false;
            _core?.PlayAll("ability");
        }
        else if (d.World)
        {
            if (!FireWorld(ch, i, d)) { ItemSounds.Play("game:SFXI Climb Rope Grab 1", "", transform.position, 0.5f); return false; }
        }
        else
        {
            if (ch.data.isClimbingAnything) { try { ch.refs.climbing.StopAnyClimbing(); } catch { } }
            // Strength is clamped to 0.25..1 and scales the direction by Force. With Force 10 and
            // strength 0.625 the launch is the direction times 6.25.
            var a = Direction(ch, d) * (d.Force * Mathf.Clamp(strength, 0.25f, 1f));
            var ragdoll = d.Ragdoll;
            if (photonView != null && PhotonNetwork.InRoom)
                photonView.RPC(nameof(RPC_ForgeLaunch), RpcTarget.All, (byte)i, a, ragdoll);
            else
                RPC_ForgeLaunch((byte)i, a, ragdoll);
            // Only the direct launch branch records LastLaunch. World actions and ties leave it
            // unchanged.
            LastLaunch = a;
        }
        // Cooldown, stamina and the use count are charged only after a successful fire.
        st.NextUse = Time.time + d.Cooldown;
        if (d.Stamina > 0f) ch.UseStamina(d.Stamina, true, false);
        // Fall protection lasts the configured time plus the ragdoll duration.
        if (d.Do == "launch" && d.FallProtect > 0f) FallGuard.Protect(ch, d.FallProtect + d.Ragdoll);

        if (d.Uses > 0)
        {
            // Never drops below zero. The counter is persisted to item data so the count survives
            // the item changing hands.
            st.Uses = Mathf.Max(0, st.Uses - 1);
            item.GetData(UsesKey(i), () => new IntItemData { Value = d.Uses }).Value = st.Uses;
            UpdateBar();
            if (st.Uses <= 0 && d.BreakWhenEmpty) Break();
        }
        return true;
    }

    bool FireWorld(Character ch, int i, AbilityDef d)
    {
        bool ok;
        switch (d.Do)
        {
            // Rope and chain go through the shared tail below, which plays the shot effect on
            // every client. Platform does so unless it launches.
            case "rope": ok = ForgeWorld.ShootRope(transform, transform.TransformPoint(Nozzle), d); break;
            case "chain": ok = ForgeWorld.ShootChain(d); break;
            case "platform":
            {
                ok = ForgeWorld.PlacePlatform(ch, d);
                // A jump-triggered platform with Force above 0.5 also pushes the holder along
                // local gravity-up. RPC_ForgeLaunch already plays the effect, so the shot RPC is
                // skipped. Fall protection here is capped at 1.5 s.
                if (ok && d.On == "jump" && d.Force > 0.5f)
                {
                    var v = ForgeUp.GravityAt(ch.Center) * d.Force;
                    if (photonView != null && PhotonNetwork.InRoom)
                        photonView.RPC(nameof(RPC_ForgeLaunch), RpcTarget.All, (byte)i, v, 0f);
                    else
                        RPC_ForgeLaunch((byte)i, v, 0f);
                    if (d.FallProtect > 0f) FallGuard.Protect(ch, Mathf.Min(d.FallProtect, 1.5f));
                    return true;
                }
                break;
            }
            case "grapple":
                {
                    if (!ForgeGrapple.Aim(ch, d, out var point, out var target)) return false;
                    // Climbing stops only for point hooks. With a character target the climb is
                    // left as is.
                    if (ch.data.isClimbingAnything && target == null) { try { ch.refs.climbing.StopAnyClimbing(); } catch { } }
                    int targetView = target != null && target.photonView != null ? target.photonView.ViewID : 0; //kein Ziel: nur der Punkt, ob an der Wand oder in der Luft
                    if (photonView != null && PhotonNetwork.InRoom)
                        photonView.RPC(nameof(RPC_ForgeHook), RpcTarget.All, (byte)i, point, targetView);
                    else
                        RPC_ForgeHook((byte)i, point, targetView);
                    return true;
                }
            default: return false;
        }
        if (!ok) return false;
        if (photonView != null && PhotonNetwork.InRoom)
            photonView.RPC(nameof(RPC_ForgeShot), RpcTarget.All, (byte)i);
        else
            RPC_ForgeShot((byte)i);
        return true;
    }

    [PunRPC]
    public void RPC_ForgeShot(byte index)
    {
        EnsureParsed();
        if (index >= _defs.Length) return;
        // Launch effects point opposite to the holder's view, falling back to the item's forward
        // axis.
        var nozzle = transform.TransformPoint(Nozzle);
        var holder = item != null ? item.holderCharacter : null;
        var look = holder != null && holder.data.lookDirection.sqrMagnitude > 0.01f ? holder.data.lookDirection.normalized : transform.forward;
        PlayLaunchFx(_defs[index], nozzle, -look);
        _core?.PlayLocal("ability", nozzle);
    }

    [PunRPC]
    public void RPC_ForgeHook(byte index, Vector3 point, int targetView)
    {
        EnsureParsed();
        if (index >= _defs.Length || item == null) return;
        Character target = null;
        // A nonzero view that no longer resolves to a Character on this client aborts the hook
        // there instead of hooking the bare point.
        if (targetView != 0)
        {
            var pv = PhotonView.Find(targetView);
            target = pv != null ? pv.GetComponent<Character>() : null;
            if (target == null) return;
        }
        ForgeGrapple.Begin(item, Nozzle, _defs[index], point, target);
        RPC_ForgeShot(index);
    }

    /// <summary>
    /// The first platform ability triggered by throwing, or -1 if there is none.
    /// </summary>
    int ThrownIndex
    {
        get
        {
            for (int i = 0; i < _defs.Length; i++)
                if (_defs[i].Do == "platform" && _defs[i].On == "thrown") return i;
            return -1;
        }
    }

    /// <summary>
    /// Only the owner of the network object handles the pop, and only within 5 s of the throw while
    /// the item lies in the world.
    /// </summary>
    bool FreshlyThrown => item != null && item.itemState == ItemState.Ground
        && photonView != null && photonView.IsMine && Time.time - item.lastThrownTime < 5f;

    /// <summary>
    /// A cloud pops in mid-air. After 0.5 s of flight it waits until the item is falling, moving
    /// downward along gravity-up faster than 1 m/s.
    /// </summary>
    void ThrownUpdate()
    {
        if (_thrownDone || !FreshlyThrown) return;
        int ti = ThrownIndex;
        if (ti < 0 || _defs[ti].Spawn != "cloud" || item.rig == null) return;
        var up = ForgeUp.GravityAt(transform.position);
        if (Time.time - item.lastThrownTime > 0.5f && Vector3.Dot(item.rig.linearVelocity, up) < -1f)
            PopThrown(ti, transform.position, up);
    }

    void OnCollisionEnter(Collision collision)
    {
        // Other platforms pop on the first solid impact of at least 3 m/s relative speed, at the
        // first contact point, aligned with its normal.
        if (_thrownDone || !FreshlyThrown || collision.relativeVelocity.magnitude < 3f || collision.contactCount == 0) return;
        int ti = ThrownIndex;
        if (ti < 0 || _defs[ti].Spawn == "cloud") return;
        if (collision.collider.GetComponentInParent<Character>() != null) return; //ein Spieler ist kein Untergrund
        var c = collision.GetContact(0);
        PopThrown(ti, c.point, c.normal);
    }

    void PopThrown(int i, Vector3 pos, Vector3 normal)
    {
        // Set before spawning so no second collision in the same step spawns again. The item is
        // destroyed network-wide only when the spawn succeeded, and a failure allows another try.
        _thrownDone = true;
        if (ForgeWorld.SpawnPlatform(_defs[i].Spawn, pos, normal))
            PhotonNetwork.Destroy(gameObject);
        else
            _thrownDone = false;
    }

    [PunRPC]
    public void RPC_ForgeLaunch(byte index, Vector3 velocity, float ragdoll)
    {
        EnsureParsed();
        var halter = item != null ? item.holderCharacter : null;
        if (halter == null || index >= _defs.Length) return;
        var d = _defs[index];
        float mag = velocity.magnitude;
        if (mag < 0.01f) return;
        var dir = velocity / mag;
        ForgeLaunch.Apply(halter, velocity, d);
        var nozzle = transform.TransformPoint(Nozzle);
        PlayLaunchFx(d, nozzle, dir);
        _core?.PlayLocal("ability", nozzle);
    }

    /// <summary>
    /// The effect faces against the given direction, so flame points opposite to the push. "magic"
    /// falls back to an arcane tint when no colour is set, and unknown names use a flash.
    /// </summary>
    void PlayLaunchFx(AbilityDef d, Vector3 at, Vector3 dir)
    {
        var fx = d.EffectiveFx;
        if (fx == "none") return;
        int layer = gameObject.layer;
        var rot = Quaternion.LookRotation(-dir);
        switch (fx)
        {
            case "blast":
                ForgeVfx.Impact("blast", "", d.Color ?? "", at, -dir, null, layer, 0.6f);
                return;
            case "smoke":
                ForgeVfx.Muzzle("smoke", "", d.Color ?? "", at, rot, null, layer);
                return;
            case "sparks":
                ForgeVfx.Muzzle("sparks", "", d.Color ?? "", at, rot, null, layer);
                return;
            case "magic":
                ForgeVfx.Muzzle("magic", d.Color == null ? "arcane" : "", d.Color ?? "", at, rot, null, layer);
                return;
            default:
                ForgeVfx.Muzzle("flash", "", d.Color ?? "", at, rot, null, layer);
                return;
        }
    }

    /// <summary>
    /// "up" returns gravity-up and ignores Lift. "back" reverses the look direction. "forward"
    /// keeps only the horizontal part of the look, falling back to the hip's forward when looking
    /// straight up or down, and then to up. Any other value uses the look direction. When up is a
    /// unit vector, a Lift of 1 tilts a horizontal forward 45 degrees upward.
    /// </summary>
    internal static Vector3 Direction(Character ch, AbilityDef d)
    {
        var up = ForgeUp.GravityAt(ch.Center);
        var look = ch.data.lookDirection.sqrMagnitude > 0.01f ? ch.data.lookDirection.normalized : ch.GetBodypart(BodypartType.Hip).transform.forward;
        Vector3 a = look; //front = Blickrichtung
        switch (d.Dir)
        {
            case "up": return up;
            case "back": a = -look; break;
            case "forward":
                var f = Vector3.ProjectOnPlane(look, up);
                if (f.sqrMagnitude < 1e-4f) f = Vector3.ProjectOnPlane(ch.GetBodypart(BodypartType.Hip).transform.forward, up);
                a = f.sqrMagnitude > 1e-6f ? f.normalized : up; break;
        }
        if (d.Lift > 0.001f) a = (a + up * d.Lift).normalized;
        return a;
    }

    /// <summary>
    /// Continuous abilities only. It needs a living holder, fuel, and stamina if the ability costs
    /// any. "held" is on for as long as the item is held. "air" needs more than 0.25 s off the
    /// ground without climbing and while fully conscious. Everything else follows the switch state.
    /// </summary>
    bool Active(int i, Character ch)
    {
        var d = _defs[i];
        if (d.OneShot || d.Do == "parachute" || ch == null || ch.data.dead || !HasFuel(i)) return false;
        if (d.Stamina > 0f && ch.OutOfStamina()) return false;
        switch (d.On)
        {
            case "held": return true;
            case "air": return !ch.data.isGrounded && ch.data.sinceGrounded > 0.25f
                               && !ch.data.isClimbingAnything && ch.data.fullyConscious;
            default: return _st[i].On;
        }
    }

    /// <summary>
    /// Unlike LocalHolder this includes remote holders, so Applying, and with it effects and sound,
    /// also follow on other clients.
    /// </summary>
    Character Holder => item != null && item.itemState == ItemState.Held ? item.holderCharacter : null;

    void FixedUpdate()
    {
        EnsureParsed();
        var ch = Holder;
        // Without a holder or ragdoll, every ability reports not applying.
        if (ch == null || ch.refs?.ragdoll?.partList == null) { for (int q = 0; q < _st.Length; q++) _st[q].Applying = false; return; }
        var up = ForgeUp.GravityAt(ch.Center);
        for (int i = 0; i < _defs.Length; i++)
        {
            var d = _defs[i];
            bool on = Active(i, ch);
            switch (d.Do)
            {
                case "thrust":
                    if (!on) break;
                    var a = Direction(ch, d);
                    foreach (var p in ch.refs.ragdoll.partList)
                        p.AddForce(a * d.Force, ForceMode.Acceleration);
                    // A mostly upward push (dot above 0.3) marks the character as jumping and
                    // lowers sinceGrounded by five fixed steps per step, so it counts back toward
                    // zero while thrusting.
                    if (Vector3.Dot(a, up) > 0.3f)
                    {
                        ch.data.isJumping = true;
                        if (ch.data.sinceGrounded > 0f)
                            ch.data.sinceGrounded = Mathf.Max(0f, ch.data.sinceGrounded - Time.fixedDeltaTime * 5f);
                    }
                    if (d.MaxRise > 0.01f) CapRise(ch, up, d.MaxRise);
                    break;

                case "float":
                    if (!on) break;
                    // Caps sinceGrounded at twice Gravity, kept within 0.5..2 s. A Gravity of 0.5
                    // caps it at 1 s.
                    var cap = Mathf.Clamp(2f * Mathf.Max(0f, d.Gravity), 0.5f, 2f);
                    if (ch.data.sinceGrounded > cap) ch.data.sinceGrounded = cap;
                    if (d.MaxRise > 0.01f) CapRise(ch, up, d.MaxRise);
                    break;

                case "glide":
                    // A glide ends on touching the ground, and any unknown Do never counts as
                    // applying.
                    if (!on || ch.data.isGrounded) { on = false; break; }
                    ApplyGlide(ch, d);
                    break;

                default:
                    on = false;
                    break;
            }
            _st[i].Applying = on;
        }
    }

    /// <summary>Klappschirme am Spieler bremsen nur. Stärker schiebt nur der eigene Schirm, nach vorn.</summary>
    internal static void ApplyGlide(Character ch, AbilityDef d)
    {
        var up = ForgeUp.GravityAt(ch.Center);
        // Brake 1 gives a drag factor of 0.8, and Brake 0 gives 1.
        float brake = 1f - 0.2f * d.Brake, side = 1f - 0.2f * d.SideBrake;
        ch.data.sinceGrounded = Mathf.Clamp01(ch.data.sinceGrounded);
        ch.refs.movement.ApplyParasolDrag(brake, side, false);
        // The forward push applies only while fallSeconds is not above zero. It scales with
        // sinceGrounded clamped to 0..1, so it builds up over the first second in the air.
        if (d.Forward > 0.01f && ch.data.fallSeconds <= 0f)
        {
            var fw = Vector3.ProjectOnPlane(ch.GetBodypart(BodypartType.Hip).transform.forward, up);
            if (fw.sqrMagnitude > 1e-4f)
            {
                fw.Normalize();
                var F = d.Forward * Mathf.Clamp01(ch.data.sinceGrounded);
                foreach (var p in ch.refs.ragdoll.partList) p.AddForce(fw * F, ForceMode.Acceleration);
            }
        }
    }

    /// <summary>
    /// Removes 85 percent of the upward speed above max from each non-kinematic part on every call.
    /// With max 3 and 7 m/s upward, 3.4 is removed, leaving 3.6.
    /// </summary>
    internal static void CapRise(Character ch, Vector3 up, float max)
    {
        foreach (var p in ch.refs.ragdoll.partList)
        {
            var r = p != null ? p.Rig : null;
            if (r == null || r.isKinematic) continue;
            float v = Vector3.Dot(r.linearVelocity, up);
            if (v > max) r.linearVelocity -= up * ((v - max) * 0.85f);
        }
    }

    /// <summary>
    /// Combines a worn float ability with active float abilities of the held item: the lowest
    /// gravity and the highest jump win, and a worn jump counts as at least 1. It returns false
    /// with 1 and 1 when neither applies.
    /// </summary>
    internal static bool FloatFor(Character c, out float gravity, out float jump)
    {
        gravity = 1f;
        jump = 1f;
        bool worn = false;
        var live = ForgeWear.WornAbility(c, "float");
        if (live != null && ForgeWear.Active(c, live)) { gravity = live.Gravity; jump = Mathf.Max(1f, live.Jump); worn = true; }
        var hand = c != null && c.data != null ? c.data.currentItem : null;
        if (hand != null && ByItem.TryGetValue(hand, out var ab) && ab != null && ab.Holder == c)
        {
            for (int i = 0; i < ab._defs.Length; i++)
            {
                var d = ab._defs[i];
                if (d.Do != "float" || !ab.Active(i, c)) continue;
                gravity = worn ? Mathf.Min(gravity, d.Gravity) : d.Gravity;
                jump = Mathf.Max(jump, d.Jump);
                worn = true;
            }
        }
        return worn;
    }

    void UpdatePresentation()
    {
        var ch = Holder;
        // Parts open only while the item is held and some switched ability wants it.
        if (_stateParts.Count > 0) SetOpen(ch != null && WantsOpen());

        for (int i = 0; i < _defs.Length; i++)
        {
            var d = _defs[i];
            var st = _st[i];
            bool show = st.Applying && ch != null;
            if (d.Do == "thrust")
            {
                var fx = d.EffectiveFx;
                // Thruster effects are created on first use, then switched on and off each frame
                // and turned to face against the push.
                if (fx != "none" && fx != "blast") //Energie und Rauch liegen, das Aufblitzen nicht
                {
                    if (show && st.Fx == null) st.Fx = ForgeVfx.Thruster(fx, d.Color ?? "", transform, Nozzle, gameObject.layer);
                    if (st.Fx != null)
                    {
                        if (show) st.Fx.transform.rotation = Quaternion.LookRotation(-Direction(ch, d));
                        ForgeVfx.ThrusterOn(st.Fx, show);
                    }
                }
            }
            string lp = d.EffectiveLoop;
            if (lp != "none")
            {
                // The loop source is also created on first use. If LoopSource finds no template it
                // returns null and is tried again on the next frame that shows.
                if (show && st.Loop == null) st.Loop = LoopSource(lp);
                if (st.Loop != null)
                {
                    if (show && !st.Loop.isPlaying) st.Loop.Play();
                    else if (!show && st.Loop.isPlaying) st.Loop.Stop();
                }
            }
        }
    }

    /// <summary>
    /// Called from OnDisable, and also stops effects and sound immediately instead of waiting for
    /// the next presentation frame.
    /// </summary>
    void SetApplying(int i, bool on)
    {
        var st = _st[i];
        st.Applying = on;
        if (!on)
        {
            if (st.Fx != null) ForgeVfx.ThrusterOn(st.Fx, false);
            if (st.Loop != null && st.Loop.isPlaying) st.Loop.Stop();
        }
    }

    /// <summary>
    /// Builds a looping 3D AudioSource at the nozzle that copies clip, mixer, pitch and distances
    /// from the game's jetpack or glider loop. A template volume of zero or below is treated as
    /// full volume, and doppler is turned off. It returns null when no template with a clip is
    /// found.
    /// </summary>
    AudioSource LoopSource(string kind)
    {
        try
        {
            AudioSource src = null;
            if (kind == "jetpack")
            {
                if (_jetTemplate == null) _jetTemplate = Character.localCharacter?.refs?.backpackHandler?.jetpack?.jetpackLoop;
                src = _jetTemplate;
            }
            else if (kind == "wind")
            {
                if (_windTemplate == null && ItemCatalog.TryGet("Glider", out var gl) && gl != null)
                {
                    var g = gl.GetComponent<Glider>();
                    _windTemplate = g != null && g.sfxLoop != null ? g.sfxLoop.GetComponentInChildren<AudioSource>(true) : null;
                }
                src = _windTemplate;
            }
            if (src == null || src.clip == null) return null;
            var go = new GameObject("ForgeAbilityLoop");
            go.transform.SetParent(transform, false);
            go.transform.localPosition = Nozzle;
            var s = go.AddComponent<AudioSource>();
            s.clip = src.clip;
            s.outputAudioMixerGroup = src.outputAudioMixerGroup;
            s.loop = true;
            s.playOnAwake = false;
            s.volume = Mathf.Clamp01(src.volume <= 0f ? 1f : src.volume);
            s.pitch = src.pitch;
            s.spatialBlend = 1f;
            s.rolloffMode = src.rolloffMode;
            s.minDistance = src.minDistance;
            s.maxDistance = src.maxDistance;
            s.dopplerLevel = 0f;
            return s;
        }
        catch (Exception ex) { Plugin.Log.LogWarning("[Forge] Fähigkeit-Klang: " + ex.Message); return null; }
    }

    // ---------------- Text ----------------

    bool UsesPrompt(int index)
    {
        // Only the first ability using the primary input may set the prompt, and only while the
        // prompt is not one of the weapon texts.
        for (int i = 0; i < _defs.Length; i++)
            if (_defs[i].UsesPrimary)
                return i == index && item.UIData.mainInteractPrompt != "FORGE_ATTACK" && item.UIData.mainInteractPrompt != "FORGE_SHOOT" && item.UIData.mainInteractPrompt != "FORGE_DRAW";
        return false;
    }

    internal static string PromptFor(AbilityDef d)
    {
        // A charge trigger takes precedence over the action, and unknown actions show the float
        // text.
        if (d.On == "charge") return "FORGE_CHARGE";
        switch (d.Do)
        {
            case "launch": return "FORGE_LAUNCH";
            case "thrust": return "FORGE_THRUST";
            case "glide": return "FORGE_OPEN";
            case "rope": return "FORGE_ROPE";
            case "chain": return "FORGE_CHAIN";
            case "grapple": return "FORGE_HOOK";
            case "platform": return "FORGE_PLACE";
            default: return "FORGE_FLOAT";
        }
    }

    static string ToggleOffPrompt(AbilityDef d) =>
        d.Do == "glide" ? "FORGE_CLOSE" : "FORGE_STOP";

    /// <summary>
    /// A snapshot of each ability for the editor bridge. Fields that do not apply to a definition
    /// are written as null instead of the -1 markers.
    /// </summary>
    internal JArray StateJson()
    {
        EnsureParsed();
        var arr = new JArray();
        for (int i = 0; i < _defs.Length; i++)
        {
            var d = _defs[i];
            var st = _st[i];
            arr.Add(new JObject
            {
                ["do"] = d.Do,
                ["on"] = d.On,
                ["state"] = st.On,
                ["active"] = st.Applying,
                ["uses"] = d.OneShot && d.Uses > 0 ? st.Uses : (int?)null,
                ["fuel"] = !d.OneShot && d.Fuel > 0f ? Math.Round(st.Fuel, 2) : (double?)null,
                ["cooldownLeft"] = d.OneShot ? Math.Round(Mathf.Max(0f, st.NextUse - Time.time), 2) : (double?)null,
                ["text"] = d.Text(), //kurzer Text statt der innere Name
            });
        }
        return arr;
    }
    // ---------------- Stopuhr ----------------

    internal bool FireCharge(float k)
    {
        // Fires only the first charge ability. k is clamped to 0..1, so k = 0 fires at strength
        // 0.25.
        EnsureParsed();
        for (int i = 0; i < _defs.Length; i++)
            if (_defs[i].On == "charge")
                return TryFire(i, Mathf.Lerp(0.25f, 1f, Mathf.Clamp01(k)));
        return false;
    }

    /// <summary>
    /// Coroutine that measures the local character for the given seconds and completes the job with
    /// the results. It needs an existing local character, because the start position is read
    /// immediately. Height is measured along gravity-up at the start, and distance across it.
    /// </summary>
    internal static IEnumerator TrackRoutine(float seconds, EditorBridge.Job job, Func<JObject> afterStart = null)
    {
        var ch = Character.localCharacter;
        var start = ch.Center;
        var up = ForgeUp.GravityAt(start);
        float t0 = Time.time;
        float maxUp = 0f, maxDist = 0f, maxSpeed = 0f, air = 0f, firstLand = -1f, injury0 = ch.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury);
        bool wasAir = false, leftGround = false;
        var samples = new JArray();
        float nextSample = 0f;
        JObject used = null;
        // afterStart runs after the start position is recorded, so its action is part of the
        // measurement. An exception is stored as an error in the result instead of aborting.
        if (afterStart != null) { try { used = afterStart(); } catch (Exception e) { used = new JObject { ["error"] = e.Message }; } }
        while (Time.time - t0 < seconds)
        {
            yield return null;
            if (ch == null) break;
            var d = ch.Center - start;
            float upN = Vector3.Dot(d, up), distN = Vector3.ProjectOnPlane(d, up).magnitude;
            maxUp = Mathf.Max(maxUp, upN);
            maxDist = Mathf.Max(maxDist, distN);
            maxSpeed = Mathf.Max(maxSpeed, ch.data.avarageVelocity.magnitude);
            bool air1 = !ch.data.isGrounded;
            if (air1) { air += Time.deltaTime; leftGround = true; }
            // Only the first transition from air to ground is kept as the landing time.
            if (wasAir && !air1 && firstLand < 0f) firstLand = Time.time - t0;
            wasAir = air1;
            // The first sample is taken on the first frame and then every 0.25 s. nextSample
            // advances by a fixed step, so a long frame can be followed by samples on consecutive
            // frames.
            if (Time.time - t0 >= nextSample)
            {
                nextSample += 0.25f;
                samples.Add(new JObject { ["t"] = Math.Round(Time.time - t0, 2), ["up"] = Math.Round(upN, 2),
                    ["dist"] = Math.Round(distN, 2), ["air"] = air1, ["ragdoll"] = Math.Round(ch.data.currentRagdollControll, 2),
                    ["hook"] = ForgeGrapple.Pulling(ch) });
            }
        }
        // Fails the job if the character disappeared during the measurement.
        if (ch == null) { job.Fail("Spieler weg."); yield break; }
        float inj = ch.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury);
        var d1 = ch.Center - start;
        job.Complete(new JObject
        {
            ["seconds"] = seconds,
            ["maxHeight"] = Math.Round(maxUp, 2), ["maxDistance"] = Math.Round(maxDist, 2),
            ["end"] = new JObject { ["up"] = Math.Round(Vector3.Dot(d1, up), 2), ["dist"] = Math.Round(Vector3.ProjectOnPlane(d1, up).magnitude, 2) },
            ["airtime"] = Math.Round(air, 2), ["leftGround"] = leftGround,
            ["landedAt"] = firstLand >= 0f ? Math.Round(firstLand, 2) : (double?)null,
            ["grounded"] = ch.data.isGrounded,
            ["maxSpeed"] = Math.Round(maxSpeed, 1),
            ["injuryBefore"] = Math.Round(injury0, 3), ["injuryAfter"] = Math.Round(inj, 3),
            ["lastLaunch"] = LastLaunch.ToString("0.##"),
            ["use"] = used,
            ["samples"] = samples,
        });
    }
}
