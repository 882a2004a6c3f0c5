// Stand-in for MonoMod.Utils: DynamicMethodDefinition copies a method's IL into a new static method (the
// instance as its first argument), with the tokens resolved for the method's own closed type, so a
// copy of a shared generic hook works for its instantiation only. Harmony reads the original IL.
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace MonoMod.Utils
{
    public sealed class DynamicMethodDefinition
    {
        private readonly MethodBase _method;

        public DynamicMethodDefinition(MethodBase method) { _method = method ?? throw new ArgumentNullException(nameof(method)); }

        public MethodInfo Generate()
        {
            var m = _method;
            var args = m.GetParameters().Select(p => p.ParameterType);
            if (!m.IsStatic) args = args.Prepend(m.DeclaringType.IsValueType ? m.DeclaringType.MakeByRefType() : m.DeclaringType);
            var copy = new DynamicMethod(m.Name, (m as MethodInfo)?.ReturnType ?? typeof(void), args.ToArray(), m.DeclaringType, true);
            var il = copy.GetILGenerator();
            foreach (var ci in PatchProcessor.GetOriginalInstructions(m, il))
            {
                foreach (var label in ci.labels) il.MarkLabel(label);
                foreach (var block in ci.blocks) Begin(il, block);
                Emit(il, ci.opcode, ci.operand);
                foreach (var block in ci.blocks) if (block.blockType == ExceptionBlockType.EndExceptionBlock) il.EndExceptionBlock();
            }
            return copy;
        }

        private static void Begin(ILGenerator il, ExceptionBlock block)
        {
            switch (block.blockType)
            {
                case ExceptionBlockType.BeginExceptionBlock: il.BeginExceptionBlock(); break;
                case ExceptionBlockType.BeginCatchBlock: il.BeginCatchBlock(block.catchType); break;
                case ExceptionBlockType.BeginExceptFilterBlock: il.BeginExceptFilterBlock(); break;
                case ExceptionBlockType.BeginFaultBlock: il.BeginFaultBlock(); break;
                case ExceptionBlockType.BeginFinallyBlock: il.BeginFinallyBlock(); break;
            }
        }

        private static void Emit(ILGenerator il, OpCode op, object operand)
        {
            switch (operand)
            {
                case null: il.Emit(op); break;
                case LocalBuilder v: il.Emit(op, v); break;
                case Label v: il.Emit(op, v); break;
                case Label[] v: il.Emit(op, v); break;
                case FieldInfo v: il.Emit(op, v); break;
                case ConstructorInfo v: il.Emit(op, v); break;
                case MethodInfo v: il.Emit(op, v); break;
                case Type v: il.Emit(op, v); break;
                case string v: il.Emit(op, v); break;
                case sbyte v: il.Emit(op, v); break;
                case byte v: il.Emit(op, v); break;
                case short v: il.Emit(op, v); break;
                case ushort v: il.Emit(op, (short)v); break;
                case int v: il.Emit(op, v); break;
                case long v: il.Emit(op, v); break;
                case float v: il.Emit(op, v); break;
                case double v: il.Emit(op, v); break;
                // Operand kinds not listed here, such as a calli signature, throw. MonoMod's own
                // DynamicMethodDefinition copies those too.
                default: throw new NotSupportedException("IL operand " + operand.GetType().Name + " of " + op.Name);
            }
        }
    }
}
