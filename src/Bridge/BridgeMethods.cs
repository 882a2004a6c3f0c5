/*
 * Adds one private static texture field to the partial bridge class.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace LorviNex.Bridge
{
    internal static partial class BridgeMethods
    {
        /// <summary>
        /// Static, so all parts of this partial class share one value.
        /// </summary>
        private static Texture _lightMapBefore;
    }
}
