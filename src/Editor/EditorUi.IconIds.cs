/*
 * Defines nested editor UI types: an icon enum whose later members are aliases of earlier glyphs,
 * a value type for items in a top row of controls, a text entry record, and small enums for stage
 * status and loot mode. The only code here is data. There are no methods, so any behaviour tied to
 * these types lives elsewhere in the partial class.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using LorviNex.Build;
using LorviNex.Format;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using Zorro.Core;
using Object = UnityEngine.Object;

namespace LorviNex.Editor
{
    internal sealed partial class EditorUi : MonoBehaviour
    {
            /// <summary>
            /// Primary members take consecutive values starting at zero with None. Each alias after
            /// the comment reuses one of those values, so an alias and its glyph compare equal. The
            /// two cannot both appear as case labels in one switch.
            /// </summary>
            internal enum IconId
            {
                None,
                ChevronRight, ChevronDown, ChevronUp, Check, Close,
                Plus, Minus, Eye, EyeOff, Grip, Search, Undo, Redo, Save, Play,
            Info, Globe, Dot, Warn, Folder, Target, Trash, Copy, Move, Rotate, Scale, Cursor,
                Sculpt, Polygon, Floor, Wall, Ceiling, Room, Layers, Sun, Map, Box, Tree, Wind, Fire, Carry,
                Grid, List, Tiles, Refresh, Camera, Person, Cloud, Sparkle, Island, Hierarchy, Help, Pencil, Route, Settings, Exit, Align,
                // Names other pieces use, drawn with the nearest glyph above.
                Add = Plus, Empty = None, Item = Box, Prefab = Box, Scatter = Tree, ScatterField = Tiles, PolyFlyer = Polygon,
                Hazard = Warn, Warning = Warn, Error = Warn, Group = Hierarchy, Rename = Pencil, Brush = Pencil,
                ArrowDown = ChevronDown, Down = ChevronDown, ArrowUp = ChevronUp, Right = ChevronRight,
                Cog = Settings, Crosshair3D = Target, Drag = Grip, Droplet = Cloud, Flame = Fire, Wave = Wind,
                Repeat = Refresh, Stop = Close, Music = Sparkle, Airplane = Route
            }

            /// <summary>
            /// A struct, so storing or passing an item copies it, and changing a copy leaves the
            /// stored one unchanged. Click is the action the item carries.
            /// </summary>
            private struct TopItem
            {
                internal string Label;
                internal string Short;
                internal string Key;
                internal string Tip;
                internal IconId Icon;
                internal bool Active;
                internal bool Menu;
                internal bool Primary;
                internal bool Separator;
                internal bool Enabled;
                internal Action Click;
            }

            /// <summary>
            /// Key is a 64-bit value and Loc an int, paired with the text they belong to.
            /// </summary>
            private struct TxtEntry
            {
                internal long Key;
                internal int Loc;
                internal string Text;
            }

            /// <summary>
            /// Three states, with Neutral as the default value of the type.
            /// </summary>
            private enum StageState
            {
                Neutral,
                Ok,
                Missing
            }

            /// <summary>
            /// Game is the default value, so an unset field of this type reads as Game.
            /// </summary>
            private enum LootMode
            {
                Game, Fixed, Pool
            }
    }
}
