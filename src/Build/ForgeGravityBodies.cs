// Bends falling things toward each planet's surface: items, suitcases and other rigid
// bodies. Inside a field a body's own gravity is turned off and replaced by a force along
// the field's gravity up; outside every field it is given back.
//
// The helpers below answer game code's "which way is up / down / gravity here" with the
// field's frame (UpAt/DownAt/GravityAt for a Component, UpFor/DownFor/GravityFor for any
// caller, ClimberDown for a climber), and Swap rewrites calls to Vector3.up and friends in
// patched methods into calls to them. Without planets they answer as the world does.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using LorviNex.Generation;
using Photon.Pun;
using UnityEngine;

namespace LorviNex.Build;

/// <summary>
/// Runs only while planets exist: Watch refuses bodies otherwise, and all bodies are restored on
/// leaving.
/// </summary>
internal static class ForgeGravityBodies
{
    // Every body seen by the pass, by Rigidbody, with what is needed to restore it.
    private sealed class Body
    {
        internal Item? Item;
        internal bool Character;   // part of a character — left to the character's own code
        internal bool Tracked;     // we turned off its useGravity
        internal bool Watched;     // asked for by Watch
        internal int SeenTick;
    }

    private static readonly Dictionary<Rigidbody, Body> Bodies = new();
    private static readonly List<Rigidbody> Gone = new(); // reused, for pruning
    private static readonly List<KeyValuePair<Rigidbody, Body>> Candidates = new();
    /// <summary>
    /// Grows by doubling when full and is never shrunk.
    /// </summary>
    private static Collider[] _hits = new Collider[1024];
    private const int MaxHits = 16384;
    private const float NearCharacter = 24f;

    private static int _tick;
    private static float _tickAt = -1f;
    private static int _staticLayers = -1;

    internal static int PulledLastTick { get; private set; }
    internal static int FullSearchesLastTick { get; private set; }

    // Makes a rigidbody a candidate on every tick, without waiting for a search to find it.
    internal static void Watch(Rigidbody rb)
    {
        if (rb == null || !ForgeEffectZone.HasPlanets) return;
        Of(rb).Watched = true;
    }

    private static Body Of(Rigidbody rb)
    {
        if (!Bodies.TryGetValue(rb, out var body))
        {
            body = new Body
            {
                Item = rb.GetComponent<Item>(),
                Character = rb.GetComponent<Bodypart>() != null || rb.GetComponentInParent<Character>() != null,
            };
            Bodies[rb] = body;
        }
        return body;
    }

    private static void Consider(Rigidbody rb)
    {
        var body = Of(rb);
        // Each body is listed at most once per tick; character parts are never pulled here.
        if (body.SeenTick == _tick || body.Character) return;
        body.SeenTick = _tick;
        Candidates.Add(new KeyValuePair<Rigidbody, Body>(rb, body));
    }

    // Every rigidbody with a collider in the sphere. A full buffer asks again with a
    // bigger one, up to MaxHits.
    private static void Search(Vector3 pos, float radius, int mask)
    {
        int n = Physics.OverlapSphereNonAlloc(pos, radius, _hits, mask, QueryTriggerInteraction.Ignore);
        while (n == _hits.Length && _hits.Length < MaxHits)
        {
            _hits = new Collider[Mathf.Min(_hits.Length * 2, MaxHits)];
            n = Physics.OverlapSphereNonAlloc(pos, radius, _hits, mask, QueryTriggerInteraction.Ignore);
        }
        // Still full at MaxHits: some bodies in that sphere may have been missed this tick.
        if (n == _hits.Length) FullSearchesLastTick++;
        for (int i = 0; i < n; i++)
        {
            var rb = _hits[i] != null ? _hits[i].attachedRigidbody : null;
            if (rb != null) Consider(rb);
        }
    }

    // Once per physics tick. Sleeping bodies get no force.
    internal static void Tick()
    {
        // Several callers per fixed step run the pass only once.
        if (_tickAt == Time.fixedTime) return;
        _tickAt = Time.fixedTime;

        // Not while a map is being built.
        if (RuntimeGenerator.InBuild) return;

        _tick++;
        FullSearchesLastTick = 0;
        if (_staticLayers == -1) _staticLayers = LayerMask.GetMask("Terrain", "Map");

        Candidates.Clear();
        Gone.Clear();
        // Bodies already bent or watched stay candidates; destroyed ones are pruned.
        foreach (var entry in Bodies)
        {
            // Destroyed keys are collected, then removed after the loop, since the dictionary
            // cannot change mid-iteration.
            if (entry.Key == null) { Gone.Add(entry.Key); continue; }   // destroyed
            if (entry.Value.Tracked || entry.Value.Watched) Consider(entry.Key);
        }
        foreach (var b in Gone) Bodies.Remove(b);
        foreach (var item in Item.ALL_ITEMS)
            if (item != null && item.rig != null) Consider(item.rig);

        // One sphere per planet field, then one around every character standing in a field.
        var fields = ForgeEffectZone.PlanetFields();
        foreach (var planet in fields)
        {
            // Around planets every layer but terrain and map; around characters only those two
            // layers.
            if (planet.Key != null) Search(planet.Key.transform.position, planet.Value, ~_staticLayers);
        }

        foreach (var c in Character.AllCharacters)
        {
            if (c != null && ForgeGravityFrame.At(c.Center).InField) Search(c.Center, NearCharacter, _staticLayers);
        }

        // Every candidate: the force inside a field, the gravity flag restored outside.
        float g = Physics.gravity.magnitude;
        int pulled = 0;
        foreach (var entry in Candidates)
        {
            var rb = entry.Key;
            var body = entry.Value;
            if (rb == null) continue;
            // Kinematic, or an item that is not lying on the ground: not ours to pull.
            if (rb.isKinematic || (body.Item != null && body.Item.itemState != ItemState.Ground))
            {
                Release(rb, body);
                continue;
            }
            // A body with gravity off that we did not turn off is left alone.
            if (!rb.useGravity && !body.Tracked) continue;
            var frame = ForgeGravityFrame.At(rb.worldCenterOfMass);
            if (!frame.InField) { Release(rb, body); continue; }
            if (rb.useGravity) rb.useGravity = false;
            body.Tracked = true;

            if (rb.IsSleeping()) continue;
            // Acceleration mode, so the pull is the same for every mass: world gravity scaled by
            // field strength.
            rb.AddForce(-frame.GravityUp * (g * frame.Strength), ForceMode.Acceleration);
            pulled++;
        }
        PulledLastTick = pulled;
    }

    private static void Release(Rigidbody rb, Body body)
    {
        if (!body.Tracked) return;
        body.Tracked = false;
        // Destroyed objects answer `== null` and are skipped.
        if (rb != null)
        {
            // Held or carried items keep gravity off; their own code owns that flag.
            if (body.Item == null || body.Item.itemState == ItemState.Ground)
            {
                rb.useGravity = true;
            }
        }
    }

    // On the level's way out: every tracked body gets its gravity back.
    internal static void RestoreAll()
    {
        foreach (var entry in Bodies)
        {
            if (entry.Key != null) Release(entry.Key, entry.Value);
        }
        Bodies.Clear();
        PulledLastTick = 0;
    }

    // The field's gravity up at a component, or the world's up outside every field.
    internal static Vector3 UpAt(Component c)
    {
        if (!ForgeEffectZone.HasPlanets || c == null) return Vector3.up;
        var frame = ForgeGravityFrame.At(c.transform.position);
        return frame.InField ? frame.GravityUp : Vector3.up;
    }

    internal static Vector3 DownAt(Component c) => -UpAt(c);

    // The field's gravity at a component, or Physics.gravity outside every field.
    internal static Vector3 GravityAt(Component c)
    {
        if (!ForgeEffectZone.HasPlanets || c == null) return Physics.gravity;
        var frame = ForgeGravityFrame.At(c.transform.position);
        return frame.InField ? -frame.GravityUp * (Physics.gravity.magnitude * frame.Strength) : Physics.gravity;
    }

    // The down a climber's frame pulls along, or the world's.
    internal static Vector3 ClimberDown(CharacterVineClimbing v)
    {
        // Any failure reading the climber's frame falls back to world down.
        try
        {
            var frame = ForgeGravityFrame.Of(v.character);
            return ForgeGravityFrame.Pulls(frame) ? -frame.GravityUp : Vector3.down;
        }
        catch
        {
            return Vector3.down;
        }
    }

    // The local character's up.
    internal static Vector3 LocalUp()
    {
        var frame = ForgeGravityFrame.Of(Character.localCharacter);
        return frame.Active ? frame.Up : Vector3.up;
    }

    internal static Vector3 LocalDown() => -LocalUp();

    // The up vines are handled in.
    internal static Vector3 VineUp = Vector3.up;

    internal static Vector3 VineDown() => -VineUp;

    internal static Quaternion VineLook(Vector3 forward)
        => forward == Vector3.zero ? Quaternion.identity : Quaternion.LookRotation(forward, VineUp);

    // The up for whatever asked: a character part answers with its character's frame,
    // another component with the field at its position, anything else with the world's up.
    internal static Vector3 UpFor(object o)
    {
        if (!ForgeEffectZone.HasPlanets || o == null) return Vector3.up;
        try
        {
            var owner = Owner(o);
            if (owner == null) return Vector3.up;
            var character = CharacterOf(owner);
            if (character != null)
            {
                var frame = ForgeGravityFrame.Of(character);
                return ForgeGravityFrame.Pulls(frame) ? frame.GravityUp : Vector3.up;
            }
            return owner is Component c ? UpAt(c) : Vector3.up;
        }
        catch
        {
            return Vector3.up;
        }
    }

    internal static Vector3 DownFor(object o) => -UpFor(o);

    // Closure and iterator objects lead to the instance they were made in, up to three
    // levels out.
    private static readonly Dictionary<System.Type, FieldInfo?> OuterThis = new();

    private static object? Owner(object? o)
    {
        // Follows compiler-generated `<>4__this` fields outward at most three times; the result is
        // cached per type, including misses as null.
        for (int i = 0; i < 3 && o != null && !(o is Component); i++)
        {
            var type = o.GetType();
            if (!OuterThis.TryGetValue(type, out var field))
                OuterThis[type] = field = AccessTools.Field(type, "<>4__this");
            o = field != null ? field.GetValue(o) : null;
        }
        return o;
    }

    private static Character? CharacterOf(object? o)
        => o as Character
           ?? (o as CharacterMovement)?.character
           ?? (o as CharacterAnimations)?.character
           ?? (o as CharacterBalloons)?.character
           ?? (o as CharacterItems)?.character
           ?? (o as CharacterGrabbing)?.character;

    // HelperFunctions.LookToDirection, turned into the asking character's frame.
    internal static Vector3 LookFor(Vector3 look, Vector3 target, object o)
    {
        var dir = HelperFunctions.LookToDirection(look, target);
        if (!ForgeEffectZone.HasPlanets || o == null) return dir;
        try
        {
            var character = CharacterOf(Owner(o));
            if (character == null) return dir;
            var frame = ForgeGravityFrame.Of(character);
            return frame.Active ? frame.Rot * dir : dir;
        }
        catch
        {
            return dir;
        }
    }

    internal static Vector3 GravityFor(object o)
        => ForgeEffectZone.HasPlanets && o is Component c ? GravityAt(c) : Physics.gravity;

    // The local functions of `type` whose name contains `name`.
    internal static IEnumerable<MethodBase> Locals(System.Type type, string name)
    {
        foreach (var method in type.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic))
        {
            if (method.Name.Contains("g__" + name)) yield return method;
        }
    }

    // The MoveNext of every nested iterator type of `type` whose name contains `name`.
    internal static IEnumerable<MethodBase> Iterators(System.Type type, string name)
    {
        const BindingFlags nested = BindingFlags.NonPublic | BindingFlags.Public;
        foreach (var outer in type.GetNestedTypes(nested))
        {
            foreach (var t in new[] { outer }.Concat(outer.GetNestedTypes(nested)))
            {
                if (!t.Name.Contains(name)) continue;
                var moveNext = AccessTools.Method(t, "MoveNext");
                if (moveNext != null) yield return moveNext;
            }
        }
    }

    // Replaces every call to `from` with a call to `to`, passing `this` first when `self`.
    internal static IEnumerable<CodeInstruction> Swap(IEnumerable<CodeInstruction> code, MethodInfo from, MethodInfo to, bool self)
    {
        foreach (var ins in code)
        {
            if (!ins.Calls(from))
            {
                yield return ins;
                continue;
            }
            if (self)
            {
                // `this` is loaded before the replacement call so `to` takes it as its one
                // argument; labels move so jumps into the old call still land.
                yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(ins);
                yield return new CodeInstruction(OpCodes.Call, to);
            }
            else
            {
                yield return new CodeInstruction(OpCodes.Call, to).MoveLabelsFrom(ins);
            }
        }
    }

    internal static MethodInfo Mine(string name) => AccessTools.Method(typeof(ForgeGravityBodies), name);

    internal static readonly MethodInfo Up = AccessTools.PropertyGetter(typeof(Vector3), nameof(Vector3.up));
    internal static readonly MethodInfo Down = AccessTools.PropertyGetter(typeof(Vector3), nameof(Vector3.down));
    internal static readonly MethodInfo Gravity = AccessTools.PropertyGetter(typeof(Physics), nameof(Physics.gravity));
}
