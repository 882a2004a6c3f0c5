/*
 * Translates an English string to Chinese by first looking it up in _exact, then matching it
 * against the "{}" templates in _patterns. Results are memoized in _cache under _gate. Build
 * lazily compiles each template into a strict and a loose anchored regex, along with literal head
 * and tail prefilters. Match tries every strict regex in row order, then the permitted loose ones,
 * and returns the first hit. Fill copies that hit's captures into the Chinese template's "{}"
 * slots, left to right.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace LorviNex
{
    internal static partial class LocZh
    {
        private static Regex[] _rx;
        private static Regex[] _rxLoose;
        private static bool[] _looseOk;     // 只有模板含字母、数字、空格以外的字符才会用 _rxLoose
        private static string[] _head;      // 模板第一个占位符之前的字面 —— 匹配前的廉价预筛
        private static string[] _tail;      // 最后一个占位符之后的字面
        private static readonly Dictionary<string, string> _exact;
        private static readonly string[,] _patterns;
        /// <summary>
        /// Maps input to result; an empty string records a known miss, so failed lookups are not
        /// recomputed.
        /// </summary>
        private static readonly Dictionary<string, string> _cache = new();
        private static readonly object _gate = new();

        internal static bool TryGet(string en, out string zh)
        {
            zh = null;
            if (string.IsNullOrEmpty(en))
                return false;
            lock (_gate)
            {
                // A cached miss returns false with zh set to the empty string, not null.
                if (_cache.TryGetValue(en, out zh))
                    return zh.Length != 0;
            }
            // Computed outside the lock, so concurrent callers may compute the same entry twice
            // before one stores it.
            if (!_exact.TryGetValue(en, out zh))
                zh = Match(en);
            lock (_gate)
            {
                // Once 20000 entries exist, the whole cache is dropped rather than individual
                // entries being evicted.
                if (_cache.Count >= 20000)
                    _cache.Clear();
                _cache[en] = zh ?? string.Empty;
            }
            return !string.IsNullOrEmpty(zh);
        }

        private static string Match(string en)
        {
            // Strings shorter than two characters never go through template matching.
            if (en.Length < 2)
                return null;
            Build();
            for (int i = 0; i < _rx.Length; i++)
            {
                if (Fits(en, i))
                {
                    Match m = _rx[i].Match(en);
                    if (m.Success)
                        return Fill(_patterns[i, 1], m.Groups);
                }
            }
            // The loose pass only runs after every strict regex fails, so a strict hit on a later
            // row beats a loose hit on an earlier one.
            for (int i = 0; i < _rx.Length; i++)
            {
                if (_looseOk[i] && Fits(en, i))
                {
                    Match m = _rxLoose[i].Match(en);
                    if (m.Success)
                        return Fill(_patterns[i, 1], m.Groups);
                }
            }
            return null;
        }

        private static bool Fits(string en, int i)
        {
            string head = _head[i];
            string tail = _tail[i];
            // The length check rejects overlapping literals: head "ab" and tail "ba" both fit
            // "aba", but 3 < 4.
            return en.Length >= head.Length + tail.Length
                && en.StartsWith(head, StringComparison.Ordinal)
                && en.EndsWith(tail, StringComparison.Ordinal);
        }

        private static void Build()
        {
            // Not locked; _rx is published last with Volatile.Write, so a reader that sees it
            // non-null also sees the other arrays.
            if (_rx != null)
                return;
            int count = _patterns.GetLength(0);
            var strict = new Regex[count];
            var loose = new Regex[count];
            var looseOk = new bool[count];
            var heads = new string[count];
            var tails = new string[count];
            for (int i = 0; i < count; i++)
            {
                string src = _patterns[i, 0];
                // "Hit {} for {}" splits into ["Hit ", " for ", ""], giving the strict regex ^Hit
                // (.*?) for ([^ ]{1,48})$.
                string[] parts = src.Split(new[] { "{}" }, StringSplitOptions.None);
                var sbStrict = new StringBuilder("^");
                var sbLoose = new StringBuilder("^");
                for (int p = 0; p < parts.Length; p++)
                {
                    // 模板以占位符结尾时,最后一个变量不能为空
                    bool last = p == parts.Length - 1 && parts[parts.Length - 1].Length == 0;
                    if (p > 0)
                    {
                        sbStrict.Append(last ? "([^ ]{1,48})" : "(.*?)");
                        sbLoose.Append(last ? "(.{1,80})" : "(.*?)");
                    }
                    sbStrict.Append(Regex.Escape(parts[p]));
                    sbLoose.Append(Regex.Escape(parts[p]));
                }
                heads[i] = parts[0];
                // A template without "{}" yields one part, so the head is the whole text and the
                // tail is empty.
                tails[i] = parts.Length > 1 ? parts[parts.Length - 1] : "";
                sbStrict.Append('$');
                sbLoose.Append('$');
                strict[i] = new Regex(sbStrict.ToString(), RegexOptions.Singleline);
                loose[i] = new Regex(sbLoose.ToString(), RegexOptions.Singleline);
                // Loose matching is allowed only if the template, minus placeholders, has a
                // character other than an ASCII letter, digit or space.
                looseOk[i] = Loose(src);
            }
            _rxLoose = loose;
            _looseOk = looseOk;
            _head = heads;
            _tail = tails;
            Volatile.Write(ref _rx, strict);
        }

        private static bool Loose(string src)
        {
            src = src.Replace("{}", "");
            for (int i = 0; i < src.Length; i++)
            {
                char ch = src[i];
                if ((ch < 'a' || ch > 'z') && (ch < 'A' || ch > 'Z') && (ch < '0' || ch > '9') && ch != ' ')
                    return true;
            }
            return false;
        }

        private static string Fill(string zh, GroupCollection groups)
        {
            var sb = new StringBuilder();
            // Group 0 is the whole match, so captures start at 1 and are consumed strictly in
            // order.
            int group = 1;
            int i = 0;
            while (i < zh.Length)
            {
                if (i + 1 < zh.Length && zh[i] == '{' && zh[i + 1] == '}')
                {
                    // Slots beyond the captured groups stay as a literal "{}".
                    sb.Append(group < groups.Count ? groups[group].Value : "{}");
                    group++;
                    i += 2;
                }
                else
                {
                    sb.Append(zh[i]);
                    i++;
                }
            }
            return sb.ToString();
        }
    }
}
