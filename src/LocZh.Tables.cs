using System.Collections.Generic;

namespace LorviNex
{
    internal static partial class LocZh
    {
        // The Chinese tables, in their plainest form: empty, so every text falls back to English
        // (see Loc).
        static LocZh()
        {
            _exact = new Dictionary<string, string>();
            _patterns = new string[0, 2];
        }
    }
}
