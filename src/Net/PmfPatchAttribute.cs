using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LorviNex.Net
{
    /// <summary>Ordnet eine Harmony-Patch-Klasse einem Patch-Bereich zu.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    internal sealed class PmfPatchAttribute : Attribute
    {
        /// <summary>
        /// Name of the patch group, e.g. "lobby" for the connect and menu patches.
        /// </summary>
        internal readonly string Area;
        internal PmfPatchAttribute(string area) { Area = area; }
    }

    /// <summary>Markiert eine Startmethode samt ihrer Reihenfolge.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class PmfBootAttribute : Attribute
    {
        /// <summary>
        /// Sort key for startup methods, e.g. 5 for the app version hook and 30 for the callback
        /// flusher.
        /// </summary>
        internal readonly int Order;
        internal PmfBootAttribute(int order = 0) { Order = order; }
    }

    /// <summary>Umgebung, die den Startmethoden übergeben wird.</summary>
    internal sealed class BootContext
    {
        /// <summary>
        /// Members are plain fields set by whoever builds the context; nothing here checks them for
        /// null.
        /// </summary>
        internal Harmony Harmony;
        internal GameObject Host;
        internal ConfigFile Config;
    }
}
