// Stand-in for MonoMod.Utils: its IL method copier is not rebuilt here. Generate reports that no copy
// can be made; the plug-in's caller (LevelQuarantine) then runs the hook through its own fallback.
using System;
using System.Reflection;

namespace MonoMod.Utils
{
    public sealed class DynamicMethodDefinition
    {
        private readonly MethodBase _method;

        public DynamicMethodDefinition(MethodBase method) { _method = method ?? throw new ArgumentNullException(nameof(method)); }

        public MethodInfo Generate() =>
            throw new NotSupportedException("Kein IL-Kopierer in dieser Umgebung: " + _method.DeclaringType?.Name + "." + _method.Name);
    }
}
