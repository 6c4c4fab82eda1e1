/*
 * Helpers for Harmony's CodeMatcher: three copy out its position, a new label or the current
 * operand and hand the matcher back so a chain can go on, one logs nearby instructions, and one
 * tests for a named virtual call.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace PRILERO.Vendor.MultiUserChest {
  internal static class CodeMatcherExtensions {
    public static CodeMatcher GetPosition(this CodeMatcher codeMatcher, out int position) {
      position = codeMatcher.Pos;

      return codeMatcher;
    }

    public static CodeMatcher AddLabel(this CodeMatcher codeMatcher, out Label label) {
      codeMatcher.CreateLabel(out label);

      return codeMatcher;
    }

    public static CodeMatcher GetOperand(this CodeMatcher codeMatcher, out object operand) {
      operand = codeMatcher.Operand;

      return codeMatcher;
    }

    /// <summary>
    /// Offsets run from -before to after around Pos and skip anything outside the list: at Pos 0
    /// with before 2 and after 1, only [0] and [1] are logged. A failed lookup logs its message
    /// instead of throwing.
    /// </summary>
    internal static CodeMatcher Print(this CodeMatcher codeMatcher, int before, int after) {
      for (int i = -before; i <= after; i++) {
        var index = i;
        var step = codeMatcher.Pos + index;
        if (step < 0) {
          continue;
        }

        if (step >= codeMatcher.Length) {
          break;
        }

        try {
          CodeInstruction instruction = codeMatcher.InstructionAt(index);
          Log.LogCodeInstruction($"[{index}] " + instruction);
        }
        catch (Exception ex) {
          Log.LogCodeInstruction(ex.Message);
        }
      }

      return codeMatcher;
    }

    /// <summary>
    /// Only callvirt matches, and the declaring type is compared by its simple Name, so same-named
    /// types in other namespaces match too.
    /// </summary>
    public static bool IsVirtCall(this CodeInstruction i, string declaringType, string name) {
      if (i.opcode == OpCodes.Callvirt && i.operand is MethodInfo method
                                       && method.DeclaringType?.Name == declaringType
                                       && method.Name == name) return true;

      return false;
    }
  }
}
