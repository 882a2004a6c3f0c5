/*
 * Holds the nested helper types of EditorUi: value keys and bar states that tell when cached text
 * sizes or bar contents must be rebuilt, callback holders that write edits into PropSpec, LookSpec
 * and MotionSpec objects and then call Change on the UI, plain records for menus, drag-and-drop,
 * outline trees and overlay labels, a colour palette, and a small vector-icon rasterizer. The key
 * and state structs compare field by field, so a caller can keep the last value and skip work
 * while nothing differs. The callback holders capture the spec and the EditorUi in their
 * constructors, and several of their fields (Look, Set, M) must be assigned by the caller before
 * the delegates fire. Shape collects lines, fills and circles in unit-square coordinates and turns
 * them into a white texture whose alpha carries the drawing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using LorviNex.Format;
using UnityEngine;

namespace LorviNex.Editor
{
    internal sealed partial class EditorUi : MonoBehaviour
    {
        // Schlüssel für den Cache der Textmaße.
        private struct MeasureKey : IEquatable<MeasureKey>
        {
            /// <summary>
            /// Style and Font are compared by reference in Equals, so two separate but identical
            /// GUIStyle objects produce two separate cache entries.
            /// </summary>
            internal GUIStyle Style;
            internal string Text;
            internal Font Font;
            internal int Size;
            internal FontStyle Face;
            internal bool Wrap;
            internal bool Rich;
            internal float Width;

            /// <summary>
            /// Cheap fields are checked first and the text last. Width uses float.Equals, so two
            /// NaN widths count as equal, which a plain == would not.
            /// </summary>
            public bool Equals(MeasureKey o)
            {
                return (object)Style == (object)o.Style && (object)Font == (object)o.Font && Size == o.Size && Face == o.Face
                    && Wrap == o.Wrap && Rich == o.Rich && Width.Equals(o.Width) && string.Equals(Text, o.Text, StringComparison.Ordinal);
            }

            public override bool Equals(object obj) => obj is MeasureKey k && Equals(k);

            public override int GetHashCode()
            {
                // Font, Wrap and Rich are left out of the hash. That is allowed because equal keys
                // always agree on the hashed fields; those keys just share buckets more often.
                // Style hashes by identity to match the reference comparison in Equals, and a null
                // Text adds 0.
                return (((RuntimeHelpers.GetHashCode(Style) * 31 + (Text?.GetHashCode() ?? 0)) * 31 + Size) * 31 + (int)Face) * 31 + Width.GetHashCode();
            }
        }

        // Zustand der oberen Leiste; nur bei einer Änderung wird neu aufgebaut.
        private struct TopState
        {
            /// <summary>
            /// Compared by reference in Same, so swapping in another tools object counts as a
            /// change even if its contents match.
            /// </summary>
            internal EditorTools Tools;
            internal int Loc;
            internal int Tool;
            internal int DrawKind;
            internal int Undo;
            internal int Redo;
            internal bool HasMap;
            internal bool Rock;
            internal bool Carry;
            internal bool Dirty;
            internal bool Help;
            internal bool HasPlane;
            internal float PlaneY;
            internal float CarryDist;
            internal long Save;
            internal string Focus;

            /// <summary>
            /// Takes the other state by in so the many-field struct is not copied. Focus is
            /// compared ordinally, and two null values are equal.
            /// </summary>
            internal bool Same(in TopState o)
            {
                return (object)Tools == (object)o.Tools && Loc == o.Loc && Tool == o.Tool && DrawKind == o.DrawKind && Undo == o.Undo
                    && Redo == o.Redo && HasMap == o.HasMap && Rock == o.Rock && Carry == o.Carry && Dirty == o.Dirty && Help == o.Help
                    && HasPlane == o.HasPlane && PlaneY.Equals(o.PlaneY) && CarryDist.Equals(o.CarryDist) && Save == o.Save
                    && string.Equals(Focus, o.Focus, StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Label, key, active flag, icon and click action are fixed at construction. Color and
        /// KeepOpen stay writable so they can be set after the item is built.
        /// </summary>
        private sealed class MenuItem
        {
            internal readonly string Label;
            internal readonly string Key;
            internal readonly bool Active;
            internal readonly IconId Icon;
            internal readonly Action Click;
            /// <summary>
            /// Null means no colour was given for this item.
            /// </summary>
            internal Color? Color;
            internal bool KeepOpen;

            internal MenuItem(string label, string key, bool active, IconId icon, Action click)
            {
                Label = label;
                Key = key;
                Active = active;
                Icon = icon;
                Click = click;
            }
        }

        // Zustand der unteren Leiste.
        private struct BottomState
        {
            internal int Loc;
            internal int TagKind;
            internal int TagIndex;
            internal bool HasHover;
            internal bool OnGround;
            internal bool HasOpen;
            internal bool HasTag;
            internal float Speed;
            internal float Open;
            internal Vector3 Hover;
            internal string Dock;

            /// <summary>
            /// Hover uses Vector3.Equals, which is exact per component, unlike Vector3 == which
            /// allows a small tolerance; a tiny hover movement therefore counts as a change.
            /// </summary>
            internal bool Same(in BottomState o)
            {
                return Loc == o.Loc && TagKind == o.TagKind && TagIndex == o.TagIndex && HasHover == o.HasHover && OnGround == o.OnGround
                    && HasOpen == o.HasOpen && HasTag == o.HasTag && Speed.Equals(o.Speed) && Open.Equals(o.Open) && Hover.Equals(o.Hover)
                    && string.Equals(Dock, o.Dock, StringComparison.Ordinal);
            }
        }

        // Was gerade gezogen wird: ein Prefab, eine Gefahr oder ein vorhandener Eintrag.
        internal struct DragPayload
        {
            internal DragKind Kind;
            internal string Name;
            internal Sel Entry;
            internal string Label;
            internal Texture Icon;

            /// <summary>
            /// Two None payloads are never the same, so an empty payload matches nothing, not even
            /// another empty one. Prefab and hazard payloads match by Name alone, entry payloads
            /// through Sel.Equals, and Label and Icon are ignored.
            /// </summary>
            internal bool Same(DragPayload o)
            {
                if (Kind == o.Kind && Kind != DragKind.None)
                {
                    if (Kind != DragKind.Entry) return Name == o.Name;
                    return Entry.Equals(o.Entry);
                }
                return false;
            }

            /// <summary>
            /// Prefab and Hazard reuse the name as the label. Icon stays null in all three
            /// factories.
            /// </summary>
            internal static DragPayload Prefab(string prefab) =>
                new DragPayload { Kind = DragKind.Prefab, Name = prefab, Label = prefab };

            internal static DragPayload Hazard(string hazard) =>
                new DragPayload { Kind = DragKind.Hazard, Name = hazard, Label = hazard };

            internal static DragPayload Of(Sel entry, string label) =>
                new DragPayload { Kind = DragKind.Entry, Entry = entry, Label = label };
        }

        private sealed class GmCheck
        {
            internal bool Ok;
            internal bool Error;
            internal bool Always;
            internal string Text;
            internal string Button;
            internal string Tip;
            internal Action Act;
        }

        private sealed class HpGroup
        {
            internal string Title;
            internal string Note;
            internal IconId Icon;
            /// <summary>
            /// Readonly reference; entries are only added, never replaced as a list.
            /// </summary>
            internal readonly List<HpEntry> Entries = new List<HpEntry>();

            /// <summary>
            /// Appends a key-text pair. Entries keep the order of the Add calls, and duplicates are
            /// kept.
            /// </summary>
            internal void Add(string keys, string text)
            {
                Entries.Add(new HpEntry { Keys = keys, Text = text });
            }
        }

        // Die Rückrufe für die Felder eines Props, einmal gebaut statt in jedem Bild neu.
        private sealed class PropCalls
        {
            internal readonly PropSpec P;
            internal readonly Action<float[]> Pos;
            internal readonly Action<Vector3> Rot;
            internal readonly Action<int> Segment;
            internal readonly Action<List<int>> AlsoIn;
            internal readonly Func<(string, string), bool> BarkActive;
            internal readonly Action<(string, string)> BarkPick;
            internal readonly Action<string> Surface;
            internal readonly Action<LookSpec> Look;
            internal readonly Action<MotionSpec> Motion;
            internal readonly Action<string> When;
            internal readonly Action<float[]> Stretch;

            /// <summary>
            /// Every setter writes into the captured PropSpec p. Each delegate holds p and ui for
            /// as long as this object lives.
            /// </summary>
            internal PropCalls(EditorUi ui, PropSpec p)
            {
                P = p;
                Pos = v => { p.Pos = v; ui.Change(true, false, true); };
                Stretch = v =>
                {
                    // Each axis is clamped to at least 0.01, so a scale never reaches zero or goes
                    // negative; for example (0, -2, 3) is stored as (0.01, 0.01, 3). The incoming
                    // array needs at least three elements, and a new array is stored instead of v
                    // itself.
                    p.Scale = new[] { Mathf.Max(0.01f, v[0]), Mathf.Max(0.01f, v[1]), Mathf.Max(0.01f, v[2]) };
                    ui.Change(true, false, true);
                };
                // Stores the rotation as a new three-element array x, y, z.
                Rot = v => { p.Rot = new[] { v.x, v.y, v.z }; ui.Change(true, false, true); };
                Segment = v => { p.Segment = v; ui.Change(false, false, false); };
                AlsoIn = v => { p.AlsoIn = v; ui.Change(false, false, false); };
                // A null Bark counts as the empty option, so the entry whose second value is ""
                // shows as active when no bark is set.
                BarkActive = x => (p.Bark ?? "") == x.Item2;
                // Does nothing when the pick equals the current value, so a repeated pick does not
                // call Change. Picking "" stores null again, which keeps the null-as-empty rule of
                // BarkActive consistent.
                BarkPick = x =>
                {
                    if ((p.Bark ?? "") != x.Item2)
                    {
                        p.Bark = x.Item2 == "" ? null : x.Item2;
                        ui.Change(false, false, true);
                    }
                };
                Surface = v => { p.Surface = v; ui.Change(false, false, true); };
                Look = v => p.Look = v;
                Motion = v => p.Motion = v;
                When = v => p.When = v;
            }
        }

        private sealed class MatTarget
        {
            internal object Owner;
            internal string Title;
            /// <summary>
            /// Get and Set let the picker read and write the value without knowing the object it
            /// lives on.
            /// </summary>
            internal Func<string> Get;
            internal Action<string> Set;
            internal bool Original;
            internal bool GameOnly;
            internal Func<string> Warn;
            /// <summary>
            /// Auto starts true, and the German and English label and hint texts are defaults that
            /// each target can override.
            /// </summary>
            internal bool Auto = true;
            internal string AutoDe = "Automatisch";
            internal string AutoEn = "Automatic";
            internal string AutoHintDe = "vom Boden darunter";
            internal string AutoHintEn = "from the ground below";
        }

        private sealed class RefEq : IEqualityComparer<object>
        {
            internal static readonly RefEq Instance = new RefEq();

            /// <summary>
            /// The object parameters make == a reference comparison, so any overridden Equals or
            /// operator on the stored objects is bypassed. The new keyword hides the inherited
            /// static object.Equals(object, object).
            /// </summary>
            public new bool Equals(object a, object b) => a == b;

            /// <summary>
            /// Identity hash that matches the reference comparison and ignores any GetHashCode
            /// override.
            /// </summary>
            public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
        }

        // Die Rückrufe für ein Aussehen; legt es erst an, wenn etwas gesetzt wird, und räumt es leer wieder weg.
        private sealed class LookCtx
        {
            private readonly EditorUi _ui;
            internal string Id;
            internal string MoreId;
            internal LookSpec Look;
            internal Action<LookSpec> Set;
            internal bool MoreSet;
            internal string Pattern;
            internal readonly Action<string> Color1;
            internal readonly Action<string> Color2;
            internal readonly Func<(string, string), bool> PatternActive;
            internal readonly Action<(string, string)> PatternPick;
            internal readonly Action<float?> Smooth;
            internal readonly Action<float?> Metal;
            internal readonly Action<float?> Glow;
            internal readonly Action<float?> Opacity;
            internal readonly Action Done;

            /// <summary>
            /// Look and Set are not assigned here; Set must be in place before any callback that
            /// goes through Ensure runs.
            /// </summary>
            internal LookCtx(EditorUi ui, string id)
            {
                _ui = ui;
                Id = id;
                // Derived id for the secondary section: id "wall" gives "wall.more".
                MoreId = id + ".more";
                Done = DoDone;
                Color1 = v => { Ensure().Color = v; DoDone(); };
                // Writes to Look directly instead of going through Ensure.
                Color2 = v => { Look.Color2 = v; DoDone(); };
                PatternActive = x => x.Item2 == Pattern;
                // Picking "solid" stores null instead of the word, so solid is represented by
                // having no pattern.
                PatternPick = x => { Ensure().Pattern = x.Item2 == "solid" ? null : x.Item2; DoDone(); };
                // The four slider callbacks create the spec if needed and write the value, without
                // running DoDone.
                Smooth = v => Ensure().Smoothness = v;
                Metal = v => Ensure().Metallic = v;
                Glow = v => Ensure().Glow = v;
                Opacity = v => Ensure().Opacity = v;
            }

            /// <summary>
            /// Creates the spec only on the first write and passes it to Set at once, so Set
            /// receives it before any field is written on it.
            /// </summary>
            internal LookSpec Ensure()
            {
                if (Look == null)
                {
                    Look = new LookSpec();
                    Set(Look);
                }
                return Look;
            }

            /// <summary>
            /// Keeps the section open after the edit and reapplies the open state of the more
            /// section, with MoreSet as its default. If LookApplier.IsEmpty reports the spec as
            /// empty, the owner gets null instead of an empty spec; Change runs in both cases.
            /// </summary>
            private void DoDone()
            {
                _ui.InKeepOpen(Id, true);
                _ui.InKeepOpen(MoreId, _ui.IsOpen(MoreId, MoreSet));
                if (Look != null && LorviNex.Build.LookApplier.IsEmpty(Look))
                    Set(null);
                _ui.Change(false, false, true);
            }
        }

        private sealed class MotionCtx
        {
            private readonly EditorUi _ui;
            internal MotionSpec M;
            internal Action<MotionSpec> Set;
            internal readonly Action<float[]> RotAxis;
            internal readonly Action<float[]> SwingAxis;
            internal readonly Action<float[]> Pivot;
            internal readonly Func<float, bool> SpeedActive;
            internal readonly Action<float> SpeedPick;
            internal readonly Action<HitSpec> Hit;

            /// <summary>
            /// M and Set are assigned by the caller. The axis and speed callbacks read M.Rotate or
            /// M.Swing directly, so M and the part they touch must exist when they fire.
            /// </summary>
            internal MotionCtx(EditorUi ui)
            {
                _ui = ui;
                RotAxis = a => { M.Rotate.Axis = a; _ui.Change(false, false, true); };
                SwingAxis = a => { M.Swing.Axis = a; _ui.Change(false, false, true); };
                // Mathf.Approximately allows for float rounding, so a stored speed still matches
                // its button when the two values differ only in the last bits.
                SpeedActive = x => Mathf.Approximately(M.Rotate.Speed, x);
                SpeedPick = x => { M.Rotate.Speed = x; _ui.Change(false, false, true); };
                Pivot = v => { M.Pivot = v; _ui.Change(false, false, true); };
                // Setting the hit spec runs Tidy, which may clear the whole motion through
                // Set(null). After that the motion section is kept open.
                Hit = h =>
                {
                    M.Hit = h;
                    Tidy();
                    _ui.InKeepOpen("motion", true);
                };
            }

            /// <summary>
            /// Clears only when the motion reports itself empty and has no hit. A null M is left
            /// alone.
            /// </summary>
            private void Tidy()
            {
                if (M != null && M.IsEmpty && M.Hit == null)
                    Set(null);
            }
        }

        private sealed class OvMusicLabel
        {
            internal bool On;
            internal string Label;
            internal string HeightText;
            internal int Loc = -1;
            /// <summary>
            /// Starts as NaN. The null HeightText check forces the first build anyway, which
            /// matters because float.Equals treats NaN as equal to NaN.
            /// </summary>
            internal float HeightY = float.NaN;

            /// <summary>
            /// Rebuilds the text only when y changes or nothing is cached, so a still height is not
            /// formatted every frame. The format {0:0} rounds to a whole number: y = 12.6 gives " ·
            /// height 13" in English. The cache is keyed on y, so the label given at build time is
            /// kept while y stays the same.
            /// </summary>
            internal string WithHeight(string label, float y)
            {
                if (HeightText == null || !HeightY.Equals(y))
                {
                    HeightY = y;
                    HeightText = label + LorviNex.Loc.Tr(string.Format(" · Höhe {0:0}", y), string.Format(" · height {0:0}", y));
                }
                return HeightText;
            }
        }

        private sealed class Posten
        {
            internal ForgeTag.Kind Kind;
            internal int Index;
            internal string Gebiet;
            internal string Kategorie;
            internal string Name;
            internal string Anzeige;
            internal string Detail;
            internal string AnzeigeBlass;
            internal int Ebene;
            internal string Bucket;
            internal int BucketOrder;
        }

        private sealed class OlKat
        {
            internal string Key;
            internal string KKey;
            internal string Anzeige;
            internal string Anzahl;
            internal List<Posten> Items;
        }

        private sealed class OlEbeneNode
        {
            internal int Key;
            internal List<Posten> Liste;
            internal List<OlKat> Kats;
            internal string EKey;
            internal string Was;
            internal string Titel;
            internal string TitelAktiv;
            internal string Anzahl;
        }

        private sealed class OlGebietNode
        {
            internal string Key;
            internal List<Posten> Value;
            internal List<OlEbeneNode> Ebenen;
            internal string GKey;
            internal string Name;
            internal string NameShown;
            internal string Anzahl;
            internal bool Frei;
            internal string AuchInSrc;
            internal string AuchInDetail;
            internal string PlusMut;
            internal string PlusAcc;
            internal bool Skip;
            internal int PlusN = -1;
            /// <summary>
            /// LastY starts as NaN, which is unequal to every number under ==, and PlusN starts at
            /// -1.
            /// </summary>
            internal float LastY = float.NaN;
        }

        private sealed class OlAbt
        {
            internal string Key;
            internal string BKey;
            internal string Pre;
            internal string Label;
            internal string Detail;
            internal List<Posten> Items;
            internal Color Color;
            internal int Slot;
            internal IconId Icon;
            internal Dictionary<string, string> AuchIn;
        }

        private sealed class OvMarkerLabel
        {
            internal Vector2 At;
            internal Vector3 World;
            internal Rect Pill;
            internal string Text;
            internal Color Color;
            internal ForgeTag.MarkerType Type;
            internal bool Selected;
            internal int Index;
            internal int More;
            internal float Dy;
        }

        private sealed class OvZoneText
        {
            internal int Loc;
            internal int Index;
            internal string Kind;
            internal string Group;
            internal string Text;
            internal float Amount;
            internal int? Team;
        }

        private sealed class OvPlanetArea
        {
            internal float Until;
            internal Vector3 Center;
            internal Vector3 Dir;
            internal Vector3 LabelAt;
            internal float R;
            internal float Outer;
            internal float Inner;
            internal Vector3[] Poly;
            /// <summary>
            /// Starts at int.MinValue instead of 0.
            /// </summary>
            internal int Key = int.MinValue;
        }

        private sealed class OvAreaInfo
        {
            internal float Until;
            internal Vector3[] Outline;
            internal Vector3 LabelAt;
            internal int Key = int.MinValue;
            /// <summary>
            /// Created once with the object; only its contents change.
            /// </summary>
            internal readonly List<Vector3> Objects = new List<Vector3>();
        }

        // Die Farben des Menüs.
        internal static class Pal
        {
            /// <summary>
            /// The hex strings match colours below channel by channel. For example, f4 is 244, and
            /// 244 / 255 ≈ 0.957 is the red channel of Text. Muted, Faint, Accent and Red match
            /// their hex forms the same way.
            /// </summary>
            internal const string HexText = "#f4ebdd";
            internal const string HexMuted = "#a89a8a";
            internal const string HexFaint = "#786b60";
            internal const string HexAccent = "#f8b344";
            internal const string HexRed = "#e36352";
            internal static readonly Color Bg = new Color(0.125f, 0.106f, 0.094f, 1f);
            internal static readonly Color Bg2 = new Color(0.172f, 0.146f, 0.128f, 1f);
            internal static readonly Color Bg3 = new Color(0.205f, 0.176f, 0.155f, 1f);
            internal static readonly Color Hover = new Color(0.262f, 0.225f, 0.196f, 1f);
            internal static readonly Color Inset = new Color(0.078f, 0.066f, 0.06f, 1f);
            internal static readonly Color Line = new Color(0.335f, 0.286f, 0.247f, 1f);
            /// <summary>
            /// Same as Line at 55 % alpha.
            /// </summary>
            internal static readonly Color LineSoft = new Color(0.335f, 0.286f, 0.247f, 0.55f);
            internal static readonly Color Text = new Color(0.957f, 0.922f, 0.867f, 1f);
            internal static readonly Color Muted = new Color(0.66f, 0.604f, 0.541f, 1f);
            internal static readonly Color Faint = new Color(0.47f, 0.42f, 0.375f, 1f);
            internal static readonly Color Accent = new Color(0.973f, 0.702f, 0.267f, 1f);
            internal static readonly Color AccentHover = new Color(1f, 0.776f, 0.38f, 1f);
            internal static readonly Color AccentInk = new Color(0.165f, 0.102f, 0.051f, 1f);
            /// <summary>
            /// Same as Accent at 16 % alpha.
            /// </summary>
            internal static readonly Color AccentSoft = new Color(0.973f, 0.702f, 0.267f, 0.16f);
            internal static readonly Color Teal = new Color(0.33f, 0.73f, 0.68f, 1f);
            internal static readonly Color Red = new Color(0.89f, 0.39f, 0.32f, 1f);
            internal static readonly Color Green = new Color(0.55f, 0.78f, 0.36f, 1f);
            internal static readonly Color Paper = new Color(0.957f, 0.922f, 0.855f, 0.98f);
            internal static readonly Color PaperInk = new Color(0.231f, 0.18f, 0.141f, 1f);
            internal static readonly Color AxisX = new Color(0.95f, 0.4f, 0.34f, 1f);
            internal static readonly Color AxisY = new Color(0.5f, 0.84f, 0.42f, 1f);
            internal static readonly Color AxisZ = new Color(0.42f, 0.62f, 1f, 1f);
        }

        // Ein Symbol aus Linien, Flächen und Kreisen im Einheitsquadrat, das zu einer Textur gerechnet wird.
        private sealed class Shape
        {
            /// <summary>
            /// Polylines in unit-square coordinates, drawn with Stroke width. Fills are polygons,
            /// and Circles hold the centre, the radius and whether the circle is filled.
            /// </summary>
            internal readonly List<Vector2[]> Lines = new List<Vector2[]>();
            internal readonly List<Vector2[]> Fills = new List<Vector2[]>();
            internal readonly List<(Vector2, float, bool)> Circles = new List<(Vector2, float, bool)>();
            /// <summary>
            /// Line width as a fraction of the icon side: 0.085 on a 64-pixel texture is about 5.4
            /// pixels.
            /// </summary>
            internal float Stroke = 0.085f;

            /// <summary>
            /// The builders return this so calls can be chained.
            /// </summary>
            internal Shape L(params float[] xy)
            {
                Lines.Add(Pts(xy));
                return this;
            }

            internal Shape F(params float[] xy)
            {
                Fills.Add(Pts(xy));
                return this;
            }

            internal Shape C(float x, float y, float r)
            {
                Circles.Add((new Vector2(x, y), r, true));
                return this;
            }

            internal Shape R(float x, float y, float r)
            {
                Circles.Add((new Vector2(x, y), r, false));
                return this;
            }

            /// <summary>
            /// Repeats the first point at the end so the outline closes. Needs at least one x,y
            /// pair, otherwise pts[0] throws.
            /// </summary>
            internal Shape Closed(params float[] xy)
            {
                var pts = Pts(xy);
                var loop = new Vector2[pts.Length + 1];
                pts.CopyTo(loop, 0);
                loop[pts.Length] = pts[0];
                Lines.Add(loop);
                return this;
            }

            /// <summary>
            /// Angles are in degrees, counterclockwise as seen in the image because the sine is
            /// subtracted from y. There is one segment per 10 degrees, with at least 6: a 90-degree
            /// arc gives 9 segments and 10 points, and a 30-degree arc gives 6.
            /// </summary>
            internal Shape Arc(float cx, float cy, float r, float a0, float a1, bool arrow = false)
            {
                int steps = Mathf.Max(6, Mathf.CeilToInt(Mathf.Abs(a1 - a0) / 10f));
                var pts = new Vector2[steps + 1];
                for (int i = 0; i <= steps; i++)
                {
                    float rad = Mathf.Lerp(a0, a1, (float)i / steps) * Mathf.Deg2Rad;
                    pts[i] = new Vector2(cx + Mathf.Cos(rad) * r, cy - Mathf.Sin(rad) * r);
                }
                Lines.Add(pts);
                // The arrowhead is a V at the end point, built from the direction of the last
                // segment and its perpendicular. Both wings reach 0.15 back and 0.15 to the side,
                // so they sit at 45 degrees.
                if (arrow)
                {
                    var tip = pts[steps];
                    var dir = (pts[steps] - pts[steps - 1]).normalized;
                    var side = new Vector2(-dir.y, dir.x);
                    float len = 0.15f;
                    Lines.Add(new[] { tip - dir * len + side * len, tip, tip - dir * len - side * len });
                }
                return this;
            }

            internal Shape Q(float x0, float y0, float cx, float cy, float x1, float y1)
            {
                var pts = new Vector2[BodySize];
                for (int i = 0; i <= SmallSize; i++)
                {
                    float t = i / 12f;
                    float u = 1f - t;
                    // Quadratic Bézier point u²·P0 + 2ut·C + t²·P1 with u = 1 − t, running from
                    // (x0, y0) through the pull of (cx, cy) to (x1, y1).
                    pts[i] = new Vector2(u * u * x0 + 2f * u * t * cx + t * t * x1, u * u * y0 + 2f * u * t * cy + t * t * y1);
                }
                Lines.Add(pts);
                return this;
            }

            /// <summary>
            /// Pairs consecutive values into points. An odd trailing value is dropped, so five
            /// floats give two points.
            /// </summary>
            private static Vector2[] Pts(float[] xy)
            {
                var pts = new Vector2[xy.Length / 2];
                for (int i = 0; i < pts.Length; i++)
                    pts[i] = new Vector2(xy[i * 2], xy[i * 2 + 1]);
                return pts;
            }

            /// <summary>
            /// Each pixel centre is tested against every primitive, and the largest coverage wins,
            /// so overlapping parts merge into one shape. The colour is white and only alpha
            /// carries the icon. Apply(true) fills the mip chain, which together with trilinear
            /// filtering serves smaller draw sizes.
            /// </summary>
            internal Texture2D Rasterize(int size)
            {
                // HideAndDontSave keeps the texture out of the hierarchy and out of unused-asset
                // unloading, so whoever holds it has to destroy it.
                var tex = new Texture2D(size, size, TextureFormat.RGBA32, true) { hideFlags = HideFlags.HideAndDontSave };
                tex.filterMode = FilterMode.Trilinear;
                tex.wrapMode = TextureWrapMode.Clamp;
                var pixels = new Color[size * size];
                float scale = size;
                float half = Stroke * 0.5f;
                for (int y = 0; y < size; y++)
                {
                    for (int x = 0; x < size; x++)
                    {
                        // Samples at pixel centres and flips y. Texture row 0 is the bottom row in
                        // Unity, so shape y = 0 lands at the top edge of the image.
                        var p = new Vector2((x + 0.5f) / size, 1f - (y + 0.5f) / size);
                        float alpha = 0f;
                        // Coverage ramps over about one pixel: clamp01((half − distance) · size +
                        // 0.5) is 1 well inside the stroke, 0.5 exactly on its edge and 0 half a
                        // pixel outside. On size 64, a point 0.05 from the line gets (0.0425 −
                        // 0.05) · 64 + 0.5 = 0.02.
                        foreach (var line in Lines)
                            for (int i = 0; i + 1 < line.Length; i++)
                                alpha = Mathf.Max(alpha, Mathf.Clamp01((half - SegDist(p, line[i], line[i + 1])) * scale + 0.5f));
                        foreach (var fill in Fills)
                        {
                            float edge = float.MaxValue;
                            for (int i = 0; i < fill.Length; i++)
                                edge = Mathf.Min(edge, SegDist(p, fill[i], fill[(i + 1) % fill.Length]));
                            // The distance to the nearest edge becomes signed, positive inside by
                            // the even-odd test, so fills get the same one-pixel soft border as
                            // lines.
                            float signed = Inside(fill, p) ? edge : -edge;
                            alpha = Mathf.Max(alpha, Mathf.Clamp01(signed * scale + 0.5f));
                        }
                        foreach (var (center, radius, filled) in Circles)
                        {
                            float dist = (p - center).magnitude;
                            // Filled circles ramp at the radius. Open circles are rings of Stroke
                            // width centred on the radius.
                            alpha = Mathf.Max(alpha, filled
                                ? Mathf.Clamp01((radius - dist) * scale + 0.5f)
                                : Mathf.Clamp01((half - Mathf.Abs(dist - radius)) * scale + 0.5f));
                        }
                        pixels[y * size + x] = new Color(1f, 1f, 1f, alpha);
                    }
                }
                tex.SetPixels(pixels);
                tex.Apply(true);
                return tex;
            }

            /// <summary>
            /// Projects p onto segment ab and clamps the parameter to 0..1, so points beyond an end
            /// measure to that end: for a = (0,0), b = (1,0) and p = (2,1), t clamps to 1 and the
            /// distance is 1. A segment shorter than 0.001 is treated as the point a, which avoids
            /// dividing by almost zero.
            /// </summary>
            private static float SegDist(Vector2 p, Vector2 a, Vector2 b)
            {
                var ab = b - a;
                float t = ab.sqrMagnitude < 1e-06f ? 0f : Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
                return (p - (a + ab * t)).magnitude;
            }

            /// <summary>
            /// Even-odd ray test. An edge toggles the result when it straddles the horizontal line
            /// through p and crosses it to the right of p. The straddle check guarantees the two y
            /// values differ, so computing the crossing never divides by zero.
            /// </summary>
            private static bool Inside(Vector2[] q, Vector2 p)
            {
                bool inside = false;
                for (int i = 0, j = q.Length - 1; i < q.Length; j = i++)
                {
                    if (q[i].y > p.y != q[j].y > p.y && p.x < (q[j].x - q[i].x) * (p.y - q[i].y) / (q[j].y - q[i].y) + q[i].x)
                        inside = !inside;
                }
                return inside;
            }
        }

        private sealed class WoLabel
        {
            internal string Text;
            internal float At;
            internal int Loc = -1;
            /// <summary>
            /// Starts as NaN, which is unequal to every number under ==.
            /// </summary>
            internal float Value = float.NaN;
        }
    }
}
