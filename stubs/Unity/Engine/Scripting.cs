// Stand-in for UnityEngine.Scripting: the garbage collector mode and Preserve.
using System;

namespace UnityEngine.Scripting
{
    public static class GarbageCollector
    {
        public enum Mode { Disabled = 0, Enabled = 1, Manual = 2 }

        private static Mode s_Mode = Mode.Enabled;

        public static event Action<Mode> GCModeChanged;

        // The .NET collector cannot be switched off; the mode is kept for whoever reads it back.
        public static Mode GCMode
        {
            get => s_Mode;
            set
            {
                if (s_Mode == value) return;
                s_Mode = value;
                GCModeChanged?.Invoke(value);
            }
        }

        public static bool isIncremental => false;
        public static ulong incrementalTimeSliceNanoseconds { get; set; } = 3_000_000;
        public static bool CollectIncremental(ulong nanoseconds = 0) { GC.Collect(); return true; }
    }

    [AttributeUsage(AttributeTargets.All, Inherited = false)]
    public sealed class PreserveAttribute : Attribute { }
}
