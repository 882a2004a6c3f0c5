using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using LorviNex.Net;

namespace LorviNex.Teams
{
    using Player = Photon.Realtime.Player;

    /// <summary>Wer gerade einen Schlag führt — der gemeinsame Kontext der Teamregeln.
    ///
    /// Ein Stapel aus Angreifer und Herkunftspfad, gültig nur im Frame, in dem er gefüllt wurde.
    /// Reste aus einem früheren Frame werden gemeldet und verworfen, damit kein folgender Schlag
    /// einen alten Angreifer erbt.</summary>
    internal static class TeamScope
    {
        /// <summary>
        /// Deeper pushes are not stored but still counted, so each Pop still matches its Push.
        /// Readers then see the deepest stored entry.
        /// </summary>
        private const int Capacity = 32;   // mehr Schachtelung als je ein Schlag hält
        private static int _depth;
        private static bool _active;
        private static readonly Character[] Attackers = new Character[Capacity];
        private static readonly string[] Paths = new string[Capacity];
        private static int _frame = -1;
        private static int _activeFrame = -1;
        private static readonly Dictionary<string, int> WarnCounts = new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>Die Tiefe des Stapels, wenn gerade ein Schlag geprüft wird; außerhalb null.
        /// Ein Rest aus einem früheren Frame wird beim Zugriff verworfen.</summary>
        internal static int Depth
        {
            get
            {
                if (_depth == 0) return 0;
                // A non-empty stack from an earlier frame is cleared here and read as empty, so no
                // later hit inherits an old attacker.
                if (_frame != Time.frameCount)
                {
                    Leaked("Zugriff in einem späteren Frame");
                    return 0;    // Rest aus einem früheren Frame: gilt als leer
                }
                return _depth;
            }
        }

        /// <summary>Wer den gerade geprüften Schlag führt; null außerhalb.</summary>
        internal static Character Attacker
        {
            get
            {
                int depth = Depth;
                if (depth == 0) return null;
                // Beyond capacity this reads the last stored slot, 31.
                Character c = Attackers[Math.Min(depth, Capacity) - 1];
                // Unity's overloaded == treats a destroyed Character as null. The conditional
                // hands callers a plain null reference in that case.
                return c != null ? c : null; // null, nicht der Tote
            }
        }

        /// <summary>Der Herkunftspfad des gerade geprüften Schlags; leer außerhalb.</summary>
        internal static string Path { get { int depth = Depth; return depth > 0 ? Paths[Math.Min(depth, Capacity) - 1] ?? "" : ""; } }

        /// <summary>Auf die Säule legen.</summary>
        internal static void Push(Character attacker, string path)
        {
            int frame = Time.frameCount;
            // A leftover from an earlier frame is cleared first, so this push starts a fresh
            // stack.
            if (_depth > 0 && _frame != frame) Leaked("Push");   // von einem früheren Frame (LateUpdate kam nie)
            // Only the first push stamps the frame; nested pushes in the same frame keep it.
            if (_depth == 0) _frame = frame;
            // The warning fires only for the push that reaches exactly Capacity, and WarnLimited
            // throttles repeats.
            if (_depth < Capacity) { Attackers[_depth] = attacker; Paths[_depth] = path ?? ""; }
            else if (_depth == Capacity) WarnLimited("tiefe", $"Angreifer-Kontext tiefer als {Capacity} verschachtelt – weitere Ebenen werden nur gezählt.");
            _depth++;
        }

        internal static void Pop()
        {
            // An unmatched Pop leaves the depth at zero instead of going negative.
            if (_depth <= 0) { _depth = 0; WarnLimited("pop", "Angreifer-Kontext: Pop ohne passenden Push – ignoriert."); return; }  // nicht still
            _depth--;
            // The slot is cleared so the array holds no reference to a past attacker. Slots beyond
            // capacity were never written.
            if (_depth < Capacity) { Attackers[_depth] = null; Paths[_depth] = null; }
        }

        /// <summary>Räumt auf, wenn am Frame-Ende noch Reste auf der Säule liegen.</summary>
        internal static void ResetIfLeaked()
        {
            // One LateUpdate call cleans both the attacker stack and the sender stack.
            if (_depth > 0) Leaked("LateUpdate");
            RpcContext.ResetIfLeaked();
        }

        /// <summary>Wer ein geworfenes Ding gestoßen hat: zuerst der Haltende, sonst der letzte
        /// Werfer, solange der Wurf nicht älter als `maxAge` ist.</summary>
        internal static Character OfItem(Item item, float maxAge)
        {
            if (item == null) return null;
            Character c = item.trueHolderCharacter;
            if (c != null) return c;
            c = item.holderCharacter;
            if (c != null) return c;
            c = item.lastThrownCharacter;
            // Time.time is scaled game time, and a maxAge of zero or less never returns the
            // thrower. Holders win over the thrower regardless of age.
            if (c != null && Time.time - item.lastThrownTime < maxAge) return c;
            return null;
        }

        /// <summary>Ob gerade Teams gelten (frame-gecacht).</summary>
        internal static bool TeamsActive
        {
            get
            {
                int frame = Time.frameCount;
                // TeamRules.Active is read at most once per frame. If it throws, teams count as
                // inactive until the next frame.
                if (frame != _activeFrame)
                {
                    _activeFrame = frame;
                    try { _active = TeamRules.Active; }
                    catch (Exception e) { _active = false; WarnLimited("active", "TeamRules.Active warf " + e.GetType().Name + ": " + e.Message + " – Teamlogik gilt als aus."); }
                }
                return _active;
            }
        }

        /// <summary>Der Spielkörper des Spielers: zuerst über den PlayerHandler, sonst über die
        /// Liste aller Charaktere nach dem Besitzer.</summary>
        internal static Character CharacterOf(Player player)
        {
            if (player == null) return null;
            // If the PlayerHandler lookup throws, the owner search below runs instead.
            try
            {
                Character viaHand = PlayerHandler.GetPlayerCharacter(player);
                if (viaHand != null) return viaHand;
            }
            catch (Exception) { }
            List<Character> all = Character.AllCharacters;
            if (all == null) return null;
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                // Bots and characters without a PhotonView are skipped. The first match on owner
                // actor number wins.
                if (c == null || c.isBot) continue;
                if (c.view == null) continue;
                if (c.view.OwnerActorNr == player.ActorNumber) return c;
            }
            return null;
        }

        /// <summary>Sprechname eines Angreifers (für das Log).</summary>
        internal static string Who(Character c)
        {
            if (c == null) return "-";
            string name = c.characterName;
            // Falls back to the GameObject name when the character name is empty.
            return string.IsNullOrEmpty(name) ? c.name : name;
        }

        /// <summary>Eine Meldung je Schlüssel, mit Zähler — die ersten drei, dann jede 500.</summary>
        internal static void WarnLimited(string key, string message)
        {
            int count;
            WarnCounts.TryGetValue(key, out count);
            count++;
            WarnCounts[key] = count;
            // Logs counts 1, 2, 3, 500, 1000 and so on for each key. The counts are static and
            // never reset.
            if (count <= 3 || count % 500 == 0)
                Plugin.Log?.LogWarning("[Forge/Teams] " + message + (count > 1 ? $" ({count}×)" : ""));
        }

        /// <summary>Ein Kontext, der nicht abgebaut wurde, wird gemeldet und geleert, bevor der
        /// nächste Schlag seinen Angreifer erben könnte.</summary>
        private static void Leaked(string where)
        {
            // The index is clamped to 0..31: depth 0 reads slot 0, and depth 40 reads slot 31.
            string path = Paths[Math.Min(Math.Max(_depth, 1), Capacity) - 1] ?? "";
            WarnLimited("leck", $"Angreifer-Kontext nicht abgebaut ({where}, Tiefe {_depth}, oben \"{path}\") – zurückgesetzt.");
            Array.Clear(Attackers, 0, Capacity);
            Array.Clear(Paths, 0, Capacity);
            _depth = 0;
            // Back to -1 so the next Push stamps a new frame.
            _frame = -1;
        }
    }

    /// <summary>Der Absender des gerade eingehenden RPC, als Stapel je Frame. Außerhalb einer
    /// Zustellung ist die Säule leer.</summary>
    internal static class RpcContext
    {
        /// <summary>
        /// Beyond 16, senders are counted but not stored and no warning is given. Sender then
        /// returns slot 15.
        /// </summary>
        private const int Capacity = 16;   // mehr Schachtelung als je ein RPC hält
        private static int _depth;
        private static readonly Player[] Senders = new Player[Capacity];
        private static int _frame = -1;

        /// <summary>Wer die gerade zugestellte Interaktion gesendet hat; null außerhalb.
        /// Ein Rest aus einem früheren Frame wird beim Zugriff verworfen.</summary>
        internal static Player Sender
        {
            get
            {
                if (_depth == 0) return null;
                if (_frame != Time.frameCount)
                {
                    Leaked("Zugriff in einem späteren Frame");
                    return null;    // Rest aus einem früheren Frame: gilt als leer
                }
                return Senders[Math.Min(_depth, Capacity) - 1];
            }
        }

        /// <summary>
        /// Null outside a delivery, since CharacterOf returns null for a null player.
        /// </summary>
        internal static Character SenderCharacter { get { return TeamScope.CharacterOf(Sender); } }

        internal static void Push(Player sender)
        {
            int frame = Time.frameCount;
            if (_depth > 0 && _frame != frame) Leaked("Push");   // von einem früheren Frame: nie Pop bekommen
            if (_depth == 0) _frame = frame;
            if (_depth < Capacity) Senders[_depth] = sender;
            _depth++;
        }

        internal static void Pop()
        {
            // The same zero clamp as in TeamScope.Pop.
            if (_depth <= 0) { _depth = 0; TeamScope.WarnLimited("rpc-pop", "RPC-Absender: Pop ohne passenden Push – ignoriert."); return; }  // nicht still
            _depth--;
            if (_depth < Capacity) Senders[_depth] = null;
        }

        /// <summary>Räumt auf, wenn am Frame-Ende noch Reste auf der Säule liegen.</summary>
        internal static void ResetIfLeaked()
        {
            if (_depth > 0) Leaked("LateUpdate");
        }

        private static void Leaked(string where)
        {
            TeamScope.WarnLimited("rpc-leck", $"RPC-Absender nicht abgebaut ({where}, Tiefe {_depth}) – zurückgesetzt.");
            Array.Clear(Senders, 0, Capacity);
            _depth = 0;
            _frame = -1;
        }
    }
}
