using System;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using LorviNex.Build;
using LorviNex.Format;
using LorviNex.Patches;
using UnityEngine;

namespace LorviNex.Npc;

/// <summary>
///     Prompt and feedback wording for forge interactions.
///     With money, the buy price follows in the prompt
///     ("[E] Buy armor  ·  $150").
/// </summary>
internal sealed class ForgeInteractUi : MonoBehaviour
{
    private static string _message;
    private static float _messageUntil;
    private static PlayerConnectionLog _log;
    private static System.Reflection.MethodInfo _addMessage;
    
    internal static void Clear() { _message = null; _messageUntil = 0f; }

    internal static void Say(string de, string en, bool denied = false)
    {
        string t = Loc.En && !string.IsNullOrWhiteSpace(en) ? en : de;
        if (string.IsNullOrWhiteSpace(t)) return;
        t = t.Trim();
        // When the game's own log accepts the text, no banner is set, so a message never shows in
        // both places.
        if (VanillaLog(t, denied)) return;
        // Banner time grows with text length: 1.5 s plus 0.06 s per character, held between 2.5
        // and 7 s. A 40-character line gets 1.5 + 2.4 = 3.9 s.
        _message = t; _messageUntil = Time.unscaledTime + Mathf.Clamp(1.5f + _message.Length * 0.06f, 2.5f, 7);
    }

    /// <summary>The vanilla action log, like a pickup toast, in its
    /// join / leave colors.</summary>
    private static bool VanillaLog(string text, bool denied)
    {
        try
        {
            // The log lookup includes inactive objects and is cached. A destroyed log compares
            // equal to null through Unity's operator, so it is searched for again.
            if (_log == null)
                _log = FindFirstObjectByType<PlayerConnectionLog>(FindObjectsInactive.Include);
            if (_log == null) return false;
            if (_addMessage == null)
                _addMessage = AccessTools.Method(typeof(PlayerConnectionLog), "AddMessage");
            if (_addMessage == null || !_log.isActiveAndEnabled) return false;
            var col = denied ? _log.leftColor : _log.joinedColor;
            // Angle brackets become look-alike characters so map text cannot open or close
            // rich-text tags inside the color wrapper.
            var safe = text.Replace("<", "‹").Replace(">", "›");
            _addMessage.Invoke(_log, ["<color=#" + ColorUtility.ToHtmlStringRGB(col) + ">" + safe + "</color>"]);
            return true;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("[Forge/NPC] Meldung ins Spiel-Protokoll: " + e.Message);
            // After a failure the method handle is dropped, so the next call looks it up again
            // instead of reusing a broken one.
            _addMessage = null; return false;
        }
    }

    /// <summary>The gate allows this activation for the local player.</summary>
    internal static bool Allowed(ForgeInteract target, out bool hasDeny)
    {
        InteractSpec spec = target != null ? target.Spec : null;
        // An explicit ShowLocked wins. Otherwise the locked state counts as showable only when
        // some denial text exists.
        hasDeny = spec != null && (spec.ShowLocked ?? (!string.IsNullOrWhiteSpace(spec.Deny) || !string.IsNullOrWhiteSpace(spec.DenyEn)));
        var mgr = NpcManager.Instance;
        if (spec == null || mgr == null || !mgr.Running) return true;
        // A consumed once-object reports no denial, so it goes quiet instead of showing a lock
        // reason.
        if (spec.Once == true && NpcManager.FlagOn(target.OnceFlag)) { hasDeny = false; return false; }
        if (!mgr.Check(spec.If)) return false;
        var price = Teams.MatchMoney.PriceOf(spec);
        // Lacking money always counts as showable, even without any denial text.
        if (price > 0 && Teams.MatchMoney.LocalMoney < price)
        { hasDeny = true; return false; }
        return true;
    }

    internal static void Deny(ForgeInteract target)
    {
        InteractSpec spec = target != null ? target.Spec : null;
        if (spec == null) return;
        var price = Teams.MatchMoney.PriceOf(spec);
        // The money message only applies when the gate itself holds. Otherwise the gate's reason
        // is the one worth showing.
        if (price > 0 && Teams.MatchMoney.LocalMoney < price && NpcManager.Instance != null
            && NpcManager.Instance.Check(spec.If))
        { Say($"Zu wenig Geld ({Teams.MatchMoney.LocalMoney}/{price}).", $"Not enough money ({Teams.MatchMoney.LocalMoney}/{price}).", true); return; }
        if (!string.IsNullOrWhiteSpace(spec.Deny) || !string.IsNullOrWhiteSpace(spec.DenyEn))
        { Say(spec.Deny, spec.DenyEn, true); return; }
        // No denial text of its own: the lock hint says what blocks it
        // ("needs Shop Card"), counters say how far along.
        var hint = LockHint(spec);
        if (hint != null) Say(hint, null, true);
    }

    internal static string PromptText(InteractSpec spec)
    {
        // The interactable's own wording, picked with the game language.
        if (spec == null) return null;
        var t = Loc.En && !string.IsNullOrWhiteSpace(spec.TextEn) ? spec.TextEn : spec.Text;
        return !string.IsNullOrWhiteSpace(t) ? t : null;
    }

    internal static string PromptText(ForgeInteract target)
    {
        // The own wording, plus the price and, while blocked, the reason.
        var spec = target != null ? target.Spec : null;
        var text = PromptText(spec);
        var price = Teams.MatchMoney.PriceOf(spec);
        // The price uses the group separator of the UI language: 1500 shows as "1,500" in English
        // and "1.500" in German. Without its own wording, the prompt falls back to "Buy".
        if (price > 0) text = (text ?? Loc.Tr("Kaufen", "Buy")) + "  ·  $" + price.ToString("N0", Loc.En ? CultureInfo.InvariantCulture : CultureInfo.GetCultureInfo("de-DE"));
        // An allowed target returns before any reason is added, so only blocked prompts carry a
        // suffix.
        if (spec == null || Allowed(target, out _)) return text;
        if (price > 0 && Teams.MatchMoney.LocalMoney < price && NpcManager.Instance != null
            && NpcManager.Instance.Check(spec.If))
            return text + "  ·  " + Loc.Tr("zu wenig Geld", "not enough money");
        var hint = LockHint(spec);
        return hint != null ? (text ?? Loc.Tr("Benutzen", "Use")) + "  ·  " + hint : text;
    }

    /// <summary>What currently blocks a gated interactable: the first unmet term
    /// of the alternative with the fewest unmet terms — a needed or forbidden
    /// item, a counter's progress, or a plain "locked".</summary>
    internal static string LockHint(InteractSpec spec) { return LockHint(spec, null); }
    /// <summary>Same, judged for the given player.</summary>
    internal static string LockHint(InteractSpec spec, Player player)
    {
        var mgr = NpcManager.Instance;
        if (spec == null || mgr == null || string.IsNullOrWhiteSpace(spec.If)) return null;
        var alternatives = ForgeFlagGate.ParseAny(spec.If);
        if (alternatives.Count == 0) return null;
        // The alternative with the fewest unmet terms is the one closest to opening, so its first
        // unmet term is the most useful hint. Ties keep the parse order.
        foreach (var term in alternatives.OrderBy(g => g.Count(t => !mgr.TermHoldsFor(t, player))).First())
        {
            if (mgr.TermHoldsFor(term, player)) continue;           // this part of the blocking alternative already holds
            if (term.IsItem)
            {
                // Any leading '!' and the five-character "item:" prefix are cut off, leaving the
                // query.
                var query = term.Text.TrimStart('!').Trim().Substring(5).Trim();   // after "item:"
                // An unresolved query is shown as typed.
                var id = ItemCatalog.Resolve(query) ?? query;                      // id or display name
                var item = ItemCatalog.Label(id);
                return term.Not ? Loc.Tr("ohne " + item, "without " + item) : Loc.Tr("braucht " + item, "needs " + item);
            }
            if (term.Flag != null)
            {
                var at = term.Flag.LastIndexOf('#');
                // A flag like "coins#3" is a counter with a target. At index 0 or without a number
                // after '#', it falls through to the plain "locked".
                if (at > 0 && int.TryParse(term.Flag.Substring(at + 1), out var target))
                {
                    var name = term.Flag.Substring(0, at);
                    var have = mgr.Counter(name);
                    return term.Not
                        ? Loc.Tr(name + ": zu viele (" + have + ")", name + ": too many (" + have + ")")
                        : name + " " + have + "/" + target;
                }
            }
            return Loc.Tr("noch gesperrt", "locked");
        }
        return null;
    }
    internal static string Use(ForgeInteract target)
    {
        var mgr = NpcManager.Instance;
        InteractSpec spec = target != null ? target.Spec : null;
        if (spec == null) return "none";
        // With scripting off, no denial is shown.
        if (mgr == null || !mgr.Running) return "off";              // scripting off: don't even say why
        if (spec.Once == true && NpcManager.FlagOn(target.OnceFlag)) return "done";   // already consumed
        if (!mgr.Check(spec.If)) { Deny(target); return "denied"; }
        var price = Teams.MatchMoney.PriceOf(spec);
        if (price > 0)
        {
            // A priced use waits for the buy to be answered. Purchased runs later, and the pending
            // state string is handed back to the caller.
            var pending = Teams.MatchMoney.RequestBuy(target, price);
            if (pending == "denied") Deny(target);
            return pending;
        }
        Purchased(target);
        return "used";
    }

    /// <summary>The actual usage (actions + saying), after the buy came
    /// back accepted.</summary>
    internal static void Purchased(ForgeInteract target)
    {
        var mgr = NpcManager.Instance;
        var spec = target != null ? target.Spec : null;
        if (spec == null || mgr == null) return;
        // The once-flag is set before the actions run, so a use triggered from within the actions
        // already sees it as consumed.
        if (spec.Once == true) mgr.RunAction("flag:" + target.OnceFlag, null);   // consumed — not again
        if (!string.IsNullOrWhiteSpace(spec.Anim) && spec.Once != true) target.PlayUse();   // a real use gestures; a once-thing stays inert
        // actions run with the spot where the interaction took place
        NpcManager.InteractPos = target.transform.position + Vector3.up * 0.6f;
        // The interaction spot is cleared even when an action throws, so no later action inherits
        // a stale position.
        try { mgr.RunActions(spec.Actions); }
        finally { NpcManager.InteractPos = null; }
        Say(spec.Say, spec.SayEn, false);
        Plugin.Log.LogInfo("[Forge/NPC] Interaktion '" + spec.Text + "' an " + target.name + ": "
            + string.Join(", ", spec.Actions ?? new System.Collections.Generic.List<string>()) + ".");
    }

    // The prompt is chosen at hover-enter and then frozen — a gate that opens
    // a second later (money arriving) wouldn't appear. So re-evaluate the gate
    // while hovering and, when it flipped, let the game itself rebuild the
    // line.
    private string _shownPrompt;
    private float _promptCheckedAt;

    private void Update()
    {
        // The gate is re-checked at most four times a second, on unscaled time, so it keeps
        // working while paused or in slow motion.
        if (Time.unscaledTime - _promptCheckedAt < 0.25f) return;
        _promptCheckedAt = Time.unscaledTime;
        var gui = GUIManager.instance;
        if (gui == null) { _shownPrompt = null; return; }
        var target = VanillaInteractPatch.Of(gui.currentInteractable);
        if (target == null) { _shownPrompt = null; return; }
        // The owner name counts too, so a name that arrives after the prompt
        // was first built still gets shown.
        var sig = PromptText(target) + "|" + target.OwnName;
        // The first sighting only records the signature. A rebuild happens only on a real change
        // while the same hover continues.
        if (_shownPrompt != null && _shownPrompt != sig)
            gui.RefreshInteractablePrompt();
        _shownPrompt = sig;
    }

    private void Awake() { useGUILayout = false; }

    private void OnGUI()
    {
        // Drawing happens on Repaint only, since layout and input events would otherwise draw the
        // banner several times per frame.
        if (Event.current.type != EventType.Repaint || _message == null || Time.unscaledTime >= _messageUntil) return;
        // Editor and Workshop own the screen — no message from the outside world.
        if (LorviNex.Editor.EditorMode.Active || LorviNex.Airport.WorkshopPanel.IsOpen
            || LoadingScreenHandler.loading || !WorldUi.InIsland) return;
        using var _ = Loc.UiNumbers();
        var s = Teams.TeamUi.UiScale;
        var style = Teams.TeamUi.Style(Mathf.RoundToInt(18 * s), TextAnchor.MiddleCenter, false, true);
        var width = Mathf.Min(Screen.width * 0.7f, GuiText.Size(style, _message).x + 40 * s);
        var height = 38f * s;
        var rect = new Rect((Screen.width - width) * 0.5f, Screen.height * 0.54f, width, height);
        // Opacity falls from full to zero over the last half second.
        var fade = Mathf.Clamp01((_messageUntil - Time.unscaledTime) * 2);
        Teams.TeamUi.Fill(rect, new Color(0, 0, 0, 0.55f * fade), height * 0.5f);
        Teams.TeamUi.Shadowed(rect, _message, style, new Color(1, 1, 1, fade), 1.5f);
    }
}
