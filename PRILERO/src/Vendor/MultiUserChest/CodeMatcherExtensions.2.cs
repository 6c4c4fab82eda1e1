/*
 * Fluent helpers for Harmony's CodeMatcher used while rewriting IL. The out-parameter methods
 * capture the current position, a new label or the current operand, then return the same matcher
 * so a match chain can go on and use the captured value later. Print logs instructions near the
 * cursor, and IsVirtCall tests a single instruction.
 */
using HarmonyLib;
using System;
using System.Reflection;
using System.Reflection.Emit;

namespace PRILERO.Vendor.MultiUserChest
{
    internal static class CodeMatcherExtensions
    {
        public static CodeMatcher GetPosition(this CodeMatcher codeMatcher, out int position)
        {
            position = codeMatcher.Pos;
            return codeMatcher;
        }

        /// <summary>
        /// The new label is attached to the instruction at the cursor, so a branch emitted
        /// elsewhere can jump here.
        /// </summary>
        public static CodeMatcher AddLabel(this CodeMatcher codeMatcher, out Label label)
        {
            codeMatcher.CreateLabel(out label);
            return codeMatcher;
        }

        public static CodeMatcher GetOperand(this CodeMatcher codeMatcher, out object operand)
        {
            operand = codeMatcher.Operand;
            return codeMatcher;
        }

        /// <summary>
        /// Logs each instruction prefixed by its offset from the cursor. An index past the end
        /// stops the loop, and a failing lookup logs the exception message instead of throwing.
        /// </summary>
        internal static CodeMatcher Print(this CodeMatcher codeMatcher, int before, int after)
        {
            for (int i = -before; i <= after; i++)
            {
                int index = codeMatcher.Pos + i;
                if (index <= 0)
                {
                    continue;
                }
                if (index >= codeMatcher.Length)
                {
                    break;
                }

                try
                {
                    CodeInstruction instruction = codeMatcher.InstructionAt(i);
                    Log.LogCodeInstruction($"[{i}] " + instruction);
                }
                catch (Exception e)
                {
                    Log.LogCodeInstruction(e.Message);
                }
            }

            return codeMatcher;
        }

        /// <summary>
        /// Matches only callvirt, not call, and compares the declaring type's simple name, so its
        /// namespace is ignored.
        /// </summary>
        public static bool IsVirtCall(this CodeInstruction i, string declaringType, string name) => i.opcode == OpCodes.Callvirt && i.operand is MethodInfo method && method.DeclaringType?.Name == declaringType && method.Name == name;
    }
}
