/*
 * Static lookup tables, caches and small helper types shared by every part of the workshop panel,
 * plus a few helpers that use them. String and measurement caches are keyed by ordinal text or by
 * style and font identity. Stamp, FilterState.Signature and ViewCache together let the panel tell
 * when cached text, counts or lists must be rebuilt. LinkIndex buckets local items once so that
 * each remote catalog entry can be matched to its local copies. EditPlatform, MapRelative and the
 * Ws palette round this out with map editing, path conversion and colour lookup.
 */
using System;
using BepInEx;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.IO;
using Photon.Pun;
using UnityEngine;
using LorviNex.Editor;
using LorviNex.Expedition;
using LorviNex.Online;

namespace LorviNex.Airport
{
    internal sealed partial class WorkshopPanel : MonoBehaviour
    {
        private static readonly string[] AssetFormats = { "GLB", "GLTF", "OBJ", "FBX" };
        private static readonly string[] AssetOriginKeys = { "self", "ai", "download", "none" };
        private static readonly Dictionary<string, GUIContent> TextContents =
            new Dictionary<string, GUIContent>(StringComparer.Ordinal);
        private static readonly Dictionary<MeasureKey, Vector2> Measured =
            new Dictionary<MeasureKey, Vector2>();
        /// <summary>
        /// Cache key for text measurement. Style and Font compare by reference, so two
        /// equal-looking styles are still separate keys; the other fields compare by value. Width
        /// uses float.Equals, so a NaN width still finds its own entry.
        /// </summary>
        private struct MeasureKey : IEquatable<MeasureKey> {
            internal GUIStyle Style;
            internal string Text;
            internal Font Font;
            internal int Size;
            internal FontStyle Face;
            internal bool Wrap, Rich;
            internal float Width;

            public bool Equals(MeasureKey o) {
                return ReferenceEquals(Style, o.Style) && ReferenceEquals(Font, o.Font)
                    && Size == o.Size && Face == o.Face && Wrap == o.Wrap && Rich == o.Rich
                    && Width.Equals(o.Width) && string.Equals(Text, o.Text, StringComparison.Ordinal);
            }

            public override bool Equals(object obj) { return obj is MeasureKey key && Equals(key); }

            public override int GetHashCode() {
                // Font, Wrap and Rich are left out of the hash. Keys that differ only in those
                // fields share a bucket, and Equals still tells them apart. unchecked lets the
                // multiply-by-31 chain wrap around instead of throwing.
                return unchecked(((RuntimeHelpers
                    .GetHashCode(Style) * 31 + (Text?.GetHashCode() ?? 0)) * 31 + Size) * 31
                    + (int)Face) * 31 + Width.GetHashCode();
            }
        }

        private static readonly Dictionary<string, string> UpperTexts =
            new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, string> EscTexts =
            new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, string> MutedTexts =
            new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, string> StrippedTexts =
            new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly Dictionary<int, string> CompactNums = new Dictionary<int, string>();
        private sealed class CardText {
            internal long Stamp;
            internal float At = -100f;
            internal string Title, Byline, Foot, Summary, Difficulty, OnlineBadge, OnlineBadgeShort;
            internal string CoverKey, Ext;
            internal List<Color> Bands;
            internal string OriginKind;
        }

        /// <summary>
        /// Compares by object identity and ignores any overridden Equals or GetHashCode, so
        /// distinct but equal objects stay separate keys. The new modifier hides the static
        /// object.Equals(object, object).
        /// </summary>
        private sealed class RefComparer : IEqualityComparer<object> {
            internal static readonly RefComparer Instance = new RefComparer();
            public new bool Equals(object a, object b) { return ReferenceEquals(a, b); }
            public int GetHashCode(object o) { return RuntimeHelpers.GetHashCode(o); }
        }

        private static readonly Color[] CategoryPalette = {
            new Color(0.86f, 0.52f, 0.25f), new Color(0.30f, 0.58f, 0.82f), new Color(0.40f, 0.66f, 0.36f),
            new Color(0.72f, 0.42f, 0.72f), new Color(0.84f, 0.38f, 0.34f), new Color(0.30f, 0.66f, 0.62f),
            new Color(0.82f, 0.70f, 0.28f), new Color(0.52f, 0.50f, 0.78f),
        };

        private static readonly Dictionary<string, Color> CategoryColors =
            new Dictionary<string, Color>(StringComparer.Ordinal);

        private static readonly GUIContent MeasureContent = new GUIContent();

        private static readonly Color AbilityColor = new Color(0.55f, 0.78f, 0.95f);

        /// <summary>
        /// Rolling 64-bit hash: each Add multiplies the running value by 1000003 and adds the new
        /// term. Start folds in Loc.Version, so any change to that version changes every stamp. For
        /// example, Start(2) begins at 2000006 plus the version.
        /// </summary>
        private struct Stamp {
            private long _h;

            internal static Stamp Start(int salt) {
                return new Stamp { _h = (long)salt * 1000003L + Loc.Version };
            }

            /// <summary>
            /// A null string adds 17, so a null is hashed differently from an empty slot. Add
            /// returns a copy of the struct, so callers must chain the calls or keep the returned
            /// value.
            /// </summary>
            internal Stamp Add(string s) {
                _h = _h * 1000003L + (s != null ? s.GetHashCode() : 17);
                return this;
            }

            internal Stamp Add(long n) { _h = _h * 1000003L + n; return this; }

            /// <summary>
            /// Booleans add 1 or 2 rather than 1 or 0, so false never matches an added zero.
            /// </summary>
            internal Stamp Add(bool b) { return Add(b ? 1L : 2L); }

            /// <summary>
            /// Hashes the raw bit pattern, so 0f and -0f give different stamps even though they
            /// compare equal as floats.
            /// </summary>
            internal Stamp Add(float f) { return Add((long)BitConverter.SingleToInt32Bits(f)); }

            /// <summary>
            /// Uses the identity hash, so the stamp changes when a different instance is passed
            /// even if its contents are equal. A null reference adds 0.
            /// </summary>
            internal Stamp AddRef(object o) { return Add(o == null ? 0L : RuntimeHelpers.GetHashCode(o)); }

            internal long Value { get { return _h; } }
        }

        /// <summary>
        /// One slot per value declared in the Icon enum, sized from Enum.GetValues at type
        /// initialisation.
        /// </summary>
        private static readonly Texture2D[] Icons = new Texture2D[Enum.GetValues(typeof(Icon)).Length];

        /// <summary>
        /// Each entry pairs a hex colour with a German and an English label.
        /// </summary>
        private static readonly (string Hex, string De, string En)[] LightColors = {
            ("#fff1d6", "Warmweiß", "Warm white"), ("#e8f0ff", "Kaltweiß", "Cool white"),
            ("#ffc46b", "Kerze", "Candle"), ("#ff5a3c", "Rot", "Red"), ("#7dff8a", "Grün", "Green"),
            ("#6fb6ff", "Blau", "Blue"), ("#c98bff", "Violett", "Violet"),
        };

        private static readonly string[] HitKeys = { "Poison", "Cold", "Hot", "Drowsy", "Curse", "Spores", "Hunger" };
        /// <summary>
        /// The leading entry is null rather than a hex string, so code reading this table must
        /// handle a null entry.
        /// </summary>
        private static readonly string[] FxSwatches = {
            null, "#FF3B1F", "#FF8A1A", "#FFD23A", "#7BE33A", "#2EE6C8",
            "#3A9BFF", "#3A4BFF", "#A64BFF", "#FF4FD8", "#FFFFFF", "#8A1020",
        };

        /// <summary>
        /// Fixed choice lists for the stepper controls. Most are ascending. BanMinutes, LivesSteps
        /// and RoundTimeSteps end in 0 instead, so code stepping through them cannot assume
        /// ascending order. In BanMinutes, 1440 minutes is one day and 10080 is seven days.
        /// </summary>
        private static readonly float[] ScaleSteps = { 0.01f, 0.1f, 1f, 10f, 100f };
        private static readonly float[] GraceSteps = { 0f, 15f, 30f, 60f, 120f };
        private static readonly int[] BanMinutes = { 10, 60, 1440, 10080, 0 };
        private static readonly float[] TimeLimitSteps = { 0f, 300f, 600f, 900f, 1200f, 1800f };
        private static readonly int[] RatioSteps = { 3, 4, 5, 6, 8, 10 };
        private static readonly float[] DelaySteps = { 0f, 10f, 20f, 30f, 45f, 60f };
        private static readonly float[] TauntSteps = { 20f, 30f, 45f, 60f, 90f };
        private static readonly float[] CaptureSteps = { 5f, 10f, 15f, 20f, 30f };
        private static readonly float[] BonusSteps = { 0f, 60f, 120f, 180f, 300f };
        private static readonly int[] QualifySteps = { 0, 1, 2, 3, 4, 6, 8 };
        private static readonly float[] KothHoldSteps = { 0f, 30f, 60f, 120f, 180f, 300f };
        private static readonly float[] RotateSteps = { 0f, 30f, 45f, 60f, 90f, 120f };
        private static readonly int[] LivesSteps = { 1, 2, 3, 5, 0 };
        private static readonly int[] ScoreSteps = { 0, 10, 15, 25, 50, 100 };
        private static readonly float[] RespawnSteps = { 2f, 3f, 5f, 8f, 10f, 15f };
        private static readonly float[] RoundTimeSteps = { 60f, 90f, 105f, 120f, 150f, 180f, 240f, 0f };
        private static readonly int[] ToWinSteps = { 3, 5, 7, 10, 13 };
        private static readonly int[] SwapSteps = { 0, 3, 5, 6, 9, 12 };
        private static readonly float[] PrepSteps = { 5f, 10f, 15f, 20f, 30f };
        private static readonly int[] StartMoneySteps = { 0, 800, 1500, 3000, 5000, 10000 };
        private static readonly float[] FuseSteps = { 30f, 40f, 45f, 60f };

        private sealed class SubTab
        {
            internal string Label;
            internal string Text;
            internal Page Page;
            internal int Count;
            internal Action Action;
            internal float Width;
        }

        /// <summary>
        /// Parallel lists: index i of Cats, CatLabels and CatColors describe the same entry, as do
        /// Keys2, Labels2 and Colors2, Tags and TagLabels, and ChipLabels and ChipRemove. Always
        /// add to each list of a group together.
        /// </summary>
        private sealed class SideModel
        {
            internal readonly List<string> Cats = new List<string>(), CatLabels = new List<string>();
            internal readonly List<Color> CatColors = new List<Color>();
            internal readonly List<string> Keys2 = new List<string>(), Labels2 = new List<string>();
            internal readonly List<Color> Colors2 = new List<Color>();
            internal readonly List<string> Tags = new List<string>(), TagLabels = new List<string>();
            internal readonly List<string> ChipLabels = new List<string>();
            internal readonly List<Action> ChipRemove = new List<Action>();

            /// <summary>
            /// The label is escaped before the trailing "×" is appended, so markup in a user label
            /// cannot change how the chip is drawn.
            /// </summary>
            internal void AddChip(string label, Action remove) {
                ChipLabels.Add(TerminalText.Esc(label) + "   ×");
                ChipRemove.Add(remove);
            }

            /// <summary>
            /// Appends without clearing and stops after TrashPerPage entries, so later tags in the
            /// input are dropped.
            /// </summary>
            internal void SetTags(List<string> all) {
                for (int i = 0; i < all.Count && i < TrashPerPage; i++) {
                    Tags.Add(all[i]);
                    TagLabels.Add(TerminalText.Esc(all[i]));
                }
            }
        }

        private static bool _upTiles = true;
#pragma warning disable RS0030
        /// <summary>
        /// IgnoreCase applies to the character class too, so "test" matches at the start of the
        /// text or after any non-letter. "My-Test" and "Testing" match, and "Contest" does not.
        /// </summary>
        private static readonly Regex TestWord = new Regex("(^|[^a-z])test", RegexOptions.IgnoreCase);
        /// <summary>
        /// Strips only colour tags, including any attribute value in the opening tag; other
        /// rich-text tags are left in place.
        /// </summary>
        private static readonly Regex ColorTags = new Regex("<color=[^>]*>|</color>");
#pragma warning restore RS0030
        /// <summary>
        /// Every user-facing text comes as a German and English pair. Danger defaults to true and
        /// the OK icon to Check unless the caller sets them.
        /// </summary>
        private sealed class ConfirmDlg
        {
            internal string Key = "", TypeName;
            internal string TitleDe = "", TitleEn = "";
            internal string BodyDe = "", BodyEn = "";
            internal string OkDe = "", OkEn = "";
            internal bool Danger = true;
            internal Icon OkIcon = Icon.Check;
            internal string OptDe, OptEn;
            internal bool Opt;
            internal string ReasonDe, ReasonEn;
            internal string Typed = "", Reason = "";
            internal Action<bool> OnOk;
        }

        /// <summary>
        /// Case-insensitive cache of nullable float series, each stored with the time it was
        /// recorded.
        /// </summary>
        private static readonly Dictionary<string, (DateTime At, List<float?> Ys)> _profiles =
            new Dictionary<string, (DateTime, List<float?>)>(StringComparer.OrdinalIgnoreCase);
        private sealed class XpInfo
        {
            internal string Title = "", Size = "", Character = "";
            internal Vector3 Start, End;
            internal bool Geometry;
            internal float Length, Gain, Minutes;
            internal List<float?> Profile;
            internal bool Local;
        }

        private sealed class PublishDep {
            internal string Kind, Dir, Id, Title, Description;
            internal bool Main;
            internal List<string> Tags = new List<string>();
        }

        /// <summary>
        /// TagList calls ParseTags on every read, so edits to the Tags string show up at once.
        /// </summary>
        private sealed class MetaDraft {
            internal string Title = "", Author = "", Category = "", Difficulty = "", Tags = "", Description = "";
            internal List<string> TagList { get { return ParseTags(Tags); } }
        }

        private static readonly string[] ModSortKeys = { "updated", "created", "size", "stored", "downloads", "reports", "title" };
        /// <summary>
        /// German culture, used where numbers need German formatting regardless of the system
        /// locale.
        /// </summary>
        private static readonly CultureInfo DeNum = CultureInfo.GetCultureInfo("de-DE");

        /// <summary>
        /// Null members are omitted when writing. Replace makes deserialisation build new
        /// collections and objects instead of adding to those the target already holds.
        /// </summary>
        private static readonly JsonSerializerSettings NeJson = new JsonSerializerSettings {
            NullValueHandling = NullValueHandling.Ignore,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
        };

        private static readonly string[] Archetypes = { "fighter", "shooter", "boss", "guard", "talker", "wanderer", "pet" };
        private static readonly string[] NeKinds = { "injury", "poison", "cold", "hot", "drowsy", "spores", "curse" };
        private static readonly string[] NeProjectiles = { "stone", "arrow", "bolt", "bullet", "spell" };
        private static readonly string[] NeDlgKinds = { "chat", "trade", "gift", "waves" };

        private static readonly string[] ReportReasons = { "broken", "license", "offensive", "malware", "other" };

        private static int _sortLabelsLoc = int.MinValue;

        /// <summary>
        /// Team and Load start at -1 and Download at int.MinValue, so these defaults stay distinct
        /// from a real 0.
        /// </summary>
        private sealed class LobbyPeer
        {
            internal int Actor, Proto, Team = -1, Load = -1, Download = int.MinValue;
            internal bool Me, Host, Inactive, HasMod, SameProtocol, Built;
            internal string Name = "", UserId = "", Mod = "";
            internal LorviNex.Net.PeerMap Map = LorviNex.Net.PeerMap.Checking;
        }

        /// <summary>
        /// Per-view cache of counts and lists that rebuilds only when asked with a new key or after
        /// one second has passed.
        /// </summary>
        private sealed class ViewCache<T>
        {
            private int _key = int.MinValue;
            private float _at = -100f;
            internal readonly Dictionary<string, int> Counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            internal readonly Dictionary<string, int> Counts2 = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            internal readonly int[] N = new int[8];
            internal readonly Dictionary<string, List<T>> Lists = new Dictionary<string, List<T>>(StringComparer.Ordinal);
            internal List<T> Hits = new List<T>();
            internal object Extra;

            /// <summary>
            /// Returns true after wiping Counts, Counts2, Lists, N and Extra; the caller must then
            /// refill them. Hits is not cleared here. Example: Stale(5) at t=10.0 returns true, at
            /// 10.4 returns false, and at 11.0 returns true again, since 11.0-10.0 is not below 1.
            /// </summary>
            internal bool Stale(int key)
            {
                float now = Time.unscaledTime;
                if (key == _key && now - _at < 1f) {
                    return false;
                }
                _key = key;
                _at = now;
                Counts.Clear();
                Counts2.Clear();
                Lists.Clear();
                Array.Clear(N, 0, N.Length);
                Extra = null;
                return true;
            }

            /// <summary>
            /// Resets only the key, so the next Stale call with any other key rebuilds.
            /// </summary>
            internal void Forget() { _key = int.MinValue; }

            /// <summary>
            /// A null key is counted under the empty string, and the lookups below do the same.
            /// </summary>
            internal static void Add(Dictionary<string, int> d, string k)
            {
                k = k ?? "";
                int n; d[k] = d.TryGetValue(k, out n) ? n + 1 : 1;
            }

            internal int Count(string k) { int n; return Counts.TryGetValue(k ?? "", out n) ? n : 0; }
            internal int Count2(string k) { int n; return Counts2.TryGetValue(k ?? "", out n) ? n : 0; }
            internal List<T> List(string k)
            {
                // On a miss this returns a fresh empty list that is not stored, so items added to
                // it are lost.
                List<T> l; return Lists.TryGetValue(k, out l) ? l : new List<T>();
            }
        }

        /// <summary>
        /// Predicate that reports every chip index as on.
        /// </summary>
        private static readonly Func<int, bool> AllChipsOn = i => true;

        /// <summary>
        /// Current filter selections. The sets ignore case, so "Easy" and "easy" count as one
        /// selection.
        /// </summary>
        private sealed class FilterState
        {
            internal readonly HashSet<string> Cat = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            internal readonly HashSet<string> CatOut = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            internal readonly HashSet<string> Diff = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            internal readonly HashSet<string> Tags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            internal readonly HashSet<string> Formats = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            internal readonly HashSet<string> Origins = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            internal readonly HashSet<string> Uses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            internal int Anim;
            internal Sort Sort;
            internal int page;

            /// <summary>
            /// Sort and page do not count, so a non-default sort alone leaves Any false.
            /// </summary>
            internal bool Any { get { return Cat.Count + CatOut.Count + Diff.Count + Tags.Count
                    + Formats.Count + Origins.Count + Uses.Count > 0 || Anim != 0; } }

            /// <summary>
            /// Also resets page to 0 but leaves Sort unchanged.
            /// </summary>
            internal void Clear() { Cat.Clear(); CatOut.Clear(); Diff.Clear(); Tags.Clear();
                Formats.Clear(); Origins.Clear(); Uses.Clear(); Anim = 0; page = 0; }

            /// <summary>
            /// Combines Sort, Anim and all seven sets into one int; page is not part of it.
            /// Collisions are possible, so equal signatures do not prove equal filters.
            /// </summary>
            internal int Signature()
            {
                return ((((((((int)Sort * 31 + Anim) * 397 ^ SetHash(Cat, 1)) * 397 ^ SetHash(CatOut, 2))
                    * 397 ^ SetHash(Diff, 3)) * 397 ^ SetHash(Tags, 4)) * 397 ^ SetHash(Formats, 5))
                    * 397 ^ SetHash(Origins, 6)) * 397 ^ SetHash(Uses, 7);
            }

            /// <summary>
            /// Sums the case-insensitive hashes, so the result does not depend on set iteration
            /// order. The per-set salt keeps the same tag from hashing the same way in two
            /// different sets.
            /// </summary>
            private static int SetHash(HashSet<string> s, int salt) {
                int h = salt * 7919 + s.Count;
                foreach (string t in s) {
                    h += StringComparer.OrdinalIgnoreCase.GetHashCode(t ?? "");
                }
                return h;
            }
        }

        /// <summary>
        /// Buckets local items once, then answers for each remote entry which local items belong to
        /// it.
        /// </summary>
        private sealed class LinkIndex<T> where T : class
        {
            private readonly Dictionary<string, List<T>> _pkg =
                new Dictionary<string, List<T>>(StringComparer.OrdinalIgnoreCase);
            private readonly Dictionary<string, List<T>> _netId =
                new Dictionary<string, List<T>>(StringComparer.OrdinalIgnoreCase);
            private readonly Dictionary<string, List<T>> _link =
                new Dictionary<string, List<T>>(StringComparer.OrdinalIgnoreCase);
            private readonly Dictionary<string, List<T>> _ownId =
                new Dictionary<string, List<T>>(StringComparer.OrdinalIgnoreCase);
            private readonly Func<T, bool> _mine;
            private readonly List<T> _hits = new List<T>();

            /// <summary>
            /// Items with a null dir are skipped. Downloaded items are indexed by package key, and
            /// also by id when their net revision is positive. Other items go under their link id
            /// if they have one, and otherwise under their own id. Each item lands in at most the
            /// downloaded buckets or one of the other two.
            /// </summary>
            internal LinkIndex(IEnumerable<T> local, Func<T, string> dir, Func<T, bool> downloaded,
                Func<T, bool> mine, Func<T, int> netRev, Func<T, string> netPkg, Func<T, string> id,
                Func<T, string> linkId)
            {
                _mine = mine;
                foreach (T a in local) {
                    if (dir(a) == null) {
                        continue;
                    }
                    if (downloaded(a)) {
                        if (!string.IsNullOrEmpty(netPkg(a))) {
                            Add(_pkg, netPkg(a), a);
                        }
                        if (netRev(a) > 0) {
                            Add(_netId, id(a), a);
                        }
                    } else if (!string.IsNullOrEmpty(linkId(a))) {
                        Add(_link, linkId(a), a);
                    } else {
                        Add(_ownId, id(a), a);
                    }
                }
            }

            private static void Add(Dictionary<string, List<T>> d, string key, T a)
            {
                // Empty keys are never stored, so items without that value cannot be matched
                // through this bucket.
                if (string.IsNullOrEmpty(key)) {
                    return;
                }
                List<T> l;
                if (!d.TryGetValue(key, out l)) {
                    d[key] = l = new List<T>(1);
                }
                l.Add(a);
            }

            private void Collect(Dictionary<string, List<T>> d, string key, Func<T, bool> ok)
            {
                List<T> l;
                if (string.IsNullOrEmpty(key) || !d.TryGetValue(key, out l)) {
                    return;
                }
                foreach (T a in l) {
                    // List.Contains keeps an item from being reported twice when it is found
                    // through more than one bucket.
                    if ((ok == null || ok(a)) && !_hits.Contains(a)) {
                        _hits.Add(a);
                    }
                }
            }

            /// <summary>
            /// Returns the shared _hits list, which the next Find call clears and refills; copy it
            /// to keep the result. A null remote gives an empty list.
            /// </summary>
            internal List<T> Find(OnlineCatalog.Remote r)
            {
                _hits.Clear();
                if (r == null) {
                    return _hits;
                }
                // The lookup uses the normalised SHA-256, so package entries match only when
                // netPkg yields that same normalised form.
                Collect(_pkg, MapStore.NormPkg(r.Sha256), null);
                Collect(_netId, r.Id, null);
                // Linked items count only when the remote entry or the local item is owned by the
                // user.
                Collect(_link, r.Id, a => r.Mine || _mine(a));
                // Unlinked own items are matched by plain id only for the user's own remote
                // entries.
                if (r.Mine) {
                    Collect(_ownId, r.Id, null);
                }
                return _hits;
            }
        }

        private static readonly Color BiomeBadge = new Color(0.45f, 0.82f, 0.76f);

        private static readonly Dictionary<string, string> AssetCategoryEn =
            new Dictionary<string, string>(StringComparer.Ordinal);

        private static readonly Color[] CpPresets = {
            new Color(0.95f, 0.95f, 0.93f), new Color(0.62f, 0.62f, 0.62f), new Color(0.25f, 0.25f, 0.27f),
            new Color(0.06f, 0.06f, 0.07f), new Color(0.85f, 0.22f, 0.18f), new Color(0.95f, 0.55f, 0.15f),
            new Color(0.96f, 0.82f, 0.25f), new Color(0.45f, 0.72f, 0.28f), new Color(0.18f, 0.55f, 0.35f),
            new Color(0.25f, 0.65f, 0.85f), new Color(0.20f, 0.32f, 0.72f), new Color(0.55f, 0.32f, 0.70f),
            new Color(0.90f, 0.50f, 0.65f), new Color(0.55f, 0.36f, 0.22f), new Color(0.78f, 0.66f, 0.48f),
            new Color(0.36f, 0.42f, 0.30f),
        };

        private static readonly string[] BiomeSizes = { "S", "M", "L", "XL", "XXL" };
        private static readonly string[] BaseBiomes = { "Shore", "Tropics", "Roots", "Alpine", "Mesa", "Volcano", "Swamp" };
        private static readonly string[] AllBiomes = { "Shore", "Tropics", "Roots", "Alpine", "Mesa", "Volcano", "Swamp", "Kiln", "Citadel" };
        /// <summary>
        /// Each entry is the first choice of the matching slot in SlotChoices.
        /// </summary>
        private static readonly string[] DefaultBiomes = { "Shore", "Tropics", "Alpine", "Volcano", "Kiln" };
        /// <summary>
        /// Five slots, each listing the biomes allowed there. Kiln and Citadel appear only in the
        /// last slot and are not in BaseBiomes.
        /// </summary>
        private static readonly string[][] SlotChoices = {
            new[] { "Shore" }, new[] { "Tropics", "Roots" }, new[] { "Alpine", "Mesa" },
            new[] { "Volcano", "Swamp" }, new[] { "Kiln", "Citadel" },
        };

        private static readonly Color NakedColor = new Color(0.66f, 0.66f, 0.7f);
        private static readonly string[] IslandModes = { "none", "props", "all", "naked" };

        /// <summary>
        /// EnsureMap reporting true causes a library reload before the flight starts. On failure
        /// the error is shown and the panel stays open; it closes only after a successful start.
        /// </summary>
        private void EditPlatform()
        {
            if (CampPlatform.EnsureMap()) {
                WorkshopLibrary.Reload();
            }
            string error;
            if (!StartFlight("_platform", "edit", out error)) {
                Say(error, true);
                return;
            }
            Close();
        }

        /// <summary>Path relative to the map folder; files from outside are copied into the texture folder first.</summary>
        private static string MapRelative(string path, string mapDir, string texDir)
        {
            if (string.IsNullOrEmpty(path)) {
                return path;
            }
            // Both paths are made absolute so that relative input and mixed separators compare
            // correctly.
            string full = Path.GetFullPath(path);
            string root = Path.GetFullPath(mapDir);
            // Paths outside the map folder are copied into texDir. An existing file with the same
            // name there is kept and reused, not overwritten.
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) {
                Directory.CreateDirectory(texDir);
                string copy = Path.Combine(texDir, Path.GetFileName(full));
                if (!File.Exists(copy)) {
                    File.Copy(full, copy);
                }
                full = copy;
            }
            // Strips the root and turns separators into forward slashes. Example: mapDir C:\m and
            // path C:\m\tex\a.png give "tex/a.png".
            return full.Substring(root.Length).TrimStart('\\', '/').Replace('\\', '/');
        }

        internal static partial class Ws
        {
            /// <summary>
            /// Each property reads EditorUi.Pal on every call, so a palette change takes effect
            /// without any cache reset.
            /// </summary>
            internal static Color Text { get { return EditorUi.Pal.Text; } }
            internal static Color Muted { get { return EditorUi.Pal.Muted; } }
            internal static Color Faint { get { return EditorUi.Pal.Faint; } }
            internal static Color Accent { get { return EditorUi.Pal.Accent; } }
            internal static Color AccentHover { get { return EditorUi.Pal.AccentHover; } }
            internal static Color Ink { get { return EditorUi.Pal.AccentInk; } }
            internal static Color Red { get { return EditorUi.Pal.Red; } }
            internal static Color Paper { get { return EditorUi.Pal.Paper; } }
            internal static Color PaperInk { get { return EditorUi.Pal.PaperInk; } }

            /// <summary>
            /// Memoises colours by difficulty text, with null stored as "". When the cache passes
            /// 256 entries it is emptied completely, which bounds memory for arbitrary user input.
            /// </summary>
            internal static Color Difficulty(string d)
            {
                d = d ?? "";
                Color c;
                if (DifficultyColors.TryGetValue(d, out c)) {
                    return c;
                }
                if (DifficultyColors.Count > 256) {
                    DifficultyColors.Clear();
                }
                c = DifficultyOf(d);
                DifficultyColors[d] = c;
                return c;
            }

            private static Color DifficultyOf(string d)
            {
                // Trimmed and lower-cased, so German and English names of a level map to the same
                // colour. Anything else falls through to a neutral grey-brown.
                switch (d.Trim().ToLowerInvariant()) {
                    case "leicht":
                    case "easy":
                        return new Color(0.42f, 0.72f, 0.33f);
                    case "mittel":
                    case "medium":
                        return new Color(0.93f, 0.74f, 0.25f);
                    case "schwer":
                    case "hard":
                        return new Color(0.94f, 0.5f, 0.22f);
                    case "extrem":
                    case "extreme":
                        return new Color(0.86f, 0.28f, 0.26f);
                    default:
                        return new Color(0.5f, 0.45f, 0.4f);
                }
            }
        }
    }
}
