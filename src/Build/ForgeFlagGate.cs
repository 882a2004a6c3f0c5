/*
 * Decides for each spawned prop or terrain piece whether its when-condition holds in the current
 * play state, and hides or restores the object without rebuilding it. Attach installs the
 * component at generation time. It warns once per message about unreadable terms and declines
 * objects that carry a PhotonView. Update then polls: it re-reads the condition from the active
 * map through the object's ForgeTag and evaluates it against NpcManager flags. Conditions parse
 * into OR-groups of AND-terms, and count:name comparisons become stage flags name#k. The same
 * parser serves the static Check and CheckStrict and map validation, which compares the flags that
 * conditions read with those that map actions can set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Photon.Pun;
using LorviNex.Editor;
using LorviNex.Format;
using LorviNex.Generation;
using LorviNex.Npc;

namespace LorviNex.Build
{
    /// <summary>
    /// <c>when: "flag:…"</c> am erzeugten Prop: ist die Bedingung in diesem Spielstand erfüllt, bleibt
    /// es sichtbar; sonst ist es da, ohne zu erscheinen. Nicht erfüllt → Darstellung, Kollision und
    /// Licht aus, Emitter/Rampen pausiert. <b>Baut weder neu noch entfernt es.</b>
    /// <para>
    /// <code>
    /// "props": [ { "prefab": …, "id": "skelett", "when": "flag:hut" } ]
    /// "npcs":  …/Dialog → { “t”: “Setz das Skelett hier auf…”, “o”: [{ “t”: “…”, “a”: [“flag:hut”] }] }
    /// </code>
    /// Zur Entwurfszeit und im Build ist jede Stelle sichtbar.
    /// </para>
    /// </summary>
    internal sealed class ForgeFlagGate : MonoBehaviour
    {
        /// <summary>
        /// Seconds of unscaled time between re-checks when no flag has changed, so a changed time
        /// scale does not slow the polling.
        /// </summary>
        private const float Interval = 0.2f;

        /// <summary>Merker, der nie gesetzt ist: eine Zählbedingung, die nie gelten kann.</summary>
        private const string Never = "\u0001nie";

        /// <summary>Jede Warnung nur einmal; Wiederholungen gehen als Info in den Bericht.</summary>
        private static readonly HashSet<string> Warned =
            new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Parsed groups per exact condition string, shared by Check and CheckStrict. Keys are not
        /// trimmed, so strings that differ only in whitespace are stored separately. Entries are
        /// never removed.
        /// </summary>
        private static readonly Dictionary<string, List<List<Term>>> CheckCache =
            new Dictionary<string, List<List<Term>>>(StringComparer.Ordinal);

        /// <summary>
        /// Two-character operators come before their one-character prefixes, because TryCount stops
        /// at the first operator it finds. With '&gt;' first, 'rad&gt;=3' would split into 'rad'
        /// and '=3', and the number parse would fail.
        /// </summary>
        private static readonly string[] CountOps = { ">=", "<=", "==", ">", "<", "=" };

        /// <summary>
        /// Condition given at Attach, already trimmed. It is used only when the object has no
        /// ForgeTag or the active map has no matching entry.
        /// </summary>
        internal string When;
        /// <summary>
        /// OR-list of AND-lists parsed from _parsedFrom; an empty list means the condition holds.
        /// </summary>
        private List<List<Term>> _groups = new List<List<Term>>();
        /// <summary>
        /// Flag version seen at the last evaluation; it is -1 before the first one and while in
        /// build or editor mode.
        /// </summary>
        private int _version = -1;
        /// <summary>
        /// Unscaled time after which a re-check runs even without a flag change.
        /// </summary>
        private float _next;
        private bool _hidden;
        /// <summary>
        /// These four lists hold exactly the components that Hide switched off. Show turns back on
        /// only those and leaves anything that was already off as it was.
        /// </summary>
        private readonly List<Renderer> _renderers = new List<Renderer>();
        private readonly List<Collider> _colliders = new List<Collider>();
        private readonly List<Light> _lights = new List<Light>();
        private readonly List<Behaviour> _paused = new List<Behaviour>();

        /// <summary>An einer erzeugten Stelle ein <c>when</c>-Wächter; gibt es keinen, wird nichts angelegt.</summary>
        internal static ForgeFlagGate Attach(GameObject go, string when, BuildReport report, string id)
        {
            // A missing object or a blank condition means no gate: the caller gets null and the
            // object stays visible.
            if (go == null || string.IsNullOrWhiteSpace(when)) return null;
            when = when.Trim();
            // The search includes inactive children, so a networked component anywhere below the
            // object prevents the gate.
            if (go.GetComponentInChildren<PhotonView>(true) != null)
            {   // ein Netzwerk-Objekt – Gegenstand, Koffer – wird nicht ausgeblendet.
                report?.Warn($"'{id}': Netzwerk-Objekt (Gegenstand, Koffer) – „when: {when}“ wird nicht angewendet, es bleibt immer sichtbar.");
                return null;
            }

            // Ein Schreibfehler in „when“ ließe die Stelle einfach immer stehen; hier der Hinweis
            // darauf. Im Entwurf wird nicht gewarnt.
            foreach (Term t in Parse(when))
                if (t.Flag == null && !EditorMode.Active)
                {
                    // Only unreadable terms (Flag null) reach here. Eval skips them, so the
                    // condition behaves as if they were true, which is what both messages state.
                    string miss = t.IsItem
                        ? $"'{id}': when „{t.Text}“ – Gegenstände prüft nur ein Gespräch; hier gilt die Bedingung als erfüllt."
                        : $"'{id}': when „{t.Text}“ unbekannt (flag:name, !flag:name, mit & verbunden) – gilt als erfüllt.";
                    // Warned is static and the message contains the id, so each distinct
                    // id-and-term text is warned once and repeats are logged only as info.
                    if (Warned.Add(miss)) report?.Warn(miss); else report?.Info(miss);
                }

            // An existing gate on the object is reused, so a second Attach overwrites its
            // condition rather than adding another component.
            var gate = go.GetComponent<ForgeFlagGate>() ?? go.AddComponent<ForgeFlagGate>();
            gate.When = when;
            report?.Info($"'{id}': nur sichtbar, wenn {when}.");
            return gate;
        }

        private void Update()
        {
            // Im Build und im Entwurf sind die Stellen so zu sehen, wie der Autor sie baut.
            if (RuntimeGenerator.InBuild || EditorMode.Active)
            {
                // While building or editing, everything is shown, and the version is cleared so
                // that no evaluation counts as current once that mode ends.
                if (_hidden) Show();
                _version = -1;
                return;
            }
            // Neu geprüft wird, wenn sich die Merker geändert haben, sonst höchstens alle Interval Sekunden.
            int version = LorviNex.Npc.NpcManager.FlagVersion;
            // The check is skipped only when the flags are unchanged and the interval has not run
            // out. The timed re-check also picks up edits to the condition in the active map,
            // since Condition reads it anew each time.
            if (version == _version && Time.unscaledTime < _next) return;
            _version   = version;
            _next      = Time.unscaledTime + Interval;

            // Die Bedingung kann fallen und wiederkommen.
            bool wanted = Holds(Condition());
            // Only a change of state acts, so Hide never runs twice in a row and always starts
            // with empty lists.
            if (wanted && _hidden) Show();
            else if (!wanted && !_hidden) Hide();
        }

        private void OnDestroy()
        {
            // Without this, a gate removed while hidden would leave the object's renderers,
            // colliders, lights and paused behaviours switched off.
            if (_hidden) Show();
        }

        /// <summary>Die Bedingung aus der aktiven Karte, sonst die beim Anlegen übergebene.</summary>
        private string Condition()
        {
            // Looked up lazily; when the object has no ForgeTag, the lookup repeats on every
            // evaluation.
            if (_tag == null) _tag = GetComponent<ForgeTag>();
            var map = RuntimeGenerator.ActiveMap;
            // The tag's index points into the active map's Props or Terrain list according to its
            // kind. An out-of-range index falls through to the Attach condition. A map entry with
            // an empty when is still returned, and the object then shows.
            if (_tag != null && map != null)
            {
                int k = _tag.index;
                if (_tag.kind == ForgeTag.Kind.Prop && map.Props != null && k >= 0 && k < map.Props.Count)
                    return map.Props[k].When;
                if (_tag.kind == ForgeTag.Kind.Terrain && map.Terrain != null && k >= 0 && k < map.Terrain.Count)
                    return map.Terrain[k].When;
            }
            return When;
        }
        private ForgeTag _tag;
        /// <summary>
        /// The condition string that _groups was last parsed from.
        /// </summary>
        private string _parsedFrom;
        private bool Holds(string when)
        {
            // Parses again only when the string differs from the last one. A null condition with
            // the initial null _parsedFrom keeps the empty groups, which hold.
            if (when != _parsedFrom) { _parsedFrom = when; _groups = ParseAny(when); }
            return Eval(_groups);
        }

        /// <summary>Keine Reihe, oder eine Reihe, deren Merker alle zutreffen.</summary>
        private static bool Eval(List<List<Term>> groups)
        {
            // Example: 'flag:a & !flag:b | count:rad>=3' forms two groups. It holds if a is set
            // and b is not, or if rad#3 is set. Terms with a null Flag are skipped, so a group
            // made only of unreadable terms holds.
            if (groups.Count == 0) return true;
            foreach (var terms in groups)
            {
                bool hit = true;
                foreach (Term t in terms)
                    if (t.Flag != null && NpcManager.FlagOn(t.Flag) == t.Not) { hit = false; break; }
                if (hit) return true;
            }
            return false;
        }

        private void Hide()
        {
            _hidden = true;
            // Passing true also finds components on inactive children. forceRenderingOff leaves
            // each renderer's enabled flag as it was.
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
                if (!r.forceRenderingOff) { r.forceRenderingOff = true; _renderers.Add(r); }
            foreach (Collider c in GetComponentsInChildren<Collider>(true))
                if (c.enabled) { c.enabled = false; _colliders.Add(c); }
            foreach (Light l in GetComponentsInChildren<Light>(true))
                if (l.enabled) { l.enabled = false; _lights.Add(l); }
            // Only emitters and launch pads are paused; other behaviours on the object keep
            // running.
            foreach (ForgeEmitter e in GetComponentsInChildren<ForgeEmitter>(true))
                if (e.enabled) { e.enabled = false; _paused.Add(e); }
            foreach (ForgeLaunchPad lp in GetComponentsInChildren<ForgeLaunchPad>(true))
                if (lp.enabled) { lp.enabled = false; _paused.Add(lp); }
        }

        internal bool Hidden => _hidden;
        /// <summary>Was ausgeblendet wurde, wieder an · Was schon aus war, bleibt aus.</summary>
        private void Show()
        {
            _hidden = false;
            // The null checks cover components destroyed while hidden, and the lists are cleared
            // afterwards so the next Hide starts empty.
            foreach (Renderer r in _renderers) if (r != null) r.forceRenderingOff = false;
            foreach (Collider c in _colliders) if (c != null) c.enabled = true;
            foreach (Light l in _lights)       if (l != null) l.enabled = true;
            foreach (Behaviour b in _paused)   if (b != null) b.enabled = true;
            _renderers.Clear(); _colliders.Clear(); _lights.Clear(); _paused.Clear();
        }

        // --- Parsen ---------------------------------------------------------------------------

        /// <summary>Schreibweisen: <c>flag:name</c> · <c>!flag:name</c> · <c>count:name&gt;=n</c> ·
        /// mehrere mit <c>&amp;</c> ✓ <c>|</c> trennt Alternativen
        /// (<c>flag:a|flag:b</c> · <c>count:rad&gt;=3|flag:da</c>).</summary>
        internal readonly struct Term
        {
            internal readonly bool Not;
            internal readonly bool IsItem;   // eine item:-Bedingung, die nur ein Gespräch prüft
            /// <summary>
            /// Flag name to test, with counter stages written as name#k. Null marks a term that
            /// could not be read; an empty string comes from 'flag:' with no name.
            /// </summary>
            internal readonly string Flag;
            /// <summary>
            /// The term as written, including any '!', used in messages.
            /// </summary>
            internal readonly string Text;
            internal Term(bool not, string flag, bool isItem, string text)
            { Not = not; Flag = flag; IsItem = isItem; Text = text; }
        }

        /// <summary>Reihen, durch <c>|</c> getrennt; leere Reihen fallen weg.</summary>
        internal static List<List<Term>> ParseAny(string when)
        {
            var groups = new List<List<Term>>();
            if (string.IsNullOrWhiteSpace(when)) return groups;
            // '|' is split before '&', so '&' binds tighter: 'flag:a & flag:b | flag:c' means (a
            // and b) or c.
            foreach (string part in when.Split('|'))
            {
                List<Term> terms = ParseAnd(part);
                // Groups without terms are dropped, for example from 'flag:a|' or from a lone
                // count:rad>=0. If every group drops, the list is empty and Eval treats it as
                // holding.
                if (terms.Count > 0) groups.Add(terms);
            }
            return groups;
        }

        /// <summary>Alle Terme aller Reihen.</summary>
        internal static List<Term> Parse(string when)
        {
            // Flattening loses the grouping; the callers here only inspect single terms.
            return ParseAny(when).SelectMany(g => g).ToList();
        }

        /// <summary>Für Aufrufer, die nur wissen wollen, ob die Bedingung zutrifft (Büchse, Pad).
        /// Leer oder unbekannte Schreibweise gilt als erfüllt.</summary>
        internal static bool Check(string when)
        {
            if (string.IsNullOrWhiteSpace(when)) return true;
            // Only the parse is cached; Eval reads the current flags on every call.
            if (!CheckCache.TryGetValue(when, out var groups))
                CheckCache[when] = groups = ParseAny(when);
            return Eval(groups);
        }

        private static bool IsBareFlag(string body)
        {
            if (string.IsNullOrEmpty(body)) return false;
            // Only letters, digits, '_', '-' and '.' are allowed, so anything with a colon, such
            // as 'item:key' or an unreadable 'count:' term, is never taken as a bare flag.
            foreach (char c in body)
                if (!char.IsLetterOrDigit(c) && c != '_' && c != '-' && c != '.') return false;
            return true;
        }

        /// <summary>Wie <see cref="Check"/>, aber leer oder unbekannt gilt als nicht erfüllt.</summary>
        internal static bool CheckStrict(string when)
        {
            // Unlike Check, a group fails if any of its terms is unreadable, and a condition that
            // parses to no groups, such as '|', is false.
            if (string.IsNullOrWhiteSpace(when)) return false;
            if (!CheckCache.TryGetValue(when, out var groups))
                CheckCache[when] = groups = ParseAny(when);
            foreach (var terms in groups)
            {
                bool hit = terms.Count > 0;
                foreach (Term t in terms)
                    if (t.Flag == null || NpcManager.FlagOn(t.Flag) == t.Not) { hit = false; break; }
                if (hit) return true;
            }
            return false;
        }

        private static List<Term> ParseAnd(string when)
        {
            var terms = new List<Term>();
            if (string.IsNullOrWhiteSpace(when)) return terms;
            foreach (string raw in when.Split('&'))
            {
                // Parts are trimmed and empty ones skipped, so 'flag:a && flag:b' reads like
                // 'flag:a & flag:b'.
                string part = raw.Trim();
                if (part.Length == 0) continue;
                // A single leading '!' negates, and the text after it is trimmed again, so '!
                // flag:a' works too.
                bool not = part[0] == '!';
                string body = not ? part.Substring(1).Trim() : part;
                // Prefixes match regardless of case. 'flag:' alone yields an empty name, which
                // CheckMap reports. A count: term that CountTerms cannot read falls through, and
                // because it contains a colon it ends as an unreadable term.
                if (body.StartsWith("flag:", StringComparison.OrdinalIgnoreCase))
                    terms.Add(new Term(not, body.Substring(5).Trim(), false, part));
                else if (body.StartsWith("count:", StringComparison.OrdinalIgnoreCase) && CountTerms(body.Substring(6), not, part, terms))
                    continue;
                else if (IsBareFlag(body))
                    terms.Add(new Term(not, body, false, part));
                else
                    terms.Add(new Term(not, null, body.StartsWith("item:", StringComparison.OrdinalIgnoreCase), part));
            }
            return terms;
        }

        /// <summary>Der Merker „Zähler hat mindestens n erreicht“.</summary>
        internal static string CounterFlag(string name, int n) => name.Trim() + "#" + n;

        /// <summary>Eine Zählbedingung als Merker-Terme; false, wenn sie nicht lesbar ist.</summary>
        internal static bool CountTerms(string expr, bool not, string text, List<Term> terms)
        {
            // Each comparison becomes conditions on stage flags name#k, meaning 'the counter has
            // reached at least k'. For example, count:rad>3 requires rad#4 set, and count:rad<=3
            // requires rad#4 not set.
            if (!TryCount(expr, out string name, out string op, out int n)) return false;

            void AtLeast(int k, bool negate)
            {
                // 'At least 0' always holds. Nothing is added when it is required, and the
                // never-set flag is added when its negation is required, so count:rad<0 can never
                // hold.
                if (k <= 0)
                {
                    if (negate) terms.Add(new Term(false, Never, false, text));
                    return;
                }
                terms.Add(new Term(negate, CounterFlag(name, k), false, text));
            }

            switch (op)
            {
                case ">=": AtLeast(n, not);      break;
                case ">":  AtLeast(n + 1, not);  break;
                case "<":  AtLeast(n, !not);     break;
                case "<=": AtLeast(n + 1, !not); break;
                // For '=' and '==', count:rad=3 adds rad#3 set and rad#4 not set.
                default:
                    if (not) AtLeast(n, true);
                    else { AtLeast(n, false); AtLeast(n + 1, true); }
                    break;
            }
            return true;
        }

        internal static bool TryCount(string expr, out string name, out string op, out int n)
        {
            name = op = null;
            n = 0;
            if (string.IsNullOrWhiteSpace(expr)) return false;
            foreach (string candidate in CountOps)
            {
                int at = expr.IndexOf(candidate, StringComparison.Ordinal);
                // At least one character must come before the operator; an operator found only at
                // position 0 is passed over and later candidates are tried.
                if (at > 0)
                {
                    name = expr.Substring(0, at).Trim();
                    op = candidate == "==" ? "=" : candidate;
                    // Only the first operator found is used, and the remainder must parse as an
                    // int, which allows a leading sign. For example, 'rad >= 3' gives name 'rad',
                    // op '>=' and n 3.
                    return name.Length > 0 && int.TryParse(expr.Substring(at + candidate.Length).Trim(), out n);
                }
            }
            return false;
        }

        /// <summary>Der Stand eines Zählers: wie viele seiner Stufen-Merker gesetzt sind.</summary>
        internal static int CounterValue(string name, Func<string, bool> flagOn)
        {
            // Counts consecutive stages from 1 and stops at the first one not set, capped at
            // 10000. With rad#1 and rad#2 set and rad#3 not, the value is 2, even if rad#5 is set.
            int n = 0;
            while (n < 10000 && flagOn(CounterFlag(name, n + 1))) n++;
            return n;
        }

        internal static IEnumerable<string> FlagsIn(string when)
        {
            // Yields stage flags such as rad#3 and the never-set flag as they are, not counter
            // names.
            return Parse(when).Where(t => !string.IsNullOrEmpty(t.Flag)).Select(t => t.Flag);
        }

        /// <summary>Was die Karte setzen kann: <c>flag:name</c> und, für <c>add:name</c>, <c>name#*</c>.</summary>
        internal static HashSet<string> SetByDialogs(PeakMap map)
        {
            // The set ignores case, so IsSet also treats flags that differ only in case as set.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string action in MapActions(map))
            {
                string a = action?.Trim() ?? "";
                // A counter action adds the wildcard name#*, which IsSet matches against any stage
                // flag name#k; 'add:rad,2' gives rad#*.
                if (a.StartsWith("flag:", StringComparison.OrdinalIgnoreCase) && a.Substring(5).Trim().Length > 0)
                    set.Add(a.Substring(5).Trim());
                else if (a.StartsWith("add:", StringComparison.OrdinalIgnoreCase) && CounterArg(a.Substring(4), out string name, out _))
                    set.Add(name + "#*");
            }
            return set;
        }

        /// <summary>Alle Aktionen der Karte: Gespräche, Interaktionen, Zonen- und Wetter-Auslöser.</summary>
        internal static IEnumerable<string> MapActions(PeakMap map)
        {
            // Each level substitutes an empty list for null, and the iterator is lazy, so the map
            // is walked only as far as the caller enumerates.
            foreach (NpcTypeSpec type in map?.Npcs?.Types ?? new List<NpcTypeSpec>())
                foreach (DialogNodeSpec node in type?.Dialog?.Nodes ?? new List<DialogNodeSpec>())
                    foreach (DialogOptionSpec option in node?.Options ?? new List<DialogOptionSpec>())
                        foreach (string action in option?.Actions ?? new List<string>())
                            yield return action;

            foreach (PropSpec prop in map?.Props ?? new List<PropSpec>())
                foreach (string action in prop?.Interact?.Actions ?? new List<string>())
                    yield return action;

            // Only effects whose Kind is exactly 'trigger' contribute, compared case-sensitively.
            foreach (HazardSpec hazard in map?.Hazards ?? new List<HazardSpec>())
                foreach (EffectSpec effect in hazard?.Effects ?? new List<EffectSpec>())
                    if (effect?.Kind == "trigger")
                        foreach (string action in effect.Actions ?? new List<string>())
                            yield return action;

            foreach (ScatterSpec scatter in map?.Scatters ?? new List<ScatterSpec>())
                foreach (EffectSpec effect in scatter?.Weather?.Effects ?? new List<EffectSpec>())
                    if (effect?.Kind == "trigger")
                        foreach (string action in effect.Actions ?? new List<string>())
                            yield return action;
        }

        /// <summary><c>name</c> oder <c>name,schritt</c>; der Schritt ist mindestens 1.</summary>
        internal static bool CounterArg(string arg, out string name, out int step)
        {
            step = 1;
            name = (arg ?? "").Trim();
            int comma = name.IndexOf(',');
            // The comma must follow at least one character; a leading comma stays part of the
            // name.
            if (comma > 0)
            {
                // An unparseable step makes TryParse output 0, which the minimum raises to 1.
                // 'rad' and 'rad,x' both give step 1, and 'rad,3' gives 3.
                int.TryParse(name.Substring(comma + 1).Trim(), out step);
                name = name.Substring(0, comma).Trim();
            }
            if (step < 1) step = 1;
            return name.Length > 0;
        }

        internal static HashSet<string> FlagsSetByMap(PeakMap map) => SetByDialogs(map);

        internal static bool IsSet(HashSet<string> set, string flag)
        {
            if (set.Contains(flag)) return true;
            int hash = flag.LastIndexOf('#');
            // Splits at the last '#': 'rad#3' counts as set if either 'rad#3' or 'rad#*' is in the
            // set.
            return hash > 0 && set.Contains(flag.Substring(0, hash) + "#*");
        }

        /// <summary>Ob die Karte Merker überhaupt setzt oder abfragt.</summary>
        internal static bool MapUsesFlags(PeakMap map)
        {
            if (map == null) return false;
            // A scenario-engine map always counts. Otherwise the first hit returns true: a prop
            // with an interaction, a when or a flag clock; terrain with a when or a flag clock; a
            // trigger effect; a launch effect with an if; or a unit with a flag clock.
            if (map.Game != null && map.Game.Engine == "scenario") return true;

            foreach (PropSpec p in map.Props ?? new List<PropSpec>())
                if (p != null && (p.Interact != null || !string.IsNullOrWhiteSpace(p.When) || ForgeMotion.FlagClock(p.Motion?.Clock, out _)))
                    return true;

            foreach (TerrainSpec t in map.Terrain ?? new List<TerrainSpec>())
                if (t != null && (!string.IsNullOrWhiteSpace(t.When) || ForgeMotion.FlagClock(t.Motion?.Clock, out _)))
                    return true;

            foreach (HazardSpec h in map.Hazards ?? new List<HazardSpec>())
                foreach (EffectSpec e in h?.Effects ?? new List<EffectSpec>())
                    if (e?.Kind == "trigger" || (e?.Kind == "launch" && !string.IsNullOrWhiteSpace(e.If)))
                        return true;

            foreach (ScatterSpec s in map.Scatters ?? new List<ScatterSpec>())
                foreach (EffectSpec e in s?.Weather?.Effects ?? new List<EffectSpec>())
                    if (e?.Kind == "trigger")
                        return true;

            if (map.Units != null)
                foreach (KeyValuePair<string, UnitSpec> unit in map.Units)
                    if (ForgeMotion.FlagClock(unit.Value?.Motion?.Clock, out _))
                        return true;

            return false;
        }

        /// <summary>Probleme der Merker-Bedingungen einer Karte; null, wenn sie keine verwendet.</summary>
        internal static List<string> CheckMap(PeakMap map)
        {
            if (map == null) return null;
            // Flags that any map action can set; every flag a condition or motion clock reads is
            // looked up here.
            HashSet<string> set = SetByDialogs(map);
            var problems = new List<string>();
            // Set only when a when, if or flag clock is actually checked, so a map whose flag use
            // consists only of actions returns null.
            bool used = false;

            void CheckWhen(string place, string when, string field = "when")
            {
                if (string.IsNullOrWhiteSpace(when)) return;
                used = true;
                foreach (Term t in Parse(when))
                {
                    if (t.Flag == null)
                    {
                        // Item terms under the field 'if' are not reported; item terms elsewhere,
                        // and every other unreadable term, are.
                        if (!t.IsItem || field != "if")
                            problems.Add(t.IsItem
                                ? $"{place}: {field} „{t.Text}“ – Gegenstände prüft nur ein Gespräch, hier gilt es immer als erfüllt"
                                : $"{place}: {field} „{t.Text}“ unbekannt (flag:name, !flag:name, count:name>=n, mit & bzw. | verbunden)");
                    }
                    else if (t.Flag.Length == 0)
                        problems.Add($"{place}: {field} „{t.Text}“ ohne Merker-Namen");
                    else if (t.Flag == Never)
                        problems.Add($"{place}: {field} „{t.Text}“ gilt nie");
                    else if (!IsSet(set, t.Flag))
                        problems.Add(t.Flag.Contains('#')
                            ? $"{place}: {field} „{t.Text}“ – nichts auf der Karte zählt „{t.Flag.Substring(0, t.Flag.LastIndexOf('#'))}“ hoch (Aktion add:…)"
                            : $"{place}: {field} „{t.Text}“ – nichts auf der Karte setzt „{t.Flag}“ (Aktion flag:{t.Flag} in Gespräch, Interaktion oder Zonen-Auslöser)");
                }
            }

            void CheckMotion(string place, MotionSpec motion)
            {
                // Only motions whose clock ForgeMotion reads as a flag clock are checked here.
                if (motion == null || !ForgeMotion.FlagClock(motion.Clock, out string flag)) return;
                used = true;
                if (flag.Length == 0)
                {
                    problems.Add($"{place}: motion.clock „flag:“ ohne Merker-Namen – die Bewegung bleibt in der Grundstellung");
                    return;
                }
                if (!IsSet(set, flag))
                    problems.Add($"{place}: motion.clock „{motion.Clock}“ – nichts auf der Karte setzt „{flag}“, die Bewegung bleibt in der Grundstellung");
            }

            // Messages name terrain by index and id and props by index and prefab, pointing at the
            // entry in the map lists.
            for (int i = 0; i < (map.Terrain?.Count ?? 0); i++)
            {
                TerrainSpec t = map.Terrain[i];
                if (t == null) continue;
                CheckWhen(string.Format("terrain[{0}] '{1}'", i, t.Id), t.When, "when");
                CheckMotion(string.Format("terrain[{0}] '{1}'", i, t.Id), t.Motion);
            }

            for (int i = 0; i < (map.Props?.Count ?? 0); i++)
            {
                PropSpec p = map.Props[i];
                if (p == null) continue;
                string place = string.Format("props[{0}] '{1}'", i, p.Prefab);
                // A prop whose prefab is an NPC spawn point gets a problem for any when instead of
                // term checks, while its motion is still checked.
                if (!string.IsNullOrWhiteSpace(p.When) && NpcCatalog.Is(p.Prefab))
                {
                    used = true;
                    problems.Add(place + ": when gilt nicht für NPC-Spawnpunkte");
                }
                else
                    CheckWhen(place, p.When, "when");
                CheckMotion(place, p.Motion);
            }

            if (map.Units != null)
                foreach (KeyValuePair<string, UnitSpec> unit in map.Units)
                    CheckMotion("units['" + unit.Key + "']", unit.Value?.Motion);

            // Among hazard effects, only launch effects are checked, with their if reported under
            // the field name 'if'.
            for (int i = 0; i < (map.Hazards?.Count ?? 0); i++)
                foreach (EffectSpec e in map.Hazards[i]?.Effects ?? new List<EffectSpec>())
                    if (e?.Kind == "launch")
                        CheckWhen(string.Format("hazards[{0}] Abschusszone", i), e.If, "if");

            // Null means no checked condition was found; an empty list means conditions exist and
            // none had a problem.
            return used ? problems : null;
        }
    }
}
