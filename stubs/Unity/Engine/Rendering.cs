// Stand-in for UnityEngine.Rendering: the enums and settings the plug-in names, command buffers
// that record nothing, and the render pipeline's events (never raised: nothing renders).
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowSamplingMode { CompareDepths = 0, RawDepth = 1, None = 2 }
}
