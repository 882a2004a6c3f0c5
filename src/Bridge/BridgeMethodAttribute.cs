using System;

namespace LorviNex.Bridge
{
    /// <summary>
    /// Marks a bridge method outside the built-in table: <c>[BridgeMethod("name")]</c> on a
    /// <c>static void M(JObject p, EditorBridge.Job job)</c> in this namespace;
    /// BridgeMethods.CollectAttributed registers it under <see cref="Name"/>.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
    internal sealed class BridgeMethodAttribute : Attribute
    {
        internal BridgeMethodAttribute(string name) => Name = name;

        /// <summary>The method name callers send, e.g. "debug.rock".</summary>
        internal string Name { get; }
    }
}
