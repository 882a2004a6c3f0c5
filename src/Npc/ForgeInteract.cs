using System;
using LorviNex.Editor;
using LorviNex.Format;
using UnityEngine;

namespace LorviNex.Npc;

/// <summary>
///     The interaction of a built prop (props[].interact): the E prompt, the condition, the
///     actions and the message. A prefab that is interactive in the game already keeps its own
///     interactible, which the patches in VanillaInteractPatch put the forge rules in front of;
///     one without gets a <see cref="ForgeInteractible"/> so the game's crosshair finds it.
/// </summary>
internal sealed class ForgeInteract : MonoBehaviour
{
    internal InteractSpec Spec;

    private Animation _anim;
    private int _flagVersion = -1;
    private bool _onceShown;

    /// <summary>Adds the interaction to a built object; without a spec nothing is added.</summary>
    internal static ForgeInteract Attach(GameObject go, InteractSpec spec)
    {
        if (go == null || spec == null) return null;
        var fi = go.GetComponent<ForgeInteract>() ?? go.AddComponent<ForgeInteract>();
        fi.Spec = spec;
        if (go.GetComponentInChildren<IInteractible>(true) == null) go.AddComponent<ForgeInteractible>();
        return fi;
    }

    /// <summary>
    ///     The clip state a stored "anim" names: the state of that name (also ignoring case),
    ///     ":N" for the N-th clip; null when there is none.
    /// </summary>
    internal static string FindClip(Animation anim, string name)
    {
        if (anim == null || string.IsNullOrWhiteSpace(name)) return null;
        name = name.Trim();
        if (anim[name] != null) return name;
        int i = 0;
        int index = -1;
        bool byIndex = name.StartsWith(":", StringComparison.Ordinal) && int.TryParse(name.Substring(1), out index);
        foreach (AnimationState st in anim)
        {
            if (st?.clip == null) continue;
            if (byIndex ? i == index : string.Equals(st.name, name, StringComparison.OrdinalIgnoreCase)) return st.name;
            i++;
        }
        return null;
    }

    /// <summary>The shared flag that marks a once-per-round interaction as used.</summary>
    internal string OnceFlag
    {
        get
        {
            var tag = GetComponent<ForgeTag>();
            return tag != null && tag.kind == ForgeTag.Kind.Prop ? "_once_p" + tag.index : "_once_" + name;
        }
    }

    /// <summary>The object's own name from the spec in the UI language; null = the game's.</summary>
    internal string OwnName
    {
        get
        {
            if (Spec == null) return null;
            string n = Loc.En && !string.IsNullOrWhiteSpace(Spec.NameEn) ? Spec.NameEn : Spec.Name;
            return string.IsNullOrWhiteSpace(n) ? null : n.Trim();
        }
    }

    /// <summary>The name for the log: the own name, else the prompt text, else the object's name.</summary>
    internal string DisplayName => OwnName ?? ForgeInteractUi.PromptText(Spec) ?? name;

    /// <summary>Plays the use animation from its start, here only.</summary>
    internal void PlayUse()
    {
        var anim = Anim();
        string clip = FindClip(anim, Spec?.Anim);
        if (clip == null) return;
        anim[clip].speed = 1f;
        anim[clip].time = 0f;
        anim.Play(clip);
    }

    private Animation Anim()
    {
        if (_anim == null) _anim = GetComponentInChildren<Animation>(true);
        return _anim;
    }

    private void Update()
    {
        // A once-thing with an animation plays it for everybody when its flag turns on and holds
        // the last frame; a new round (flag off) closes it again.
        if (Spec == null || Spec.Once != true || string.IsNullOrWhiteSpace(Spec.Anim)) return;
        int version = NpcManager.FlagVersion;
        if (version == _flagVersion) return;
        _flagVersion = version;
        bool on = NpcManager.FlagOn(OnceFlag);
        if (on == _onceShown) return;
        _onceShown = on;
        var anim = Anim();
        string clip = FindClip(anim, Spec.Anim);
        if (clip == null) return;
        var st = anim[clip];
        st.wrapMode = WrapMode.ClampForever;
        if (on) { st.speed = 1f; st.time = 0f; anim.Play(clip); }
        else { anim.Stop(clip); st.time = 0f; anim.Sample(); }
    }
}

/// <summary>
///     The interactible of a prop that brings none of its own: the crosshair finds it, the prompt
///     is the forge wording, and using it runs <see cref="ForgeInteractUi.Use"/> (the patches leave
///     it alone).
/// </summary>
internal sealed class ForgeInteractible : MonoBehaviour, IInteractible
{
    private ForgeInteract Target => GetComponent<ForgeInteract>();

    public bool IsInteractible(Character interactor) => Target?.Spec != null && isActiveAndEnabled;

    public void Interact(Character interactor)
    {
        var t = Target;
        if (t == null || interactor == null || !interactor.IsLocal) return;
        if (!ForgeInteractUi.Allowed(t, out _)) ForgeInteractUi.Deny(t);
        else ForgeInteractUi.Use(t);
    }

    public void HoverEnter() { }

    public void HoverExit() { }

    public Vector3 Center()
    {
        var r = GetComponentInChildren<Renderer>();
        return r != null ? r.bounds.center : transform.position;
    }

    public Transform GetTransform() => transform;

    public string GetInteractionText() => ForgeInteractUi.PromptText(Target) ?? "";

    public string GetName() => Target?.OwnName ?? name;
}
