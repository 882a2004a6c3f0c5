using System.Collections.Generic;
using UnityEngine;

namespace LorviNex.Build.Items;

/// <summary>
/// Pushes of the mod's own (hits, recoil, launches) instead of the game's ragdoll flight: the
/// velocity is given to every body part at once, and for the following seconds the body is kept
/// from tumbling, so the push moves the character rather than knocking it over.
/// </summary>
internal sealed class ForgeKnockback : MonoBehaviour
{
    private sealed class Push
    {
        internal float Start, Until;
    }

    private readonly Dictionary<Character, Push> _pushes = new();
    private static ForgeKnockback _host;

    /// <summary>Adds <paramref name="velocity"/> (m/s) to <paramref name="c"/>'s body and keeps it upright for
    /// <paramref name="seconds"/> (infinity: until it lands).</summary>
    internal static void Add(Character c, Vector3 velocity, float seconds)
    {
        if (c == null || c.refs?.ragdoll?.partList == null) return;
        foreach (var part in c.refs.ragdoll.partList)
        {
            var rb = part != null ? part.Rig : null;
            if (rb != null && !rb.isKinematic) rb.linearVelocity += velocity;
        }
        if (seconds <= 0f) return;
        if (_host == null)
        {
            var go = new GameObject("LorviNex_Knockback");
            go.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(go);
            _host = go.AddComponent<ForgeKnockback>();
        }
        _host._pushes[c] = new Push { Start = Time.time, Until = Time.time + seconds };
    }

    private readonly List<Character> _done = new();

    private void FixedUpdate()
    {
        _done.Clear();
        foreach (var kv in _pushes)
        {
            var c = kv.Key;
            var p = kv.Value;
            // A push ends with its time, on landing once it has lasted a moment, or with the character.
            if (c == null || c.data == null || c.data.dead || Time.time > p.Until
                || (c.data.isGrounded && Time.time - p.Start > 0.2f))
            {
                _done.Add(c);
                continue;
            }
            // The upper body follows the hip, so the push carries the whole body the same way.
            var hip = c.refs?.hip != null ? c.refs.hip.Rig : null;
            if (hip == null) continue;
            foreach (var part in c.refs.ragdoll.partList)
            {
                var rb = part != null ? part.Rig : null;
                if (rb == null || rb.isKinematic || rb == hip) continue;
                rb.linearVelocity = Vector3.Lerp(rb.linearVelocity, hip.linearVelocity, 0.2f);
            }
        }
        foreach (var c in _done) _pushes.Remove(c);
    }
}
