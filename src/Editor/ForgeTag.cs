using Newtonsoft.Json;
using LorviNex.Format;
using Peak;
using System.Collections.Generic;
using UnityEngine;

namespace LorviNex.Editor
{
    // Breadcrumb the editor leaves on every object so a raycast hit can be
    // traced back to its TerrainObjectSpec / PropSpec / ScatterSpec.
    public sealed class ForgeTag : MonoBehaviour
    {
        public Kind kind;
        public int index;
        public MarkerType marker;

        public enum Kind { Terrain, Prop, Scatter, Marker, Hazard, Native, Segment, Rock }

        public enum MarkerType
        {
            SpawnPoint, Campfire, FogOrigin, FogWall, Weather, Summit, NadirStatue, BiomeStart, BiomeEnd,
            // No marker at all; Spawn is the map's spawn point under its short name.
            None, Spawn = SpawnPoint
        }

        /// <summary>
        /// The marker defaults to SpawnPoint and is meaningful only for Kind.Marker; other kinds
        /// store it unread.
        /// </summary>
        public static ForgeTag Attach(GameObject go, Kind kind, int index,
            MarkerType marker = MarkerType.SpawnPoint)
        {
            // Reuses an existing tag instead of stacking a second one, so a re-tagged object
            // always carries exactly one breadcrumb and its last kind, index and marker win.
            ForgeTag tag = go.GetComponent<ForgeTag>() ?? go.AddComponent<ForgeTag>();
            tag.kind = kind;
            tag.index = index;
            tag.marker = marker;
            return tag;
        }
    }

    // Exact identity of a keyboard-focused text box, by widget rectangle.
    // A name set with GUI.SetNextControlName wins; otherwise the name is
    // learned outside Layout from the box whose text editor sits at the
    // tracked rectangle, and a box that no longer matches loses its name.
    internal static class GuiFocus
    {
        private static readonly Dictionary<int, string> NameById = new Dictionary<int, string>();

        internal static void Track(string name, Rect rect)
        {
            int id = GUIUtility.keyboardControl;
            // No focused control (id 0) or an unnamed box leaves the table unchanged.
            if (id == 0 || string.IsNullOrEmpty(name))
            {
                return;
            }
            // During Layout the text editor state and rectangles are not final, so names are only
            // learned or dropped in later events.
            if (Event.current == null || Event.current.type == EventType.Layout)
            {
                return;
            }
            TextEditor editor = GUIUtility.QueryStateObject(typeof(TextEditor), id) as TextEditor;
            if (editor != null && editor.position == rect)
            {
                NameById[id] = name;
            }
            else if (NameById.TryGetValue(id, out string known) && known == name)
            {
                NameById.Remove(id);
            }
            // Control ids are reused across frames; past 512 names the table is simply cleared and
            // relearned rather than pruned.
            if (NameById.Count > 512)
            {
                NameById.Clear();
            }
        }

        internal static string Name()
        {
            // An explicit control name takes priority over any learned one.
            string focused = GUI.GetNameOfFocusedControl();
            if (!string.IsNullOrEmpty(focused))
            {
                return focused;
            }
            int id = GUIUtility.keyboardControl;
            if (id == 0 || !NameById.TryGetValue(id, out string name))
            {
                // An unknown or unfocused control yields an empty string, never null.
                return "";
            }
            return name;
        }
    }
}
