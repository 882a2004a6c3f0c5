/*
 * Records where a prop came from (kind, creator, tool, source, license and an optional free-text
 * credit) and turns loose input into canonical values. NormKind folds German and English kind
 * aliases into four fixed kinds, and NormLicense folds license wording into catalog keys or a
 * compact "CC BY… version" form. Missing, Complete and CreditLine read those normalized values to
 * decide what the UI still has to ask for and what the credits show. FromJson and Merge accept
 * several alias keys. Detect fills one instance from a model's glTF asset block and nearby readme
 * or license files, only ever filling blanks after the model pass, and returns a normalized copy
 * or null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LorviNex.Airport
{
    /// <summary>
    /// Provenance of a prop: who made it, with which tool, under what license.
    /// </summary>
    internal sealed class AssetOrigin
    {
        /// <summary>
        /// Canonical kinds; NormKind maps every recognized alias to one of these four, and the
        /// empty string means the kind is unknown.
        /// </summary>
        internal const string Self = "self", Ai = "ai", Download = "download", Game = "game";

        /// <summary>
        /// Catalog key for the license that only permits use in maps for the game; NormLicense also
        /// maps the German and English phrases for it to this key.
        /// </summary>
        internal const string PeakMaps = "peak-maps";

        /// <summary>
        /// May hold a raw alias when set directly, so readers such as Missing, KindText and ToJson
        /// pass it through NormKind first.
        /// </summary>
        [JsonProperty("kind")] public string Kind = "";
        [JsonProperty("creator")] public string Creator = "";
        [JsonProperty("tool")] public string Tool = "";
        [JsonProperty("source")] public string Source = "";
        /// <summary>
        /// Either a catalog key from Licenses or free text; LicenseOf normalizes before looking it
        /// up.
        /// </summary>
        [JsonProperty("license")] public string License = "";
        /// <summary>Free text for the credits line; empty → derived from the other fields.</summary>
        [JsonProperty("credit")] public string Credit = "";

        /// <summary>
        /// Only the kinds an author can choose; Game is left out and is set through ForGame.
        /// </summary>
        internal static readonly string[] Kinds = { Self, Ai, Download };

        /// <summary>Game props.</summary>
        internal static AssetOrigin ForGame()
        {
            // Missing returns an empty list for the Game kind, so these props count as complete.
            // The license text matches no catalog entry, so LicenseText shows it as written.
            return new AssetOrigin
            {
                Kind = Game,
                Creator = "Aggro Crab & Landfall",
                Source = "PEAK",
                License = "Spiel-Asset (nur in PEAK)",
            };
        }

        /// <summary>
        /// Shallow copy; every field is a string, so assigning fields on the copy leaves the
        /// original unchanged.
        /// </summary>
        internal AssetOrigin Clone() { return (AssetOrigin)MemberwiseClone(); }

        internal bool Empty
        {
            get
            {
                // Credit is not checked, so an origin that only has a credit text still counts as
                // Empty.
                return string.IsNullOrWhiteSpace(Kind) && string.IsNullOrWhiteSpace(Creator)
                       && string.IsNullOrWhiteSpace(Tool) && string.IsNullOrWhiteSpace(Source)
                       && string.IsNullOrWhiteSpace(License);
            }
        }

        /// <summary>What is still missing before this asset's origin is complete.</summary>
        internal List<string> Missing()
        {
            var miss = new List<string>();
            string kind = NormKind(Kind);
            if (kind == Game) return miss;
            // Required fields depend on the kind, so an unknown kind yields just this one entry.
            // Example: Kind "foo" normalizes to "" and the list is ["type of origin"].
            if (kind.Length == 0) { miss.Add(Loc.Tr("Art der Herkunft", "type of origin")); return miss; }
            if (kind == Ai && Blank(Tool)) miss.Add(Loc.Tr("KI-Werkzeug", "AI tool"));
            // The creator's label depends on the kind. Example: a download with empty Creator,
            // Source and License gives [author, source, license], in that order.
            if (Blank(Creator)) miss.Add(kind == Self ? Loc.Tr("Designer", "designer")
                                         : kind == Ai ? Loc.Tr("erstellt von", "created by")
                                         : Loc.Tr("Autor", "author"));
            if (kind == Download && Blank(Source)) miss.Add(Loc.Tr("Quelle", "source"));
            if (Blank(License)) miss.Add(Loc.Tr("Lizenz", "license"));
            return miss;
        }

        /// <summary>
        /// Rebuilds the Missing list on every read.
        /// </summary>
        internal bool Complete { get { return Missing().Count == 0; } }

        static bool Blank(string s) { return string.IsNullOrWhiteSpace(s); }

        /// <summary>
        /// Returns a cleaned copy and leaves this instance as it is; null fields come back as "".
        /// </summary>
        internal AssetOrigin Normalized()
        {
            AssetOrigin o = Clone();
            o.Kind = NormKind(o.Kind);
            o.Creator = (o.Creator ?? "").Trim();
            o.Tool = (o.Tool ?? "").Trim();
            o.Source = (o.Source ?? "").Trim();
            // Catalog-like wording becomes a catalog key, while unknown license text is kept, only
            // trimmed.
            o.License = NormLicense(o.License);
            o.Credit = (o.Credit ?? "").Trim();
            return o;
        }

        /// <summary>
        /// Canonical values return at once without trimming. Anything else is trimmed and
        /// lowercased before alias matching, and an unrecognized value gives "". Example: " KI "
        /// becomes "ki" and maps to Ai.
        /// </summary>
        internal static string NormKind(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            if (s == Self || s == Ai || s == Download || s == Game) return s;
            switch (s.Trim().ToLowerInvariant())
            {
                case Game: case "spiel": return Game;
                case Self: case "made": case "eigen": case "selbst": case "own":
                case "eigenes": case "selbst gebaut": case "designer": return Self;
                case Ai: case "ki": case "generated": case "ki-generiert": case "ai-generated": return Ai;
                case "web": case "website": case Download: case "internet": case "downloaded": case "heruntergeladen":
                    return Download;
                default: return "";
            }
        }

        /// <summary>
        /// Gives the current-language label for the three selectable kinds; any other kind,
        /// including an empty one, gets the "not specified" label.
        /// </summary>
        internal static string KindText(string kind)
        {
            switch (NormKind(kind))
            {
                case Self: return Loc.Tr("Selbst gebaut", "Self-made");
                case Ai: return Loc.Tr("KI-generiert", "AI-generated");
                case Download: return Loc.Tr("Heruntergeladen", "Downloaded");
                default: return Loc.Tr("Ohne Angabe", "Not specified");
            }
        }

        // ===================================================================== licenses

        internal sealed class LicenseInfo
        {
            /// <summary>
            /// Key is the canonical value stored in License; Url is empty for the game-maps entry.
            /// </summary>
            internal string Key, De, En, Url, HintDe, HintEn;
            internal bool Attribution;
            /// <summary>
            /// Label and Hint pick the German or English text according to Loc.En at each read.
            /// </summary>
            internal string Label { get { return Loc.En ? En : De; } }
            internal string Hint { get { return Loc.En ? HintEn : HintDe; } }
        }

        /// <summary>Known licenses with a link to the text and a plain-language hint - so
        /// nobody has to look one up just to decide what is allowed.</summary>
        internal static readonly LicenseInfo[] Licenses =
        {
            new LicenseInfo { Key = "CC0-1.0", De = "CC0 (gemeinfrei)", En = "CC0 (public domain)",
                Url = "https://creativecommons.org/publicdomain/zero/1.0/", Attribution = false,
                HintDe = "Frei nutzbar, Namensnennung nicht nötig (steht trotzdem in den Credits).",
                HintEn = "Free to use, no credit required (it still goes into the credits)." },
            new LicenseInfo { Key = "CC-BY-4.0", De = "CC BY 4.0", En = "CC BY 4.0",
                Url = "https://creativecommons.org/licenses/by/4.0/", Attribution = true,
                HintDe = "Namensnennung Pflicht – sie steht automatisch in den Credits.",
                HintEn = "Credit required – it goes into the credits automatically." },
            new LicenseInfo { Key = "CC-BY-SA-4.0", De = "CC BY-SA 4.0", En = "CC BY-SA 4.0",
                Url = "https://creativecommons.org/licenses/by-sa/4.0/", Attribution = true,
                HintDe = "Namensnennung Pflicht, Änderungen nur unter derselben Lizenz weitergeben.",
                HintEn = "Credit required, share changes under the same license only." },
            new LicenseInfo { Key = "CC-BY-NC-4.0", De = "CC BY-NC 4.0", En = "CC BY-NC 4.0",
                Url = "https://creativecommons.org/licenses/by-nc/4.0/", Attribution = true,
                HintDe = "Namensnennung Pflicht, nur nicht-kommerziell.",
                HintEn = "Credit required, non-commercial use only." },
            new LicenseInfo { Key = PeakMaps, De = "Frei für PEAK-Karten", En = "Free for PEAK maps",
                Url = "", Attribution = false,
                HintDe = "Der Urheber erlaubt die Nutzung in PEAK-Karten und im Mod.",
                HintEn = "The author allows use in PEAK maps and the mod." },
        };

        /// <summary>
        /// These patterns run on the lowercased, padded string that NormLicense builds, so they
        /// need no IgnoreCase.
        /// </summary>
        static readonly Regex Cc0Rx = new Regex(@"\bcc[- ]?0\b");
        static readonly Regex CcByRx = new Regex(@"\bcc[- ]by\b");
        /// <summary>
        /// Catches long forms such as "attribution-sharealike" or "attribution 4.0".
        /// </summary>
        static readonly Regex AttribRx = new Regex(@"\battribution[- ](noncommercial|sharealike|noderiv|\d\.\d)");
        static readonly Regex NcRx = new Regex(@"\bby[- ]nc\b|\bnc[- ]");
        /// <summary>
        /// Whole-word match, so "sa" inside longer words does not mark share-alike.
        /// </summary>
        static readonly Regex SaRx = new Regex(@"\bsa\b");
        static readonly Regex NdRx = new Regex(@"\bnd\b");

        /// <summary>
        /// Null for custom licenses that do not normalize to a catalog key.
        /// </summary>
        internal LicenseInfo LicenseOf
        {
            get
            {
                // Normalizing first lets loose wording such as "cc by 4.0" find the CC-BY-4.0
                // entry.
                string want = NormLicense(License);
                foreach (LicenseInfo l in Licenses)
                    if (string.Equals(l.Key, want, StringComparison.OrdinalIgnoreCase)) return l;
                return null;
            }
        }

        /// <summary>What to show for the license: the catalog label for a known license,
        /// otherwise the license as it was written.</summary>
        internal string LicenseText
        {
            // A catalog license shows its label in the current language; anything else shows the
            // stored text, trimmed.
            get { LicenseInfo li = LicenseOf; return li != null ? li.Label : (License ?? "").Trim(); }
        }

        /// <summary>Canonical catalog key for a license string, or the cleaned string itself
        /// when it matches nothing known (custom licenses stay verbatim).</summary>
        internal static string NormLicense(string s)
        {
            string raw = (s ?? "").Trim();
            if (raw.Length == 0) return "";
            // An exact key match ignores case and returns the catalog spelling.
            foreach (LicenseInfo l in Licenses)
                if (string.Equals(l.Key, raw, StringComparison.OrdinalIgnoreCase)) return l.Key;
            // Lowercases and turns underscores into hyphens so the patterns see uniform
            // separators. Example: "CC_BY_SA_4.0" becomes " cc-by-sa-4.0 ", which matches CcByRx
            // and SaRx and later returns CC-BY-SA-4.0.
            string low = " " + raw.ToLowerInvariant().Replace('_', '-') + " ";
            // Checked before the Creative Commons cases, so game-map wording always wins.
            if (low.Contains(PeakMaps) || low.Contains("frei für peak") || low.Contains("free for peak"))
                return PeakMaps;
            // CC0 is tested before the BY family because "creative commons zero" also contains
            // "creative commons".
            if (Cc0Rx.IsMatch(low) || low.Contains("creative commons zero")
                || low.Contains("public domain") || low.Contains("gemeinfrei"))
                return "CC0-1.0";
            // Any mention of "creative commons" counts as BY-like and goes through the variant
            // logic below.
            bool byLike = CcByRx.IsMatch(low) || low.Contains("creative commons") || AttribRx.IsMatch(low);
            if (!byLike) return raw;                 // unknown license: keep the author's wording
            bool nc = NcRx.IsMatch(low) || low.Contains("noncommercial") || low.Contains("non-commercial");
            bool sa = SaRx.IsMatch(low) || low.Contains("sharealike") || low.Contains("share-alike")
                      || low.Contains("share alike");
            bool nd = NdRx.IsMatch(low) || low.Contains("noderiv") || low.Contains("no-deriv");
            // The version is the first of 4.0, 3.0, 2.5 and 2.0 found in that order; with no
            // version it defaults to 4.0.
            string ver = low.Contains("4.0") ? "4.0" : low.Contains("3.0") ? "3.0"
                         : low.Contains("2.5") ? "2.5" : low.Contains("2.0") ? "2.0" : "4.0";
            // Only 4.0 licenses without ND map to catalog keys, and NC combined with SA falls
            // through. Example: "Attribution-NonCommercial-ShareAlike 4.0" sets nc and sa and
            // yields "CC BY-NC-SA 4.0".
            if (ver == "4.0" && !nd)
            {
                if (!nc) return sa ? "CC-BY-SA-4.0" : "CC-BY-4.0";
                if (!sa) return "CC-BY-NC-4.0";
            }
            // Builds a non-catalog form. Example: "cc by-nd 3.0" sets only nd, finds version 3.0
            // and returns "CC BY-ND 3.0".
            return "CC BY" + (nc ? "-NC" : "") + (sa ? "-SA" : "") + (nd ? "-ND" : "") + " " + ver;
        }

        /// <summary>The source as a link, or null if it is not one.</summary>
        internal string SourceUrl
        {
            get
            {
                string s = (Source ?? "").Trim();
                if (s.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                    || s.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return s;
                if (s.StartsWith("www.", StringComparison.OrdinalIgnoreCase)) return "https://" + s;
                return null;
            }
        }

        /// <summary>Short display form of the source: the host of a link, otherwise the free text.</summary>
        internal string SourceShort
        {
            get
            {
                string u = SourceUrl;
                if (u == null) return (Source ?? "").Trim();
                try
                {
                    string host = new Uri(u).Host;
                    return host.StartsWith("www.", StringComparison.Ordinal) ? host.Substring(4) : host;
                }
                catch { return (Source ?? "").Trim(); }
            }
        }

        /// <summary>One line for the credits screen / docs: "title – creator – source – license".</summary>
        internal string CreditLine(string title)
        {
            // A non-blank custom credit replaces the whole derived line.
            if (!Blank(Credit)) return Credit.Trim();
            // The title is quoted with German or English quotation marks depending on the
            // language.
            var parts = new List<string> { Loc.Tr("„" + (title ?? "").Trim() + "“", "“" + (title ?? "").Trim() + "”") };
            string kind = NormKind(Kind);
            // With a creator, an AI tool is added in parentheses; without one, the tool appears on
            // its own.
            if (!Blank(Creator))
                parts.Add(Creator.Trim() + (kind == Ai && !Blank(Tool) ? " (" + Loc.Tr("KI", "AI") + ": " + Tool.Trim() + ")" : ""));
            else if (kind == Ai && !Blank(Tool)) parts.Add(Loc.Tr("KI", "AI") + ": " + Tool.Trim());
            // The source is shown as written, not shortened to SourceShort.
            if (!Blank(Source)) parts.Add(Source.Trim());
            if (!Blank(License)) parts.Add(LicenseText);
            // Example: title "Crate", kind ai, no creator, Tool "T" and License "CC0-1.0" in
            // English give “Crate” – AI: T – CC0 (public domain).
            return string.Join(" – ", parts);
        }

        // ===================================================================== json

        internal static AssetOrigin FromJson(JToken token)
        {
            // Any token that is not a JSON object gives null.
            var o = token as JObject;
            if (o == null) return null;
            // Returns the first alias key present with a non-null value, so when both "creator"
            // and "author" exist, "creator" wins.
            string Get(string[] names)
            {
                foreach (string n in names)
                {
                    JToken t = o[n];
                    if (t != null && t.Type != JTokenType.Null) return (string)t;
                }
                return null;
            }
            var a = new AssetOrigin();
            a.Kind = Get(new[] { "kind", "type" }) ?? "";
            a.Creator = Get(new[] { "creator", "author", "designer", "by" }) ?? "";
            a.Tool = Get(new[] { "tool", "generator", "aiTool" }) ?? "";
            a.Source = Get(new[] { "source", "url", "link", "website" }) ?? "";
            a.License = Get(new[] { "license", "licence" }) ?? "";
            a.Credit = Get(new[] { "credit", "attribution" }) ?? "";
            // Returned normalized, so kind and license are already canonical.
            return a.Normalized();
        }

        /// <summary>Overlay only the fields present in <paramref name="patch"/>.</summary>
        internal void Merge(JObject patch)
        {
            // Parses the patch with the same alias rules, then copies only the fields whose keys
            // appear. A key set to JSON null clears the field, because FromJson turns it into "".
            AssetOrigin p = FromJson(patch);
            if (p == null) return;
            if (patch["kind"] != null || patch["type"] != null) Kind = p.Kind;
            if (patch["creator"] != null || patch["author"] != null || patch["designer"] != null
                || patch["by"] != null) Creator = p.Creator;
            if (patch["tool"] != null || patch["generator"] != null || patch["aiTool"] != null) Tool = p.Tool;
            if (patch["source"] != null || patch["url"] != null || patch["link"] != null || patch["website"] != null)
                Source = p.Source;
            if (patch["license"] != null || patch["licence"] != null) License = p.License;
            if (patch["credit"] != null || patch["attribution"] != null) Credit = p.Credit;
        }

        /// <summary>
        /// Writes stored values with the kind made canonical, plus the derived completeness flag
        /// and credit line; the license is written as stored, not as its label.
        /// </summary>
        internal JObject ToJson(string title)
        {
            return new JObject
            {
                ["kind"] = NormKind(Kind),
                ["creator"] = Creator ?? "",
                ["tool"] = Tool ?? "",
                ["source"] = Source ?? "",
                ["license"] = License ?? "",
                ["credit"] = Credit ?? "",
                ["complete"] = Complete,
                ["creditLine"] = CreditLine(title),
            };
        }

        // ===================================================================== import detection

        internal static bool IsInfoFile(string file)
        {
            // A null path is treated as an empty name and does not match.
            string name = Path.GetFileName(file ?? "");
            string noExt = Path.GetFileNameWithoutExtension(name);
            string ext = Path.GetExtension(name).ToLowerInvariant();
            // Example: "LICENSE" with no extension, "readme.md" and "credits_pack.txt" match, but
            // "licenses.pdf" does not.
            return InfoName.IsMatch(noExt) && InfoExtensions.Contains(ext);
        }

        static readonly Regex InfoName = new Regex(
            "^(licen[cs]e|lizenz|readme|read[ _-]?me|credits?|attribution|copyright|terms|about|info)([ _\\-.].*)?$",
            RegexOptions.IgnoreCase);
        /// <summary>
        /// The empty entry admits files without an extension.
        /// </summary>
        static readonly string[] InfoExtensions = { ".txt", ".md", "", ".html", ".htm" };

        /// <summary>
        /// Matches "key: value" or "key = value" lines after optional bullet or heading marks.
        /// Multiline anchors work per line, and "license type" comes before "license" so the longer
        /// key is captured.
        /// </summary>
        static readonly Regex KeyLine = new Regex(
            @"^[ \t]*[\*\-•#>]*[ \t]*(?<k>author|authors|creator|artist|modeler|modeller|made by|created by|designer|autor|urheber|source|url|link|website|download|quelle|license type|license|licence|lizenz|title)[ \t]*[:=][ \t]*(?<v>.+?)[ \t]*$",
            RegexOptions.IgnoreCase | RegexOptions.Multiline);
        // "Created by .. distributed by .." / "made by .." attribution lines
        static readonly Regex ByLine = new Regex(
            @"\b(?:created|made|distributed|modeled|modelled|designed)(?:\s+and\s+distributed)?\s+by[:\s]+(?<v>[^\r\n\(\[,;]{2,60})",
            RegexOptions.IgnoreCase);
        /// <summary>
        /// A URL ends at whitespace, a closing bracket, an angle bracket or a quote.
        /// </summary>
        static readonly Regex UrlRx = new Regex(@"(https?://|www\.)[^\s\)\]>""'<]+", RegexOptions.IgnoreCase);
        /// <summary>
        /// Finds license phrases anywhere in free text; IgnoreCase is needed because this pattern
        /// runs on the original text.
        /// </summary>
        static readonly Regex LicenseRx = new Regex(
            @"\bCC[- ]?0\b|creative commons zero|public domain|\bCC[- ]BY(?:[- ](?:NC|SA|ND))*(?:[- ]\d\.\d)?\b"
            + @"|\bAttribution(?:[- ]NonCommercial)?(?:[- ]ShareAlike)?(?:[- ]NoDerivatives)?\s+\d\.\d",
            RegexOptions.IgnoreCase);

        /// <summary>Best-effort scan of a map pack folder (license files, readmes) and a glTF's own
        /// generator/copyright/extras.  Null when nothing was found.</summary>
        internal static AssetOrigin Detect(string root, string model, out string from)
        {
            from = null;
            var found = new AssetOrigin();
            var sources = new List<string>();
            try
            {
                // The model is read first; later text files only fill blank fields, so metadata
                // from the model takes precedence.
                if (model != null && File.Exists(model) && FromGltf(model, found))
                    sources.Add(Path.GetFileName(model));
                foreach (string f in InfoFiles(root, model))
                {
                    string text;
                    try
                    {
                        var info = new FileInfo(f);
                        // Files over 256 KiB or files that cannot be read are skipped.
                        if (info.Length > 256 * 1024) continue;
                        text = File.ReadAllText(f);
                    }
                    catch { continue; }
                    // HTML tags are replaced with spaces so key lines and phrases survive tag
                    // removal.
                    if (Path.GetExtension(f).StartsWith(".htm", StringComparison.OrdinalIgnoreCase))
                        text = Regex.Replace(text, "<[^>]+>", " ");
                    // A file name is recorded only if the file contributed at least one field.
                    if (FromText(text, found)) sources.Add(Path.GetFileName(f));
                    // Stops scanning once creator, license and source are all known.
                    if (!Blank(found.Creator) && !Blank(found.License) && !Blank(found.Source)) break;
                }
            }
            catch (Exception e)
            {
                // An exception, for example invalid JSON in the model, ends the scan; whatever was
                // found before it is still used below.
                Plugin.Log.LogWarning("[Forge] Herkunft erkennen: " + e.Message);
            }
            // Null when no file contributed, or when only a kind was found.
            if (sources.Count == 0 || (Blank(found.Creator) && Blank(found.License) && Blank(found.Source) && Blank(found.Tool)))
                return null;
            // Without an AI hint from the model, detected origins default to Download.
            if (Blank(found.Kind)) found.Kind = Download;
            // Names at most two distinct contributing files, such as "model.glb, LICENSE.txt".
            from = string.Join(", ", sources.Distinct(StringComparer.OrdinalIgnoreCase).Take(2));
            return found.Normalized();
        }

        /// <summary>Info files of the pack: the model's own folder, then the pack root.</summary>
        static IEnumerable<string> InfoFiles(string root, string model)
        {
            // Walks up from the model's folder for at most four levels. It stops at the pack root,
            // at the first folder TextureResolver will not search, or after one level when no root
            // is given, then adds the root itself.
            var folders = new List<string>();
            string dir = model != null ? Path.GetDirectoryName(model) : null;
            for (int i = 0; i < 4 && !string.IsNullOrEmpty(dir); i++)
            {
                if (!Build.Models.TextureResolver.IsSearchable(dir)) break;
                folders.Add(dir);
                // Full paths without trailing separators are compared case-insensitively, so
                // "X\pack\" and "x/pack" count as the same folder.
                if (!string.IsNullOrEmpty(root) && string.Equals(
                        Path.GetFullPath(dir).TrimEnd('\\', '/'),
                        Path.GetFullPath(root).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)) break;
                dir = Path.GetDirectoryName(dir);
                if (string.IsNullOrEmpty(root)) break;
            }
            // This duplicate check compares the raw strings, not full paths.
            if (!string.IsNullOrEmpty(root) && Build.Models.TextureResolver.IsSearchable(root)
                && !folders.Contains(root, StringComparer.OrdinalIgnoreCase)) folders.Add(root);
            foreach (string d in folders)
            {
                string[] all;
                try { all = Directory.GetFiles(d); } catch { continue; }
                // License-named files come first so their values fill the blank fields before
                // readmes are read; the rest follow in path order.
                foreach (string f in all.Where(IsInfoFile)
                             .OrderBy(f => Path.GetFileName(f).ToLowerInvariant().StartsWith("licen", StringComparison.Ordinal) // license first: wins the fields
                                           || Path.GetFileName(f).ToLowerInvariant().StartsWith("lizenz", StringComparison.Ordinal) ? 0 : 1)
                             .ThenBy(f => f))
                    yield return f;
            }
        }

        /// <summary>Known AI tool names, matched by their first word in glTF generator strings.</summary>
        internal static readonly string[] AiTools =
        {
            "Meshy", "Tripo", "Rodin", "Hunyuan3D", "TRELLIS", "Luma Genie", "CSM", "Kaedim", "Spline AI", "3D AI Studio",
        };

        /// <summary>
        /// Fills only blank fields: key lines first, then a "made by" phrase for the creator, then
        /// any license phrase, then a URL. Returns whether anything was set.
        /// </summary>
        static bool FromText(string text, AssetOrigin o)
        {
            bool any = false;
            foreach (Match m in KeyLine.Matches(text))
            {
                string k = m.Groups["k"].Value.ToLowerInvariant();
                string v = m.Groups["v"].Value.Trim();
                if (v.Length == 0) continue;
                if (k.StartsWith("licen", StringComparison.Ordinal) || k == "lizenz" || k == "license type")
                {
                    if (Blank(o.License))
                    {
                        string lic = CleanLicense(v);
                        if (lic.Length > 0) { o.License = lic; any = true; }
                    }
                }
                else if (k == "source" || k == "url" || k == "link" || k == "website" || k == "download" || k == "quelle")
                {
                    if (Blank(o.Source))
                    {
                        Match u = UrlRx.Match(v);
                        // Takes the first URL in the value with a trailing period or comma
                        // removed; otherwise keeps the text, clipped to 120 characters.
                        o.Source = u.Success ? u.Value.TrimEnd('.', ',') : Clip(v, 120);
                        any = true;
                    }
                }
                else if (k != "title" && Blank(o.Creator))
                {
                    string c = CleanName(v);
                    if (c.Length > 0) { o.Creator = c; any = true; }
                }
            }
            if (Blank(o.Creator))
            {
                // The captured name is 2 to 60 characters and stops at a line break, parenthesis,
                // bracket, comma or semicolon.
                Match by = ByLine.Match(text);
                if (by.Success)
                {
                    string c = CleanName(by.Groups["v"].Value);
                    if (c.Length > 0) { o.Creator = c; any = true; }
                }
            }
            if (Blank(o.License))
            {
                Match lic = LicenseRx.Match(text);
                if (lic.Success) { o.License = NormLicense(lic.Value); any = true; }
            }
            // Runs only when this text gave something else. It takes the first URL that is not on
            // the Creative Commons site, so a license link does not become the source.
            if (any && Blank(o.Source))
            {
                string u = UrlRx.Matches(text).Cast<Match>().Select(x => x.Value.TrimEnd('.', ','))
                               .FirstOrDefault(x => x.IndexOf("creativecommons.org", StringComparison.OrdinalIgnoreCase) < 0);
                if (u != null) o.Source = u;
            }
            return any;
        }

        /// <summary>
        /// Unlike FromText, extras values overwrite fields, which is fine because this runs first
        /// on a fresh instance.
        /// </summary>
        static bool FromGltf(string file, AssetOrigin o)
        {
            string ext = Path.GetExtension(file).ToLowerInvariant();
            if (ext != ".glb" && ext != ".gltf") return false;
            string text = null;
            if (ext == ".gltf")
            {
                var info = new FileInfo(file);
                // A .gltf file of 8 MiB or more is not read, which makes the method return false.
                if (info.Length < 8 * 1024 * 1024) text = File.ReadAllText(file);
            }
            else
            {
                using (var fs = File.OpenRead(file))
                using (var br = new BinaryReader(fs))
                {
                    // A binary file needs at least the 12-byte header and the first chunk header;
                    // the first word must be the expected magic value.
                    if (fs.Length < 20 || br.ReadUInt32() != 0x46546C67) return false;
                    // Skips version and total length.
                    br.ReadUInt32(); br.ReadUInt32();
                    uint len = br.ReadUInt32();
                    // The first chunk must have the expected JSON chunk type and be at most 32
                    // MiB; anything else is rejected.
                    if (br.ReadUInt32() != 0x4E4F534A || len > 32 * 1024 * 1024) return false;
                    text = Encoding.UTF8.GetString(br.ReadBytes((int)len));
                }
            }
            if (text == null) return false;
            // Parsing errors propagate to Detect's catch.
            var root = JObject.Parse(text);
            var asset = root["asset"] as JObject;
            if (asset == null) return false;
            bool any = false;
            var extras = asset["extras"] as JObject;
            if (extras != null)
            {
                string author = (string)extras["author"];
                string lic = (string)extras["license"];
                string src = (string)extras["source"];
                if (!Blank(author)) { o.Creator = CleanName(author); any = true; }
                if (!Blank(lic)) { o.License = CleanLicense(lic); any = true; }
                if (!Blank(src))
                {
                    Match u = UrlRx.Match(src);
                    o.Source = u.Success ? u.Value : src.Trim();
                    any = true;
                }
            }
            string copy = (string)asset["copyright"];
            if (!Blank(copy))
            {
                if (Blank(o.License))
                {
                    Match lic = LicenseRx.Match(copy);
                    if (lic.Success) { o.License = NormLicense(lic.Value); any = true; }
                }
                if (Blank(o.Creator))
                {
                    // strip "(c) 2024 Name" / "Copyright Name, all rights reserved" down to the name
                    string rest = Regex.Replace(copy, @"(©|\(c\)|copyright|\b(19|20)\d\d\b)", "",
                                                RegexOptions.IgnoreCase);
                    string name = CleanName(rest);
                    if (name.Length > 0 && !LicenseRx.IsMatch(name)) { o.Creator = name; any = true; }
                }
            }
            string generator = (string)asset["generator"] ?? "";
            // Each tool is matched by its first word, case-insensitively, anywhere in the
            // generator string; the first hit in list order wins.
            string hit = AiTools.FirstOrDefault(t => generator.IndexOf(t.Split(' ')[0], StringComparison.OrdinalIgnoreCase) >= 0);
            // A hit sets the kind to AI even if extras already supplied a creator.
            if (hit != null) { o.Kind = Ai; o.Tool = hit; any = true; }
            return any;
        }

        /// <summary>
        /// Removes URLs, cuts at the first '(', '[', '&lt;' or '|', and trims punctuation. Names
        /// over 80 characters give "". Example: "Studio X (portfolio)" becomes "Studio X".
        /// </summary>
        static string CleanName(string v)
        {
            string s = UrlRx.Replace(v ?? "", "");
            int cut = s.IndexOfAny(new[] { '(', '[', '<', '|' });
            // A bracket at position 0 is not cut, so a value that starts with one keeps its text.
            if (cut > 0) s = s.Substring(0, cut);
            s = s.Trim().Trim('*', '-', ':', '"', '\'', '.', ',', ' ');
            return s.Length <= 80 ? s : "";
        }

        /// <summary>A pack's license line, normalized to a catalog key where it names a known
        /// license (see <see cref="NormLicense"/>).</summary>
        static string CleanLicense(string v)
        {
            // Removes URLs and brackets, collapses doubled spaces and normalizes. Example: "CC BY
            // 4.0 (link)" with the link removed becomes "CC BY 4.0", which NormLicense turns into
            // CC-BY-4.0. Results over 60 characters are clipped.
            string s = UrlRx.Replace(v ?? "", "");
            s = Regex.Replace(s, @"[\(\)\[\]]", " ").Trim().Trim('.', ',', ':', ' ');
            while (s.Contains("  ")) s = s.Replace("  ", " ");
            if (s.Length == 0) return "";
            string norm = NormLicense(s);
            return norm.Length <= 60 ? norm : Clip(norm, 60);
        }

        static string Clip(string s, int n)
        {
            // The result can be n + 1 characters long, because the ellipsis is added after
            // cutting.
            return s.Length <= n ? s : s.Substring(0, n).TrimEnd() + "…";
        }
    }
}
