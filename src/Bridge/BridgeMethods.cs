using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace LorviNex.Bridge
{
    internal static partial class BridgeMethods
    {
        private static Texture _lightMapBefore;
        private static readonly Dictionary<string, Handler> Handlers = new();
        /// <summary>
        /// Guards every access to Handlers, since the Dictionary is not thread-safe.
        /// </summary>
        private static readonly object HandlersLock = new();

        /// <summary>
        /// Patch merge replaces arrays wholesale instead of appending, and a null in the patch
        /// overwrites the existing value rather than being skipped.
        /// </summary>
        private static readonly JsonMergeSettings PatchMerge = new()
        {
            MergeArrayHandling = MergeArrayHandling.Replace,
            MergeNullValueHandling = MergeNullValueHandling.Merge,
        };
    }
}
