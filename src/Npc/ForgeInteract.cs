using System;
using LorviNex.Editor;
using LorviNex.Format;
using UnityEngine;

namespace LorviNex.Npc;

/// <summary>
/// A map object that can be used ("interact" in the map file): its wording, condition, actions
/// and use animation. A prefab without an interaction of its own gets a
/// <see cref="ForgeInteractible"/> so the game's crosshair finds it; one with its own keeps it, and
/// the patches in VanillaInteractPatch put the forge rules in front of it. An object usable once
/// per round plays its clip to the end for everyone when its flag is set and closes again with the
/// next round.
/// </summary>
internal sealed class ForgeInteract : MonoBehaviour
{
    internal InteractSpec Spec;
    private Animation _anim;
    private string _clip;
    private bool _shownOpen;

    /// <summary>The flag that marks a once-per-round object as used: one per map object.</summary>
    internal string OnceFlag
    {
        get
        {
            var tag = GetComponent<ForgeTag>();
            if (tag != null) return "used:" + tag.kind + tag.index;
            var p = transform.position;
            return "used:" + name + "@" + Mathf.RoundToInt(p.x) + "," + Mathf.RoundToInt(p.y) + "," + Mathf.RoundToInt(p.z);
        }
    }

    /// <summary>The object's own name for the prompt, in the game language; null when it has none.</summary>
    internal string OwnName
    {
        get
        {
            if (Spec == null) return null;
            var n = Loc.En && !string.IsNullOrWhiteSpace(Spec.NameEn) ? Spec.NameEn : Spec.Name;
            return string.IsNullOrWhiteSpace(n) ? null : n;
        }
    }

    /// <summary>Makes <paramref name="go"/> usable as <paramref name="spec"/> says; nothing without a spec.</summary>
    internal static void Attach(GameObject go, InteractSpec spec)
    {
        if (go == null || spec == null) return;
        var fi = go.GetComponent<ForgeInteract>() ?? go.AddComponent<ForgeInteract>();
        fi.Spec = spec;
        fi._anim = go.GetComponentInChildren<Animation>(true);
        fi._clip = FindClip(fi._anim, spec.Anim);
        // Without an interaction of the prefab's own (or when it is switched off) the object gets ours.
        bool own = go.GetComponentInChildren<IInteractible>(true) is { } i && !(i is ForgeInteractible);
        if (!own || spec.Vanilla == false)
        {
            if (go.GetComponent<ForgeInteractible>() == null) go.AddComponent<ForgeInteractible>();
            if (go.GetComponentInChildren<Collider>(true) == null) go.AddComponent<BoxCollider>();
        }
    }

    /// <summary>
    /// The clip of <paramref name="anim"/> that the use animation <paramref name="spec"/> names (any case),
    /// null when there is none. The part after a ':' is the way it plays, not the clip; a spec that
    /// names no clip (":…") means the object's first clip.
    /// </summary>
    internal static string FindClip(Animation anim, string spec)
    {
        if (anim == null || string.IsNullOrWhiteSpace(spec)) return null;
        int colon = spec.IndexOf(':');
        string want = (colon >= 0 ? spec.Substring(0, colon) : spec).Trim();
        foreach (AnimationState st in anim)
        {
            if (st?.clip == null) continue;
            if (want.Length == 0 || string.Equals(st.name, want, StringComparison.OrdinalIgnoreCase)) return st.name;
        }
        return null;
    }

    /// <summary>Plays the use animation from its start (only for the one who uses it).</summary>
    internal void PlayUse()
    {
        if (_anim == null || _clip == null) return;
        _anim.Stop();
        _anim.Play(_clip);
    }

    private void Update()
    {
        if (Spec?.Once != true || _anim == null || _clip == null) return;
        bool open = NpcManager.FlagOn(OnceFlag);
        if (open == _shownOpen) return;
        _shownOpen = open;
        var st = _anim[_clip];
        if (st == null) return;
        if (open)
        {
            // Plays to the end and holds the last frame.
            st.wrapMode = WrapMode.ClampForever;
            _anim.Play(_clip);
        }
        else
        {
            // A new round: back to the first frame, closed.
            _anim.Stop();
            st.time = 0f;
            st.enabled = true;
            st.weight = 1f;
            _anim.Sample();
            st.enabled = false;
        }
    }
}

/// <summary>
/// The interaction of a map object that brings none of its own: the crosshair finds it, the prompt
/// is its wording, and using it runs <see cref="ForgeInteractUi.Use"/>.
/// </summary>
internal sealed class ForgeInteractible : MonoBehaviour, IInteractible
{
    private ForgeInteract Target => GetComponent<ForgeInteract>();

    public bool IsInteractible(Character interactor) => Target?.Spec != null && ForgeInteractUi.Allowed(Target, out bool deny) | deny;

    public void Interact(Character interactor)
    {
        var t = Target;
        if (t == null || interactor == null || !interactor.IsLocal) return;
        if (!ForgeInteractUi.Allowed(t, out _)) ForgeInteractUi.Deny(t);
        else ForgeInteractUi.Use(t);
    }

    public void HoverEnter() { }
    public void HoverExit() { }
    public Vector3 Center() => transform.position;
    public Transform GetTransform() => transform;
    public string GetInteractionText() => ForgeInteractUi.PromptText(Target) ?? Loc.Tr("Benutzen", "Use");
    public string GetName() => Target?.OwnName ?? name;
}
