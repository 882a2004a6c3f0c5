/*
 * Lets forge items tie their own balloons by packing an item ID and an ability index into the
 * balloon's colour code. Tie passes the encoded code to the character's balloon component, and the
 * Harmony prefix diverts any init with a code at or above Base into InitRoutine. InitRoutine fills
 * in the balloon's fields, applies the ability's lifetime and pop height, records the ability in
 * the shared Tied map and swaps the balloon's look for a copy of the item model. ApplyFloat then
 * recomputes the float and jump multipliers from the ordinary balloons plus the abilities in Tied,
 * pruning destroyed entries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using LorviNex.Net;
using Photon.Pun;
using UnityEngine;

namespace LorviNex.Build.Items;

// Eigene Ballons: ein Farbcode ab ForgeTie.Base trägt Item-ID und Fähigkeits-Index; solche Ballons
// übernimmt ForgeTie.InitRoutine statt des Originals.
[PmfPatch("items")]
[HarmonyPatch(typeof(TiedBalloon), "RPC_Init")]
internal static class ForgeTieInitPatch
{
    /// <summary>
    /// Returning false skips the original RPC_Init, so the coroutine is the only setup such a
    /// balloon gets.
    /// </summary>
    private static bool Prefix(TiedBalloon __instance, int characterID, float height, int colorID)
    {
        if (colorID < ForgeTie.Base) return true;   // gewöhnlicher Ballon: Originalablauf
        // Runs as a coroutine on the balloon, so it can wait for the local character to exist.
        __instance.StartCoroutine(ForgeTie.InitRoutine(__instance, characterID, height, colorID));
        return false;
    }
}

internal static class ForgeTie
{
    /// <summary>
    /// With ushort IDs the largest code is 100000 + 65535 × 4 + 3 = 362143, which fits easily in an
    /// int.
    /// </summary>
    internal const int Base = 100000;

    // Code = Base + ItemID * 4 + Index (0–3).
    internal static int Encode(ushort itemId, int index) => Base + itemId * 4 + Mathf.Clamp(index, 0, 3);

    /// <summary>
    /// Reverses Encode: 100029 gives v = 29, item 7 and index 1. Codes below Base return false with
    /// both outputs at zero.
    /// </summary>
    internal static bool Decode(int code, out ushort itemId, out int index)
    {
        itemId = 0; index = 0;
        if (code < Base) return false;
        int v = code - Base;
        itemId = (ushort)(v / 4);
        index = v % 4;
        return true;
    }

    /// <summary>
    /// Returns false when the character or its balloon component is missing, or when TieNewBalloon
    /// throws.
    /// </summary>
    internal static bool Tie(Character ch, ushort itemId, int index)
    {
        var cb = ch != null && ch.refs != null ? ch.refs.balloons : null;
        if (cb == null) return false;
        try { cb.TieNewBalloon(Encode(itemId, index)); return true; }
        catch (Exception e) { Plugin.Log.LogWarning($"[Forge] Ballon anbinden: {e.Message}"); return false; }
    }

    internal static IEnumerator InitRoutine(TiedBalloon tb, int characterID, float height, int code)
    {
        while (Character.localCharacter == null) yield return null;   // warten, bis die Szene steht
        var pv = PhotonView.Find(characterID);
        // Stops if the balloon was destroyed meanwhile or the character's view is gone, and the
        // balloon is then never added to tiedBalloons.
        if (tb == null || pv == null) yield break;
        var cb = pv.GetComponent<CharacterBalloons>();
        if (cb == null) yield break;

        tb.colorIndex = code;
        tb.initialHeight = height;
        tb.initialTime = Time.time;
        tb.characterBalloons = cb;

        Decode(code, out var itemId, out var itemIndex);
        var entry = CustomItems.FindById(itemId);
        var abilities = entry?.Def?.Abilities;
        // For an unknown item or an index beyond the ability list, the balloon keeps its default
        // pop settings and gets no Tied entry, so ApplyFloat ignores it.
        var adef = abilities != null && itemIndex < abilities.Count ? abilities[itemIndex] : null;
        if (adef != null)
        {
            tb.popTime = adef.Lifetime;
            tb.popHeight = adef.PopHeight;
            Tied[tb] = adef;
        }

        // Das Modell des Items an den Ballon hängen; fehlt es, bekommt der Ballon die erste Standardfarbe.
        bool dressed = Dress(tb, entry);
        if (!dressed)
        {
            // Any failure here is swallowed, so the balloon is still registered below.
            try { tb.balloonRenderer.material = Character.localCharacter.refs.balloons.balloonColors[0]; }
            catch { }
        }
        cb.tiedBalloons.Add(tb);
    }

    // Setzt eine Kopie des Item-Modells ohne Collider unten mittig aufs Ende des Ballons und blendet
    // das eingebaute Modell aus.
    private static bool Dress(TiedBalloon tb, CustomItems.Entry entry)
    {
        var src = entry?.Prefab != null ? entry.Prefab.transform.Find("ForgeVisual") : null;
        var bMr = tb.balloonRenderer;
        if (src == null || bMr == null) return false;
        try
        {
            // Attaches to the rigidbody's transform when there is one, so the model moves with the
            // physics body.
            var att = tb.rb != null ? tb.rb.transform : bMr.transform;
            var anchor = new GameObject("ForgeTiedModel").transform;
            anchor.SetParent(att, false);
            var waxedScale = att.lossyScale;
            // Cancels the parent's x scale so the model keeps its prefab size; a lossy scale of 2
            // gives 0.5, and a near-zero scale is left at 1.
            anchor.localScale = Vector3.one * (Mathf.Abs(waxedScale.x) > 1e-4f ? 1f / waxedScale.x : 1f);
            Vector3 toEnd = tb.end != null ? att.InverseTransformPoint(tb.end.position) : Vector3.zero;
            // Turns the anchor's down axis toward the string end.
            anchor.localRotation = toEnd.sqrMagnitude > 1e-6f
                ? Quaternion.FromToRotation(Vector3.down, toEnd.normalized) : Quaternion.identity;

            var model = UnityEngine.Object.Instantiate(src.gameObject, anchor, false);
            model.name = "Model";
            foreach (var c in model.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.Destroy(c);
            Bounds b = CustomItems.BoundsIn(anchor, model);
            // b is measured in anchor space, where down points at the end, so min.y is the side of
            // the model facing the string.
            Vector3 topMid = new Vector3(b.center.x, b.min.y, b.center.z);
            // Without an end transform, the balloon renderer's bounds centre is used as the
            // target.
            Vector3 target = tb.end != null ? tb.end.position : bMr.bounds.center;
            anchor.position += target - anchor.TransformPoint(topMid);   // unten mittig aufs Ende

            foreach (var tr in anchor.GetComponentsInChildren<Transform>(true))
                tr.gameObject.layer = bMr.gameObject.layer;

            // The stock mesh is hidden only once the copy is in place; if an exception occurs, it
            // stays visible.
            bMr.enabled = false;
            return true;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[Forge] Ballon-Modell: {e.Message}");
            return false;
        }
    }

    // Eigene Ballons und ihre Fähigkeiten.
    private static readonly Dictionary<TiedBalloon, AbilityDef> Tied = new();
    /// <summary>
    /// Reused scratch list of destroyed keys, because Tied cannot be changed while it is being
    /// enumerated.
    /// </summary>
    private static readonly List<TiedBalloon> Gone = new();

    internal static void ApplyFloat(CharacterBalloons cb)
    {
        if (Tied.Count == 0 || cb == null) return;

        int mine = 0;
        float gravAdd = 0f, jump = 0f;
        Gone.Clear();
        foreach (var kv in Tied)
        {
            var t = kv.Key;
            // Unity's null check is also true for destroyed balloons, which are collected here for
            // removal.
            if (t == null) { Gone.Add(kv.Key); continue; }   // verstrichen
            if (t.characterBalloons != cb) continue;         // ein anderer Inhaber
            if (!cb.tiedBalloons.Contains(t)) continue;
            mine++;
            // A Gravity of 1 adds nothing, while Gravity 0.4 adds 0.6 lift; Jump 1.5 adds 0.5, and
            // a Jump below 1 adds nothing.
            gravAdd += 1f - kv.Value.Gravity;
            jump += Mathf.Max(0f, kv.Value.Jump - 1f);
        }
        foreach (var t in Gone) Tied.Remove(t);
        if (mine == 0) return;

        var ch = cb.character;
        var move = ch != null && ch.refs != null ? ch.refs.movement : null;
        if (move == null) return;

        // Gewöhnliche Ballons zählen wie im Spiel; unsere tragen ihre eigenen Werte bei.
        int others = Mathf.Max(0, cb.currentBalloonCount - mine);
        float lg = ch.data != null ? ch.data.lowGravAmount : 0f;
        // With low gravity active, two more ordinary balloons are discounted, so 3 become 1.
        if (lg > 0.01f) others = Mathf.Max(0, others - 2);

        // For example, balloonFloatAmount 0.25, one ordinary balloon, no low gravity and one
        // ability with Gravity 0.4 give 1 − 0.25 − 0.6 = 0.15.
        float fb = 1f - (cb.balloonFloatAmount * others + cb.lowGravFloatAmount * lg) - gravAdd;
        // A negative result has the extra upward multiplier subtracted as well, pushing it further
        // below zero.
        if (fb < 0f) fb -= cb.extraFloatUpwardMultiplier;
        move.balloonFloatMultiplier = fb;
        // The jump bonuses of the abilities add on top of the ordinary and low-gravity terms.
        move.balloonJumpMultiplier = 1f + cb.balloonJumpAmount * others + cb.lowGravJumpAmount * lg + jump;
    }

    // Anzahl der eigenen Ballons an einem Charakter.
    internal static int CountFor(Character c)
    {
        int n = 0;
        foreach (var kv in Tied)
            if (kv.Key != null && kv.Key.characterBalloons != null && kv.Key.characterBalloons.character == c) n++;
        return n;
    }
}
