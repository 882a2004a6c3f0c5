/*
 * Draws the conversation editor for one NPC type and writes every edit back into its DialogSpec.
 * NpcDialog either offers templates or lists each node through DlgNode. DlgNode lists each answer
 * through DlgOption, which adds a condition row (DlgCondition, DlgConditionOne) and an action list
 * (DlgActions). Those rows open pickers for items, flags, counters and loot pools. Only one picker
 * is open at a time, because they all share the single _dlgOpen key, and _dlgSearch and
 * _dlgNewFlag are shared text buffers. Structural edits are wrapped in Later and followed by
 * Change(). Conditions and actions are stored as "kind:value" strings, and multi-rule conditions
 * are joined with "&" or "|".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorviNex.Build;
using LorviNex.Format;
using UnityEngine;

namespace LorviNex.Editor
{
    /// <summary>Gespräche für einzelne NPCs: was sie sagen, welche Antworten die
    /// Spieler haben und was eine Antwort auslöst.
    /// </summary>
    internal sealed partial class EditorUi
    {
        private void NpcDialog(NpcTypeSpec type)
        {
            var dlg = type.Dialog;
            // The display name falls back to the type's Id when Name is empty, and it is reused in
            // every prompt and passed down as the speaker label of each node.
            string who = string.IsNullOrEmpty(type.Name) ? type.Id : type.Name;
            string note = dlg == null
                ? Loc.Tr("keins", "none")
                : Loc.Tr($"{dlg.Nodes.Count} Abschnitte", $"{dlg.Nodes.Count} sections");
            // When BeginSection returns false, the method returns without calling EndSection, so
            // every path that gets past this check must reach EndSection itself.
            if (!BeginSection("npc.dialog", Loc.Tr("Gespräch", "Conversation"), note,
                              dlg != null || type.Faction != "hostile", IconId.Info))
            {
                return;
            }

            // Ein feindlicher NPC greift direkt an, statt zu reden – ein
            // gebautes Gespräch wäre von außen nie zu sehen.
            if (type.Faction == "hostile")
            {
                Callout(Loc.Tr("Feindliche Figuren reden nicht – Haltung auf neutral oder freundlich stellen.",
                               "Hostile characters don't talk – set the attitude to neutral or friendly."),
                        CalloutKind.Warn);
            }

            // With no conversation yet, the section shows only an explanation and a template grid,
            // then closes itself and returns before any node editing.
            if (dlg == null)
            {
                Muted(Loc.Tr($"Spieler gehen zu {who} und drücken E. Dann steht da, was " +
                             $"{who} sagt, und darunter die Antworten zum Anklicken. Eine " +
                             "Antwort kann etwas auslösen: einen Gegenstand geben oder nehmen, " +
                             "heilen, die Wellen starten … Wähle eine Vorlage – alles lässt sich " +
                             "danach ändern.",
                             $"Players walk up to {who} and press E. They see what {who} says " +
                             "and the answers to click. An answer can trigger something: give or " +
                             "take an item, heal, start the waves … Pick a template – everything " +
                             "can be changed afterwards."));
                // The selection predicate is always false, so no template is highlighted. Picking
                // one replaces type.Dialog as a whole with DlgTemplate(k, who, null, null).
                Grid(DlgTemplateKinds, 2, DlgTemplateName, _ => false,
                     k => Later(() =>
                     {
                         type.Dialog = DlgTemplate(k, who, null, null);
                         Change();
                     }), wrapLabels: false, tip: DlgTemplateTip);
                EndSection();
                return;
            }

            Muted(Loc.Tr("So liest man es: Jeder Abschnitt ist ein Satz der Figur mit Antworten. " +
                         "„Danach“ sagt, wo es weitergeht. Grau darunter steht, was die Antwort bewirkt.",
                         "How to read it: each section is one thing the character says, with " +
                         "answers. “Then” says where it continues. The grey line below says " +
                         "what the answer does."));
            // The id list is a snapshot taken before any node is drawn. A rename made inline
            // further down reaches the "Then" and "Otherwise" pickers of this pass only through
            // this old list, and the new id appears there from the next draw.
            var ids = dlg.Nodes.Select(n => n.Id).ToList();
            for (int i = 0; i < dlg.Nodes.Count; i++)
            {
                // The position i is handed on as the node index, and control names and picker keys
                // are built from it, so these keys follow list position rather than the node id.
                DlgNode(dlg, dlg.Nodes[i], i, ids, who);
            }

            if (Button(Loc.Tr("Abschnitt hinzufügen", "Add section"), Btn.Normal, IconId.Plus,
                       Loc.Tr("Ein weiterer Satz der Figur. Eine Antwort führt mit „Danach“ dorthin.",
                              "Another thing the character says. An answer leads there with “then”.")))
            {
                Later(() =>
                {
                    // The new id is made unique case-insensitively by appending a counter that
                    // starts at 2. If "section" and "Section2" exist, the loop tries "section2",
                    // which matches, and then settles on "section3".
                    string nid = Loc.Tr("abschnitt", "section");
                    string baseId = nid;
                    int k = 2;
                    while (dlg.Nodes.Any(n => string.Equals(n.Id, nid, StringComparison.OrdinalIgnoreCase)))
                    {
                        nid = baseId + k;
                        k++;
                    }
                    // The new section starts with one answer whose Next is dlg.Start, so it always
                    // offers a way back to the opening section.
                    dlg.Nodes.Add(new DialogNodeSpec
                    {
                        Id = nid,
                        Text = "…",
                        Options = { new DialogOptionSpec
                        {
                            Text = Loc.Tr("Zurück", "Back"),
                            Next = dlg.Start,
                        } },
                    });
                    Change();
                });
            }

            Spacer(2);
            Muted(Loc.Tr("Merker: ein Häkchen, das sich die Runde merkt (z. B. „Tausch erledigt“). " +
                         "Eine Antwort kann ihn setzen; andere Antworten oder Abschnitte erscheinen " +
                         "dann nur mit bzw. ohne ihn – so werden kleine Aufträge möglich.",
                         "Flag: a checkmark the round remembers (e.g. “trade done”). An answer can " +
                         "set it; other answers or sections then only show up with or without it – " +
                         "that's how small quests work."));
            // Setting Dialog to null makes the next draw fall into the template branch above.
            if (Button(Loc.Tr("Gespräch entfernen", "Remove conversation"), Btn.Danger, IconId.Trash))
            {
                Later(() =>
                {
                    type.Dialog = null;
                    Change();
                });
            }

            EndSection();
        }

        /// <summary>
        /// Draws one section: a header bar, then name, text, the optional show-condition with its
        /// fallback, every answer through DlgOption, and an add-answer button. d is the whole
        /// conversation, ni the section's position and ids the snapshot of all section ids.
        /// </summary>
        private void DlgNode(DialogSpec d, DialogNodeSpec node, int ni, List<string> ids,
                             string who)
        {
            // The start section is matched case-insensitively against d.Start. It gets neither a
            // delete button nor a name field, so its Id cannot change here.
            bool isStart = string.Equals(node.Id, d.Start, StringComparison.OrdinalIgnoreCase);
            Spacer(4);
            var head = Line(26f);
            // The background is only painted during the repaint event. GUI.color is restored
            // afterwards so the following controls are not tinted with Pal.Inset.
            if (IsRepaint)
            {
                Color bg = GUI.color;
                GUI.color = Pal.Inset;
                GUI.DrawTexture(new Rect(head.x, head.y, head.width, head.height), Texture2D.whiteTexture);
                GUI.color = bg;
            }
            Lbl(new Rect(head.x + 6, head.y, head.width - 40, head.height),
                (isStart ? Loc.Tr("<b>Anfang</b>", "<b>Start</b>") : "<b>" + node.Id + "</b>") +
                Mut(isStart ? Loc.Tr("  – hier beginnt das Gespräch", "  – the conversation starts here") : ""),
                _rowLabel);
            // Deleting removes only the node object. Answers or Else links in other sections that
            // name its id keep that string.
            if (!isStart && ButtonAt(new Rect(head.xMax - 26, head.y + 1, 26, head.height - 2),
                                     "", _ghost, IconId.Close,
                                     Loc.Tr("Abschnitt löschen", "Delete section")))
            {
                Later(() =>
                {
                    d.Nodes.Remove(node);
                    Change();
                });
            }

            if (!isStart)
            {
                // A rename is applied only if the trimmed name is non-empty, actually differs, and
                // matches no other section's id case-insensitively. Typing "Shop " while "shop"
                // exists elsewhere is therefore ignored.
                string name = TextRow(Loc.Tr("Name", "Name"), node.Id, "dlg_id_" + ni);
                if (name != node.Id && name.Trim().Length > 0
                    && !d.Nodes.Any(n => n != node && string.Equals(n.Id, name.Trim(), StringComparison.OrdinalIgnoreCase)))
                {
                    string oldId = node.Id, newId = name.Trim();
                    // References are rewritten by exact, case-sensitive string equality on Else
                    // and on every option's Next, across all sections including this one.
                    foreach (var other in d.Nodes)
                    {
                        if (other.Else == oldId)
                        {
                            other.Else = newId;
                        }
                        foreach (var option in other.Options)
                        {
                            if (option.Next == oldId)
                            {
                                option.Next = newId;
                            }
                        }
                    }
                    node.Id = newId;
                    Change();
                }
            }

            // A null Text compares as "", so showing an empty field does not count as an edit.
            // Text changes are applied at once, not through Later.
            string text = TextAreaRow(Loc.Tr(who + " sagt", who + " says"), node.Text, "dlg_t_" + ni, 44f);
            if (text != (node.Text ?? ""))
            {
                node.Text = text;
                Change();
            }

            // The Else picker only appears once the section has a show-condition. Its choices
            // leave out the section's own id, so the fallback cannot point back at itself.
            DlgCondition(Loc.Tr("Zeigen", "Show"), node.If, "n" + ni, v => node.If = v);
            if (!string.IsNullOrEmpty(node.If))
            {
                DlgPick(Loc.Tr("Sonst weiter zu", "Otherwise go to"), node.Else,
                        ids.Where(x => x != node.Id).ToList(), v => node.Else = v);
                Muted(Loc.Tr("Stimmt die Bedingung nicht, springt das Gespräch in den anderen Abschnitt.",
                             "If the condition isn't met, the conversation jumps to the other section."));
            }

            // Each answer gets the section index and its own index so that its controls and picker
            // keys stay distinct.
            for (int i = 0; i < node.Options.Count; i++)
            {
                DlgOption(node, node.Options[i], ni, i, ids);
            }

            if (Button(Loc.Tr("Antwort hinzufügen", "Add answer"), Btn.Normal, IconId.Plus, null, 24f))
            {
                Later(() =>
                {
                    // The new answer has no Next, so by the summary logic in DlgOption it ends the
                    // conversation until a target is picked.
                    node.Options.Add(new DialogOptionSpec
                    {
                        Text = Loc.Tr("Tschüss.", "Bye."),
                    });
                    Change();
                });
            }
        }

        /// <summary>
        /// Draws one answer: its text field with a delete button, the "Then" target, an "Only if"
        /// condition, the action list and a one-line summary of the result.
        /// </summary>
        private void DlgOption(DialogNodeSpec node, DialogOptionSpec o, int ni, int oi,
                               List<string> ids)
        {
            // Answer 0 of section 2 gets the key "2_0". The condition key becomes "o2_0", and
            // action rows derive "a2_0_…" keys from it.
            string key = ni + "_" + oi;
            Spacer(2);
            var line = Line();
            Lbl(new Rect(line.x, line.y, LabelW - 6, line.height),
                Loc.Tr($"Antwort {oi + 1}", $"Answer {oi + 1}"), _status);
            // The control name and the GuiFocus.Track name must stay identical, since both are
            // built from the same key.
            GUI.SetNextControlName("forge_dlg_o_" + key);
            var rOpt = new Rect(line.x + LabelW, line.y, line.width - LabelW - 30, line.height);
            string opt = GUI.TextField(rOpt, o.Text ?? "", _field);
            GuiFocus.Track("forge_dlg_o_" + key, rOpt);
            if (opt != (o.Text ?? ""))
            {
                o.Text = opt;
                Change();
            }
            if (ButtonAt(new Rect(line.xMax - 26, line.y + 1, 26, line.height - 2),
                         "", _ghost, IconId.Close, Loc.Tr("Antwort löschen", "Delete answer")))
            {
                Later(() =>
                {
                    node.Options.Remove(o);
                    Change();
                });
            }

            // Unlike the Else picker, the target list here includes the section's own id, so an
            // answer may loop back to the section it belongs to.
            DlgPick(Loc.Tr("Danach", "Then"), o.Next, ids, v => o.Next = v);
            DlgCondition(Loc.Tr("Nur wenn", "Only if"), o.If, "o" + key, v => o.If = v);
            DlgActions(o, key);

            // Was die Antwort bewirkt – zur Kontrolle in Worten.
            var bits = new List<string>();
            // For a condition, one action and Next "shop", the summary reads "→ only if <condition
            // text> · <action text> · continues at shop". Without a Next, the last part says the
            // conversation ends.
            if (!string.IsNullOrEmpty(o.If))
            {
                bits.Add(Loc.Tr("nur wenn ", "only if ") + DlgCondText(o.If));
            }
            if (o.Actions != null && o.Actions.Count > 0)
            {
                bits.Add(string.Join(", ", o.Actions.Select(DlgActionText)));
            }
            var end = string.IsNullOrEmpty(o.Next)
                ? Loc.Tr("Gespräch endet", "conversation ends")
                : Loc.Tr("weiter zu " + o.Next, "continues at " + o.Next);
            bits.Add(end);
            Muted("→ " + string.Join(" · ", bits));
        }

        /// <summary>Eine Bedingung aus einer oder mehreren Regeln, verbunden mit
        /// „und“ oder „oder“; pro Regel wird im Aufklappfeld gewählt, worauf sie prüft.</summary>
        private void DlgCondition(string label, string cond, string key,
                                  Action<string> set)
        {
            // The condition string is split into (joiner, rule) pairs. The first pair carries the
            // joiner "", and later pairs carry "&" or "|".
            var parts = DlgCondParts(cond);
            // With zero or one rule, the condition is edited as a single rule under the plain key,
            // without an index suffix.
            if (parts.Count <= 1)
            {
                DlgConditionOne(label, cond, key, set);
                // The "another condition" button only appears when exactly one rule exists. An
                // empty condition means "always" and has nothing to join to.
                if (parts.Count == 1 && Button(Loc.Tr("+ weitere Bedingung", "+ another condition"),
                    Btn.Normal, IconId.None, Loc.Tr(
                        "Noch eine Bedingung – mit „und“ (beide müssen gelten) oder „oder“ (eine reicht) verbunden.",
                        "Another condition – joined with “and” (both must hold) or “or” (one is enough)."), 22f))
                {
                    Later(() =>
                    {
                        set(cond.Trim() + " & flag:");
                        _dlgOpen = "c" + key + "_1";   // gleich den Merker wählen
                        Change();
                    });
                }
                return;
            }
            // With two or more rules, each one gets its own row, and every row after the first
            // gets a joiner toggle and a remove button.
            for (int i = 0; i < parts.Count; i++)
            {
                // The loop index is copied so each deferred closure edits its own part and not the
                // final value of i.
                int idx = i;
                if (i > 0)
                {
                    // Jede weitere Bedingung lässt sich mit „und“ (beide müssen
                    // gelten) oder „oder“ (eine reicht) anbinden.
                    var linkRow = Line(HpCapH);
                    // Only "|" counts as "or". Any other joiner is shown and toggled as "and".
                    bool orLink = parts[i].Item1 == "|";
                    if (ButtonAt(new Rect(linkRow.x + LabelW, linkRow.y, 90, linkRow.height),
                                 orLink ? Loc.Tr("oder", "or") : Loc.Tr("und", "and"),
                                 orLink ? _primary : _button, IconId.None,
                                 Loc.Tr("Umschalten: „und“ = beide müssen gelten, „oder“ = eine reicht. „und“ bindet stärker: a und b oder c = (a und b) oder c.",
                                         "Toggle: “and” = both must hold, “or” = one is enough. “and” binds tighter: a and b or c = (a and b) or c.")))
                    {
                        Later(() =>
                        {
                            // The closure re-parses the captured condition string instead of
                            // reusing parts, so it edits a fresh list before joining it back.
                            var ps = DlgCondParts(cond);
                            ps[idx] = (ps[idx].Item1 == "|" ? "&" : "|", ps[idx].Item2);
                            set(DlgCondJoin(ps));
                            Change();
                        });
                    }
                    if (ButtonAt(new Rect(linkRow.xMax - 24, linkRow.y, 24, linkRow.height),
                                 "", _ghost, IconId.Close,
                                 Loc.Tr("Diese Bedingung entfernen", "Remove this condition")))
                    {
                        Later(() =>
                        {
                            // After a removal, the new first part's joiner is cleared, because the
                            // first rule never carries a joiner.
                            var ps = DlgCondParts(cond);
                            ps.RemoveAt(idx);
                            if (ps.Count > 0)
                            {
                                ps[0] = ("", ps[0].Item2);
                            }
                            set(DlgCondJoin(ps));
                            Change();
                        });
                    }
                }
                // Only the first row shows the label. Each rule's key gets the suffix "_" + i,
                // which matches the open key set when a rule is added.
                DlgConditionOne(i == 0 ? label : "", parts[i].Item2, key + "_" + i,
                                v =>
                                {
                                    var ps = DlgCondParts(cond);
                                    // A blank value removes the rule. Choosing "always" on part 0
                                    // of "flag:a & flag:b" passes null, removes "flag:a", and
                                    // leaves "flag:b" with an empty joiner.
                                    if (string.IsNullOrWhiteSpace(v))
                                    {
                                        ps.RemoveAt(idx);
                                        if (ps.Count > 0)
                                        {
                                            ps[0] = ("", ps[0].Item2);
                                        }
                                    }
                                    else
                                    {
                                        ps[idx] = (ps[idx].Item1, v.Trim());
                                    }
                                    set(DlgCondJoin(ps));
                                });
            }
            if (Button(Loc.Tr("+ weitere Bedingung", "+ another condition"), Btn.Normal,
                       IconId.None, null, 22f))
            {
                Later(() =>
                {
                    set(cond.Trim() + " & flag:");
                    // The new rule lands at index parts.Count. With two rules, the open key
                    // becomes "c" + key + "_2", which opens the rule just added.
                    _dlgOpen = "c" + key + "_" + parts.Count;   // gleich den Merker wählen
                    Change();
                });
            }
        }

        /// <summary>Wofür eine einzelne Regel da ist: immer, Gegenstand, Merker,
        /// Zähler – mit dem Feld dazu. <paramref name="set"/> erhält „art:wert“.</summary>
        private void DlgConditionOne(string label, string cond, string key,
                                     Action<string> set)
        {
            // The rule is split into its kind k and value f. The "!" variant of the open key means
            // the value picker is open as well as the kind grid.
            var part = DlgSplit(cond);
            string k = part.Item1, f = part.Item2;
            string ck = "c" + key;
            // Both "ck" and "ck!" keep the kind grid visible. Only "ck!" also opens the item
            // picker, and the flag and counter pickers also open on their own when the value is
            // empty.
            bool open = _dlgOpen == ck || _dlgOpen == ck + "!";

            var row = Line();
            Lbl(new Rect(row.x, row.y, LabelW - 6, row.height), label, _status);
            if (ButtonAt(new Rect(row.x + LabelW, row.y, row.width - LabelW, row.height),
                         (open ? "▾ " : "▸ ") + DlgCondText(cond),
                         string.IsNullOrEmpty(cond) ? _ghost : _button, IconId.None,
                         Loc.Tr("Wann diese Zeile erscheint – anklicken zum Ändern.",
                                "When this shows up – click to change."),
                         TextAnchor.MiddleLeft))
            {
                Later(() =>
                {
                    // The header toggles between closed and ck, and it clears the shared search
                    // text each time.
                    _dlgOpen = open ? "" : ck;
                    _dlgSearch = "";
                });
            }
            if (!open)
            {
                return;
            }

            var kindRow = DlgCondKinds;
            // Any kind not named in this chain, including whatever else DlgCondKinds holds, is
            // labelled "not remembered".
            Grid(kindRow, 3, x => x == "" ? Loc.Tr("immer", "always")
                : x == "item" ? Loc.Tr("Spieler hat …", "player has …")
                : x == "!item" ? Loc.Tr("hat nicht …", "doesn't have …")
                : x == "flag" ? Loc.Tr("gemerkt …", "remembered …")
                : x == "count" ? Loc.Tr("Zähler mindestens …", "counter at least …")
                : Loc.Tr("nicht gemerkt …", "not remembered …"),
                 x => x == k, x =>
                 {
                     Later(() =>
                     {
                         if (x == k)
                         {
                             return;
                         }
                         // The value survives when only the negation changes: "item:key" switched
                         // to "!item" becomes "!item:key". Switching to count starts at the first
                         // known counter, or "zaehler", with ">=1". Any other switch starts with
                         // an empty value.
                         string val = x.TrimStart('!') == k.TrimStart('!') ? f
                             : x == "count" ? (DlgAllCounters().FirstOrDefault() ?? "zaehler") + ">=1" : "";
                         set(x == "" ? null : x + ":" + val);
                         _dlgOpen = x == "" ? "" : ck + "!";
                         Change();
                     });
                 });

            // The "!" is stripped only to choose the picker. The setter rebuilds the rule with the
            // original k, so a negation is kept.
            if (k.TrimStart('!') == "item")
            {
                DlgItemField(f, ck + "!", v => set(k + ":" + v), ck);
            }
            else if (k.TrimStart('!') == "flag")
            {
                DlgFlagField(f, ck + "!", v => set(k + ":" + v), ck);
            }
            else if (k.TrimStart('!') == "count")
            {
                // The result of TryCount is not checked. Only its out values flag, op and min are
                // used.
                ForgeFlagGate.TryCount(f, out string flag, out string op, out int min);
                DlgCounterField(flag, ck + "!", v =>
                {
                    set(k + ":" + v + (op ?? ">=") + Mathf.Max(0, min));
                }, ck);
                // The slider is given at least 1. When the parsed minimum is 0, it shows 1, the
                // rounded 1 differs from 0, and the rule is rewritten to ">=1" during that draw.
                float sliderMin = Slider(Loc.Tr("      mindestens", "      at least"),
                                    Mathf.Max(1, min), 1, HpCapH, "");
                if (Mathf.RoundToInt(sliderMin) != min)
                {
                    set(k + ":" + (flag ?? "zaehler") + ">=" + Mathf.RoundToInt(sliderMin));
                    Change();
                }
            }
        }

        /// <summary>Der Zähler einer Regel: alle angelegten Zähler zum Anklicken
        /// oder ein neuer Name – Mengen statt Punkte (z. B. „glocken“).</summary>
        private void DlgCounterField(string current, string key, Action<string> set,
                                     string keepOpen = "")
        {
            // The list opens either on its own key or whenever no counter is chosen yet, so an
            // empty counter is never left hidden.
            bool open = _dlgOpen == key || string.IsNullOrEmpty(current);
            var head = Line();
            if (ButtonAt(new Rect(head.x + LabelW, head.y, head.width - LabelW, head.height),
                         (open ? "▾ " : "▸ ") + (string.IsNullOrEmpty(current)
                             ? Loc.Tr("(Zähler wählen)", "(pick a counter)")
                             : Loc.Tr("Zähler „" + current + "“", "counter “" + current + "”")),
                         _button, IconId.Check, Loc.Tr("Zähler wählen", "Pick a counter"), TextAnchor.MiddleLeft))
            {
                Later(() =>
                {
                    // Closing hands the open key back to keepOpen, so the enclosing rule stays
                    // expanded. The shared new-name buffer is cleared on every toggle.
                    _dlgOpen = _dlgOpen == key ? keepOpen : key;
                    _dlgNewFlag = "";
                });
            }
            if (!open)
            {
                return;
            }
            var exist = DlgAllCounters();
            if (exist.Count > 0)
            {
                // Existing counters are matched case-insensitively to highlight the current one.
                Grid(exist, 2, f => f,
                     f => string.Equals(f, current, StringComparison.OrdinalIgnoreCase), f =>
                     {
                         Later(() =>
                         {
                             set(f);
                             _dlgOpen = keepOpen;
                             Change();
                         });
                     });
            }
            var nr = Line();
            GUI.SetNextControlName("forge_dlgcount_" + key);
            var rNew = new Rect(nr.x + LabelW, nr.y, nr.width - LabelW - 70, nr.height);
            string nw = GUI.TextField(rNew, _dlgNewFlag, _field);
            GuiFocus.Track("forge_dlgcount_" + key, rNew);
            if (nw != _dlgNewFlag)
            {
                _dlgNewFlag = nw;
            }
            if (ButtonAt(new Rect(nr.xMax - 66, nr.y, 66, nr.height), Loc.Tr("Neu", "New"),
                         _button, IconId.Plus,
                         Loc.Tr("Neuen Zähler mit diesem Namen anlegen, z. B. „glocken“.",
                                "Create a new counter with this name, e.g. “bells”.")))
            {
                // The "&" and "|" are removed because the condition string uses them as joiners. An
                // empty name after trimming creates nothing.
                string nm = _dlgNewFlag.Trim().Replace("#", "").Replace("&", "").Replace("|", "");
                if (nm.Length > 0)
                {
                    Later(() =>
                    {
                        set(nm);
                        _dlgOpen = keepOpen;
                        _dlgNewFlag = "";
                        Change();
                    });
                }
            }
            Muted(Loc.Tr("Ein Zähler zählt mit, wie oft etwas passiert ist – z. B. „glocken“: jede geläutete Glocke +1.",
                         "A counter keeps track of how often something happened – e.g. “bells”: every bell rung +1."));
        }

        /// <summary>
        /// Binds the generic action list to the answer's Actions with the kinds offered for
        /// answers.
        /// </summary>
        private void DlgActions(DialogOptionSpec o, string key)
        {
            DlgActions(o.Actions, v => o.Actions = v, key, DlgActionKinds);
        }

        /// <summary>Die Liste dessen, was beim Wählen einer Antwort geschieht – mit
        /// Hinzufügen und Entfernen.</summary>
        private void DlgActions(List<string> actions, Action<List<string>> setActions,
                                string key, string[] kinds)
        {
            // A null list is drawn as empty. Every edit below copies it with ToList before
            // changing it.
            actions = actions ?? new List<string>();
            for (int i = 0; i < actions.Count; i++)
            {
                int ai = i;
                string k = DlgSplit(actions[i]).Item1, f = DlgSplit(actions[i]).Item2;
                var row = Line();
                Lbl(new Rect(row.x, row.y, row.width - 30, row.height),
                    "   • " + DlgActionName(k), _rowLabel);
                if (ButtonAt(new Rect(row.xMax - 26, row.y + 1, 26, row.height - 2),
                             "", _ghost, IconId.Close, Loc.Tr("Entfernen", "Remove")))
                {
                    Later(() =>
                    {
                        var list = actions.ToList();
                        list.RemoveAt(ai);
                        // Removing the last action stores null rather than an empty list.
                        setActions(list.Count == 0 ? null : list);
                        Change();
                    });
                }
                // Each action row gets its own picker key, such as "a2_0_1" for the second action
                // of answer "2_0".
                string field = "a" + key + "_" + i;
                // Kinds without a branch here show only their name and remove button, with no
                // value field.
                if (k == "give" || k == "take")
                {
                    DlgItemField(f, field, v =>
                    {
                        var list = actions.ToList();
                        // The kind is kept and only the value after the colon is replaced.
                        list[ai] = k + ":" + v;
                        setActions(list);
                        Change();
                    });
                }
                else if (k == "flag" || k == "unflag")
                {
                    DlgFlagField(f, field, v =>
                    {
                        var list = actions.ToList();
                        list[ai] = k + ":" + v;
                        setActions(list);
                        Change();
                    });
                }
                else if (k == "add" || k == "sub")
                {
                    DlgCounterField(f, field, v =>
                    {
                        var list = actions.ToList();
                        list[ai] = k + ":" + v;
                        setActions(list);
                        Change();
                    });
                }
                else if (k == "teleport")
                {
                    // Teleport and loot entries are rebuilt with their fixed prefix instead of the
                    // captured k.
                    DlgTeleport(f, v =>
                    {
                        var list = actions.ToList();
                        list[ai] = "teleport:" + v;
                        setActions(list);
                        Change();
                    });
                }
                else if (k == "loot")
                {
                    DlgLootPoolField(f, v =>
                    {
                        var list = actions.ToList();
                        list[ai] = "loot:" + v;
                        setActions(list);
                        Change();
                    });
                }
            }
            // While the kind grid is closed, the row is just the "What happens?" button that opens
            // it under the key "add" + key.
            string addKey = "add" + key;
            if (_dlgOpen != addKey)
            {
                if (Button(Loc.Tr("+ Was passiert?", "+ What happens?"), Btn.Normal, IconId.None,
                           Loc.Tr("Etwas auslösen, wenn der Spieler diese Antwort wählt.",
                                  "Trigger something when the player picks this answer."), 24f))
                {
                    Later(() => _dlgOpen = addKey);
                }
                return;
            }
            // Each new action starts with a default value. give and take start with the first
            // catalog item, flag and unflag with "merkmal", add and sub with the first counter or
            // "glocken", and teleport with "stufe1".
            Grid(kinds, 3, DlgActionName, _ => false, k =>
            {
                Later(() =>
                {
                    var list = (actions ?? new List<string>()).ToList();
                    // Je Aktion das passende Feld vorwählen.
                    list.Add(k == "loot" && EditorSession.HasMap
                                 && EditorSession.Map.LootPools != null && EditorSession.Map.LootPools.Count > 0
                        ? "loot:" + (EditorSession.Map.LootPools.Keys.OrderBy(x => x).First())
                        : ((k == "give" || k == "take") ? k + ":" + ItemCatalog.All[0].Prefab
                           : (k == "flag" || k == "unflag") ? k + ":merkmal"
                           : (k == "add" || k == "sub") ? k + ":" + (DlgAllCounters().FirstOrDefault() ?? "glocken")
                           : k == "teleport" ? "teleport:stufe1"
                           : k));
                    setActions(list);
                    // Adding an action closes the kind grid again.
                    _dlgOpen = "";
                    Change();
                });
            }, tip: DlgActionTip);
            if (Button(Loc.Tr("Abbrechen", "Cancel"), Btn.Normal, IconId.Close, null, 22f))
            {
                Later(() => _dlgOpen = "");
            }
        }

        /// <summary>Die gemeinsamen Beutepools der Karte zur Auswahl: so kann ein
        /// Händler Beute aus demselben Katalog würfeln wie jede Kiste.</summary>
        private void DlgLootPoolField(string current, Action<string> set)
        {
            // Without a map, or with no LootPools, the list is empty and only a hint is shown.
            // Otherwise the pool names are sorted.
            var pools = EditorSession.HasMap && EditorSession.Map.LootPools != null
                ? EditorSession.Map.LootPools.Keys.OrderBy(x => x).ToList()
                : new List<string>();
            if (pools.Count == 0)
            {
                Muted(Loc.Tr("Noch kein gemeinsamer Beutepool – im Inspektor eines Koffers › Beute als gemeinsamen Pool speichern.",
                             "No shared loot pool yet – save one as shared pool in a suitcase's inspector › Loot."));
                return;
            }
            // The current pool is highlighted by case-insensitive comparison.
            Grid(pools, 3, x => x, x => string.Equals(x, current, StringComparison.OrdinalIgnoreCase),
                 x => Later(() => { set(x); Change(); }),
                 tip: x => Loc.Tr("Beute aus dem Pool „" + x + "“", "Loot from pool “" + x + "”"));
        }

        /// <summary>Klappzeile zur Wahl eines Gegenstands, mit Suche; aufgeklappt
        /// zeigt sie nur wenige Treffer.</summary>
        private void DlgItemField(string current, string key, Action<string> set, string keepOpen = "")
        {
            // Unlike the flag and counter pickers, this one opens only on its own key, even when
            // no item is set.
            bool open = _dlgOpen == key;
            var row = Line();
            if (ButtonAt(new Rect(row.x + LabelW, row.y, row.width - LabelW, row.height),
                         (open ? "▾ " : "▸ ") + DlgItem(current), _button, IconId.Box,
                         Loc.Tr("Gegenstand wählen", "Pick an item"), TextAnchor.MiddleLeft))
            {
                Later(() =>
                {
                    _dlgOpen = open ? keepOpen : key;
                    _dlgSearch = "";
                });
            }
            if (!open)
            {
                return;
            }
            // The typed text is stored through Later, and the list below filters by the stored
            // value.
            string typed = SearchField(_dlgSearch, "dlgsearch_" + key,
                Loc.Tr("Gegenstand suchen …", "Search items …"));
            if (typed != _dlgSearch)
            {
                Later(() => _dlgSearch = typed);
            }
            // An item matches when its Name or Prefab contains the search text, ignoring case.
            // Without a search the first 8 catalog items are listed, and with one up to 12
            // matches.
            foreach (var it in ItemCatalog.All
                         .Where(x => _dlgSearch.Length == 0
                             || x.Name.IndexOf(_dlgSearch, StringComparison.OrdinalIgnoreCase) >= 0
                             || x.Prefab.IndexOf(_dlgSearch, StringComparison.OrdinalIgnoreCase) >= 0)
                         .Take(_dlgSearch.Length == 0 ? 8 : 12).ToList())
            {
                // The prefab is copied to a local so that each row's closure sets its own item.
                string pick = it.Prefab;
                if (ListRow(Line(), it.Name, it.Prefab, false, IconId.Box))
                {
                    Later(() =>
                    {
                        set(pick);
                        _dlgOpen = keepOpen;
                        Change();
                    });
                }
            }
        }

        /// <summary>Der Merker einer Regel oder Aktion: die schon angelegten zum
        /// Anklicken oder ein neuer Name.</summary>
        private void DlgFlagField(string current, string key, Action<string> set,
                                  string keepOpen = "")
        {
            // Like the counter picker, it is open on its own key or whenever no flag is set, which
            // is what makes a freshly added "flag:" rule show its choices.
            bool open = _dlgOpen == key || string.IsNullOrEmpty(current);

            var head = Line();
            if (ButtonAt(new Rect(head.x + LabelW, head.y, head.width - LabelW, head.height),
                         (open ? "▾ " : "▸ ") + DlgFlag(current),
                         _button, IconId.Check, Loc.Tr("Merker wählen", "Pick a flag"),
                         TextAnchor.MiddleLeft))
            {
                Later(() =>
                {
                    _dlgOpen = _dlgOpen == key ? keepOpen : key;
                    _dlgNewFlag = "";
                });
            }
            if (!open)
            {
                return;
            }

            // Existing flags are offered as a two-column grid, with the current one highlighted
            // case-insensitively.
            var exist = DlgAllFlags();
            if (exist.Count > 0)
            {
                Grid(exist, 2, f => f,
                     f => string.Equals(f, current, StringComparison.OrdinalIgnoreCase), f =>
                     {
                         Later(() =>
                         {
                             set(f);
                             _dlgOpen = keepOpen;
                             Change();
                         });
                     });
            }
            var nr = Line();
            GUI.SetNextControlName("forge_dlgflag_" + key);
            var rNew = new Rect(nr.x + LabelW, nr.y, nr.width - LabelW - 70, nr.height);
            // _dlgNewFlag is the same buffer the counter picker uses, and toggling either picker
            // clears it.
            string nw = GUI.TextField(rNew, _dlgNewFlag, _field);
            GuiFocus.Track("forge_dlgflag_" + key, rNew);
            if (nw != _dlgNewFlag)
            {
                _dlgNewFlag = nw;
            }
            if (ButtonAt(new Rect(nr.xMax - 66, nr.y, 66, nr.height), Loc.Tr("Neu", "New"),
                         _button, IconId.Plus,
                         Loc.Tr("Neuen Merker mit diesem Namen anlegen, z. B. „Tausch erledigt“.",
                                "Create a new flag with this name, e.g. “trade done”.")))
            {
                // Unlike counter names, "#" is kept here. Only the joiner characters are stripped,
                // and a name that is blank after trimming creates nothing.
                string nm = _dlgNewFlag.Trim().Replace("&", "").Replace("|", "");
                if (nm.Length > 0)
                {
                    Later(() =>
                    {
                        set(nm);
                        _dlgOpen = keepOpen;
                        _dlgNewFlag = "";
                        Change();
                    });
                }
            }
            Muted(Loc.Tr("Ein Merker ist ein Name für etwas, das passiert ist – z. B. „Riegel abgegeben“.",
                         "A flag is a name for something that happened – e.g. “bar handed over”."));
        }
    }
}
