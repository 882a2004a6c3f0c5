/*
 * Draws two pieces of NPC play UI: counter plates stacked at the top of the screen, and the NPC
 * interact prompt and dialog panel. CounterHud takes the active map's counters, keeps those with
 * Hud set whose If condition passes, reads each value from ForgeFlagGate and pulses plates using
 * times recorded by MarkChanged. NpcDialogUi polls input in Update: with no dialog open it
 * sphere-casts from the camera to pick a focus NPC, and E opens that NPC's dialog or toggles a
 * pet; with a dialog open, digit keys, ChooseNumber or a click in OnGUI pick an option. Open and
 * Close bracket every conversation with TalkOn and TalkOff interactions sent through NpcManager,
 * and the static _open is shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using LorviNex.Build;
using LorviNex.Editor;
using LorviNex.Format;
using LorviNex.Generation;
using LorviNex.Net;
using LorviNex.Teams;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LorviNex.Npc
{
    // Counters on the HUD: one plate per visible counter, centred at the top,
    // with its name and either a row of pips (up to 12) or a number. A counter
    // that changed recently makes its plate pulse.
    internal static class CounterHud
    {
        /// <summary>
        /// Maps a trimmed counter id, ignoring case, to the unscaled time of its last change; Draw
        /// turns the age of that time into a pulse, and entries stay until Clear.
        /// </summary>
        private static readonly Dictionary<string, float> ChangedAt = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Linear search comparing trimmed ids without case; returns null when no map is active,
        /// the id is blank or nothing matches.
        /// </summary>
        internal static CounterSpec Find(string id)
        {
            var all = RuntimeGenerator.ActiveMap?.Counters;
            if (all == null || string.IsNullOrWhiteSpace(id)) return null;
            foreach (var c in all)
                if (c != null && string.Equals(c.Id?.Trim(), id.Trim(), StringComparison.OrdinalIgnoreCase)) return c;
            return null;
        }

        /// <summary>
        /// In English mode NameEn wins when it is not blank, otherwise Name; if the chosen text is
        /// blank the Id is used, e.g. en=true, NameEn="  ", Name="Keys" gives "Keys".
        /// </summary>
        internal static string NameOf(CounterSpec c, bool en) =>
            !string.IsNullOrWhiteSpace(en && !string.IsNullOrWhiteSpace(c.NameEn) ? c.NameEn : c.Name) ? (en && !string.IsNullOrWhiteSpace(c.NameEn) ? c.NameEn : c.Name).Trim() : c.Id;

        /// <summary>
        /// The {left} value is clamped at zero, so Max 5 with n 7 gives "0".
        /// </summary>
        internal static string Fill(string template, CounterSpec c, int n, bool en) =>
            template.Replace("{name}", NameOf(c, en)).Replace("{n}", n.ToString()).Replace("{max}", c.Max.ToString())
                .Replace("{left}", Mathf.Max(0, c.Max - n).ToString());

        internal static string Message(CounterSpec c, int n, bool en)
        {
            // Only a positive Max can be completed; Max of zero or less marks an open-ended
            // counter.
            bool done = c.Max > 0 && n >= c.Max;
            // Fallback chain: completion text first (a null English text falls back to German),
            // then the regular text, then a built-in template.
            string m = done ? (en ? c.DoneSayEn ?? c.DoneSay : c.DoneSay) : null;
            if (string.IsNullOrWhiteSpace(m)) m = en ? c.SayEn ?? c.Say : c.Say;
            // With no texts set, Max 3 and n 3 in English produce "Keys: 3/3 – complete!", while
            // Max 0 produces just "Keys: 3".
            if (string.IsNullOrWhiteSpace(m)) m = c.Max <= 0 ? "{name}: {n}" : done ? (en ? "{name}: {n}/{max} – complete!" : "{name}: {n}/{max} – vollständig!") : "{name}: {n}/{max}";
            return Fill(m, c, n, en);
        }

        /// <summary>
        /// Both the German and the English message are built and handed to ForgeInteractUi.Say.
        /// </summary>
        internal static void Announce(CounterSpec c, int n) => ForgeInteractUi.Say(Message(c, n, false), Message(c, n, true), false);

        /// <summary>
        /// The id is trimmed to match the trimmed lookup in Draw; a null id throws.
        /// </summary>
        internal static void MarkChanged(string id) => ChangedAt[id.Trim()] = Time.unscaledTime;
        internal static void Clear() => ChangedAt.Clear();

        /// <summary>
        /// Reused buffer: Visible clears and refills this same list on every call, so callers must
        /// not keep it across calls.
        /// </summary>
        private static readonly List<(CounterSpec spec, int n)> Shown = new List<(CounterSpec, int)>();

        // The HUD: a counter that is set to be seen always shows, whether or not
        // it has been bumped. A hidden one (If fails) shows nothing — the switch
        // is per counter, not a mode.
        internal static List<(CounterSpec spec, int n)> Visible(NpcManager m)
        {
            Shown.Clear();
            var all = RuntimeGenerator.ActiveMap?.Counters;
            // An empty list comes back when no map is active or the manager is missing or not
            // running.
            if (all == null || m == null || !m.Running) return Shown;
            // A counter needs Hud set, a non-blank id and a passing If condition; its value is
            // read with the trimmed id.
            foreach (var c in all)
                if (c != null && c.Hud && !string.IsNullOrWhiteSpace(c.Id) && m.Check(c.If))
                    Shown.Add((c, ForgeFlagGate.CounterValue(c.Id.Trim(), NpcManager.FlagOn)));
            return Shown;
        }

        /// <summary>
        /// Stacks plates downward from y and returns the next free y so the caller can place more
        /// UI below; y comes back unchanged when no counter is visible.
        /// </summary>
        internal static float Draw(NpcManager m, float y)
        {
            var rows = Visible(m);
            if (rows.Count == 0) return y;
            float u = TeamUi.UiScale;
            var textStyle = TeamUi.Style(Mathf.RoundToInt(18 * u), TextAnchor.MiddleLeft, true, true, false);
            var numStyle = TeamUi.Style(Mathf.RoundToInt(20 * u), TextAnchor.MiddleRight, true, true, false);
            foreach (var (c, n) in rows)
            {
                bool done = c.Max > 0 && n >= c.Max;
                string text = NameOf(c, Loc.En);
                // Pips are drawn only for a Max from 1 to 12; otherwise a number is shown, e.g.
                // Max 20 and n 2 give "2 / 20", Max 0 gives "2".
                int dots = c.Max > 0 && c.Max <= 12 ? c.Max : 0;
                string counter = dots > 0 ? null : c.Max > 0 ? $"{n} / {c.Max}" : n.ToString();
                float gem = 12f * u, gap = 5f * u, pad = 18f * u, plateH = 38f * u;
                float tw = GuiText.Size(textStyle, text).x, cw = counter != null ? GuiText.Size(numStyle, counter).x : 0f;
                float rowW = dots > 0 ? dots * gem + (dots - 1) * gap : 0f;
                // Width is padding, name, a 16u spacer, the pip row and the number; with u=1 and 5
                // pips the row is 5*12+4*5 = 80.
                float pw = pad + tw + 16f * u + rowW + cw + pad;
                var r = new Rect((Screen.width - pw) * 0.5f, y, pw, plateH);
                // A counter never marked gets age 99, which means no pulse.
                float age = ChangedAt.TryGetValue(c.Id.Trim(), out var at) ? Time.unscaledTime - at : 99f;
                // Pulse fades linearly over 2.5 seconds, so an age of 1 second gives 0.6.
                float pulse = age < 2.5f ? 1f - age / 2.5f : 0f;
                var fg = done ? new Color(0.35f, 0.82f, 0.40f) : new Color(1f, 0.82f, 0.32f);
                TeamUi.Fill(r, new Color(0f, 0f, 0f, 0.55f + 0.2f * pulse), plateH * 0.5f);
                // While pulsing, a halo 3u larger on every side glows in the plate colour behind
                // the darker background.
                if (pulse > 0f) TeamUi.Fill(new Rect(r.x - 3 * u, r.y - 3 * u, r.width + 6 * u, r.height + 6 * u), new Color(fg.r, fg.g, fg.b, 0.35f * pulse), plateH * 0.5f + 3 * u);
                TeamUi.Fill(new Rect(r.x + plateH * 0.4f, r.yMax - 3 * u, r.width - plateH * 0.8f, 3 * u), fg, 1.5f * u);
                float x = r.x + pad;
                TeamUi.Shadowed(new Rect(x, r.y, tw + 4, plateH), text, textStyle, Color.white, 2f);
                x += tw + 16f * u;
                // Pip i is lit when i < n, so a value at or above Max lights every pip.
                for (int i = 0; i < dots; i++) TeamUi.Fill(new Rect(x + i * (gem + gap), r.y + (plateH - gem) * 0.5f, gem, gem), i < n ? fg : new Color(1f, 1f, 1f, 0.22f), gem * 0.5f);
                if (counter != null) TeamUi.Shadowed(new Rect(x, r.y, cw + 2, plateH), counter, numStyle, done ? fg : Color.white, 2f);
                y += plateH + 8f * u;
            }
            return y + 6f * u;
        }
    }

    // Dialogs: nodes with options, picked with the keys 1–9 or the mouse.
    // Looking at an NPC in reach shows an [E] prompt; E opens its dialog or,
    // for a pet, tells it to follow or stay.
    internal sealed class NpcDialogUi : MonoBehaviour
    {
        /// <summary>
        /// Looked up on NpcManager's GameObject on every access; null when there is no manager.
        /// </summary>
        internal static NpcDialogUi Instance =>
            NpcManager.Instance ? NpcManager.Instance.GetComponent<NpcDialogUi>() : null;

        private static ForgeNpc _open;
        internal static bool IsOpen => _open != null;

        /// <summary>
        /// Current dialog node; only meaningful while _open is set.
        /// </summary>
        private DialogNodeSpec _node;
        private ForgeNpc _focus; // someone to talk to, or to follow
        /// <summary>
        /// Look only finds NPCs within this distance, but an open dialog closes only beyond 7
        /// units, so small steps back do not end a talk.
        /// </summary>
        private const float Reach = 4f;

        // Opens the NPC's dialog without a look or a keypress.
        internal bool OpenFor(ForgeNpc npc)
        {
            // Closing any current dialog first sends its TalkOff before the new TalkOn; the result
            // is false when the start node resolves to nothing.
            if (npc?.Type?.Dialog == null || npc.Type.Dialog.Nodes.Count == 0) return false;
            if (_open != null) Close();
            Open(npc);
            return _open != null;
        }

        /// <summary>
        /// Skips Unity's layout event pass; OnGUI here uses only explicit rects.
        /// </summary>
        private void Awake() => useGUILayout = false;

        private void Update()
        {
            var m = NpcManager.Instance;
            var me = Character.localCharacter;
            // Chat typing, death, editor, workshop or loading clears the focus and closes the
            // dialog so TalkOff is still sent.
            if (ForgeChat.Typing || m == null || !m.Running || me == null || me.data.dead || EditorMode.Active || Airport.WorkshopPanel.IsOpen || LoadingScreenHandler.loading)
            {
                _focus = null;
                if (_open != null) Close();
                return;
            }
            var kb = Keyboard.current;
            if (_open != null)
            {
                // An open dialog ends when the NPC dies, turns hostile or is more than 7 units
                // from the player.
                if (_open == null || _open.St == ForgeNpc.State.Dead || _open.Hostile || Vector3.Distance(_open.transform.position, me.Center) > 7f) { Close(); return; }
                if (kb != null)
                {
                    if (kb.escapeKey.wasPressedThisFrame) { Close(); return; }
                    List<DialogOptionSpec> opts = null;
                    // Digits 1 to 9 map to option indexes 0 to 8; options are built only when a
                    // digit is pressed, and a digit past the list does nothing.
                    for (int i = 0; i < 9; i++)
                        if (kb[Key.Digit1 + i].wasPressedThisFrame) { opts ??= Options(); if (i < opts.Count) { Choose(opts[i]); return; } }
                }
                // While a dialog is open there is no focus search and E is ignored.
                return;
            }
            _focus = Look(me);
            if (_focus != null && kb != null && kb.eKey.wasPressedThisFrame)
            {
                // A dialog takes precedence over the pet toggle.
                if (_focus.Type.Dialog is { Nodes.Count: > 0 }) Open(_focus);
                else if (_focus.IsPet) m.Interact(_focus, NpcManager.PetToggle);
            }
        }

        private static ForgeNpc Look(Character me)
        {
            var cam = MainCamera.instance != null ? MainCamera.instance.cam : null;
            if (cam == null) return null;
            // Casts a 0.25 sphere on layer mask 1 only, ignoring triggers, up to Reach plus 1.5;
            // the real reach check below measures from the NPC to the character centre.
            if (!Physics.SphereCast(new Ray(cam.transform.position, cam.transform.forward), 0.25f, out var hit, Reach + 1.5f, 1, QueryTriggerInteraction.Ignore)) return null;
            var npc = hit.collider.GetComponentInParent<ForgeNpc>();
            if (npc == null || npc.Type == null || npc.St == ForgeNpc.State.Dead || npc.Hostile || npc.IsZombie) return null;
            if (Vector3.Distance(npc.transform.position, me.Center) > Reach) return null;
            // Only NPCs with a dialog or pets can be focused.
            if (npc.Type.Dialog is not { Nodes.Count: > 0 } && !npc.IsPet) return null;
            return npc;
        }

        private void Open(ForgeNpc npc)
        {
            // If the start node resolves to nothing, no dialog opens and no TalkOn is sent.
            _node = Resolve(npc.Type.Dialog, npc.Type.Dialog.Start);
            if (_node == null) return;
            _open = npc;
            NpcManager.Instance.Interact(npc, NpcManager.TalkOn);
        }

        private void Close()
        {
            if (_open != null && NpcManager.Instance) NpcManager.Instance.Interact(_open, NpcManager.TalkOff);
            _open = null;
            _node = null;
        }

        private static DialogNodeSpec Resolve(DialogSpec d, string id)
        {
            // Follows the Else chain while a node's If fails, at most 16 hops, so a cycle ends in
            // null; start "a" failing with Else "b" passing returns b.
            for (int guard = 0; guard < 16 && !string.IsNullOrEmpty(id); guard++)
            {
                var n = d.Nodes.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
                if (n == null) return null;
                if (NpcManager.Instance.Check(n.If)) return n;
                id = n.Else;
            }
            return null;
        }

        private List<DialogOptionSpec> Options()
        {
            // Options are filtered by their If; when none remain a synthetic "Bye" with empty Next
            // is added, which Choose treats as the end.
            var opts = (_node?.Options ?? new List<DialogOptionSpec>()).Where(o => NpcManager.Instance.Check(o.If)).ToList();
            if (opts.Count == 0) opts.Add(new DialogOptionSpec { Text = Loc.Tr("Tschüss.", "Bye."), Next = "" });
            return opts;
        }

        private void Choose(DialogOptionSpec opt)
        {
            // The NPC is held locally so the next node can be resolved from it after the actions
            // run.
            var npc = _open;
            foreach (var a in opt.Actions ?? new List<string>()) NpcManager.Instance.RunAction(a, npc);
            // If the actions left no dialog open, nothing more happens.
            if (_open == null) return;
            var next = string.IsNullOrEmpty(opt.Next) ? null : Resolve(npc.Type.Dialog, opt.Next);
            // An empty Next, a node that cannot be resolved or an NPC turned hostile ends the
            // dialog.
            if (next == null || npc.Hostile) Close();
            else _node = next;
        }

        /// <summary>
        /// One-based option number through the same Options and Choose path as the keys; false when
        /// closed or out of range.
        /// </summary>
        internal bool ChooseNumber(int number)
        {
            if (_open == null) return false;
            var opts = Options();
            if (number < 1 || number > opts.Count) return false;
            Choose(opts[number - 1]);
            return true;
        }
        internal void CloseNow() { if (_open != null) Close(); }

        /// <summary>
        /// Snapshot of dialog state as JSON; fields are null when closed, and options are rebuilt
        /// so the synthetic "Bye" appears too.
        /// </summary>
        internal JObject Describe() => new JObject
        {
            ["open"] = _open != null, ["npc"] = _open != null ? (JToken)_open.Id : null,
            ["node"] = (JToken)_node?.Id, ["text"] = _node != null ? Text(_node.Text, _node.TextEn) : null,
            ["options"] = _open != null ? new JArray(Options().Select(o => Text(o.Text, o.TextEn))) : null,
            ["focus"] = _focus != null ? (JToken)_focus.Id : null,
        };

        /// The NPC's line in the chosen language; an empty English string falls
        /// back to the German one.
        private static string Text(string de, string en) => Loc.En && !string.IsNullOrWhiteSpace(en) ? en : de ?? "";

        private void OnGUI()
        {
            if (NpcManager.Instance == null || !NpcManager.Instance.Running) return;
            if (EditorMode.Active || Airport.WorkshopPanel.IsOpen || LoadingScreenHandler.loading) return;
            // The prompt alone is drawn only in Repaint events, while an open dialog also handles
            // MouseDown for clicks.
            if (_open == null && (_focus == null || Event.current.type != EventType.Repaint)) return;
            using var nums = Loc.UiNumbers();
            float u = TeamUi.UiScale;
            if (_open == null)
            {
                string who = string.IsNullOrEmpty(_focus.Type.Name) ? _focus.Type.Id : _focus.Type.Name;
                // Hint text: talk for a dialog, otherwise "stay" for a pet the player owns and
                // "take along" for any other pet.
                string hint = _focus.Type.Dialog is { Nodes.Count: > 0 } ? Loc.Tr("Reden mit " + who, "Talk to " + who) : _focus.OwnedByMe ? Loc.Tr(who + " hier bleiben lassen", "Tell " + who + " to stay") : Loc.Tr(who + " mitnehmen", "Take " + who + " along");
                var hintStyle = TeamUi.Style(Mathf.RoundToInt(17 * u), TextAnchor.MiddleLeft, false, true, false);
                float pillW = GuiText.Size(hintStyle, hint).x + 70f * u;
                float pillH = 36f * u;
                // Pill is centred horizontally at 62% of screen height, 70u wider than the hint to
                // fit the E badge and padding.
                var pillRect = new Rect((Screen.width - pillW) * 0.5f, Screen.height * 0.62f, pillW, pillH);
                TeamUi.Fill(pillRect, new Color(0f, 0f, 0f, 0.55f), pillH * 0.5f);
                var keyRect = new Rect(pillRect.x + 8f * u, pillRect.y + 6f * u, 24f * u, 24f * u);
                TeamUi.Fill(keyRect, new Color(1f, 0.82f, 0.4f, 0.95f), 5f * u);
                GuiText.Label(keyRect, "E", TeamUi.Style(Mathf.RoundToInt(15 * u), TextAnchor.MiddleCenter, true, true, false));
                TeamUi.Shadowed(new Rect(keyRect.xMax + 10f * u, pillRect.y, pillW, pillH), hint, hintStyle, Color.white, 1.5f);
                return;
            }
            var opts = Options();
            // Panel width is capped at 760u and at screen width minus 40.
            float panelW = Mathf.Min(760f * u, Screen.width - 40f);
            var textStyle = TeamUi.Style(Mathf.RoundToInt(18 * u), TextAnchor.UpperLeft, false, false, true);
            string body = Text(_node.Text, _node.TextEn);
            float textH = textStyle.CalcHeight(GuiText.Content(body), panelW - 48f * u);
            float rowH = 38f * u, rowGap = 6f * u;
            // With u=1, a 50 px body and 2 options the height is 24+30+50+16+2*44+18 = 226, placed
            // 40u above the bottom edge.
            float panelH = 24f * u + 30f * u + textH + 16f * u + opts.Count * (rowH + rowGap) + 18f * u;
            var panel = new Rect((Screen.width - panelW) * 0.5f, Screen.height - panelH - 40f * u, panelW, panelH);
            if (Event.current.type == EventType.Repaint)
            {
                TeamUi.Fill(panel, new Color(0.08f, 0.07f, 0.06f, 0.88f), 16f * u);
                TeamUi.Fill(new Rect(panel.x, panel.y, panel.width, 4f * u), new Color(1f, 0.72f, 0.25f), 2f * u);
            }
            float cy = panel.y + 18f * u;
            var nameStyle = TeamUi.Style(Mathf.RoundToInt(20 * u), TextAnchor.MiddleLeft, true, true, false);
            string speaker = string.IsNullOrEmpty(_open.Type.Name) ? _open.Type.Id : _open.Type.Name;
            GuiText.Label(new Rect(panel.x + 24f * u, cy, panelW - 48f * u, 28f * u), speaker, nameStyle);
            cy += 34f * u;
            GuiText.Label(new Rect(panel.x + 24f * u, cy, panelW - 48f * u, textH), body, textStyle);
            cy += textH + 16f * u;
            var optStyle = TeamUi.Style(Mathf.RoundToInt(16 * u), TextAnchor.MiddleLeft, false, true, false);
            for (int i = 0; i < opts.Count; i++)
            {
                var row = new Rect(panel.x + 24f * u, cy, panelW - 48f * u, rowH);
                // Hover is computed on every event, so a click hits the same rect that is
                // highlighted.
                bool hot = row.Contains(Event.current.mousePosition);
                if (Event.current.type == EventType.Repaint)
                    TeamUi.Fill(row, hot ? new Color(1f, 0.72f, 0.25f, 0.9f) : new Color(1f, 1f, 1f, 0.08f), 8f * u);
                string line = $"{i + 1}   {Text(opts[i].Text, opts[i].TextEn)}";
                GuiText.Label(new Rect(row.x + 14f * u, row.y, row.width - 20f * u, row.height), line, optStyle);
                // A left click consumes the event and picks the option, then returns because
                // Choose may close the dialog or change the node, leaving opts stale.
                if (Event.current.type == EventType.MouseDown && Event.current.button == 0 && hot)
                {
                    var chosen = opts[i];
                    Event.current.Use();
                    Choose(chosen);
                    return;
                }
                cy += rowH + rowGap;
            }
        }
    }
}
