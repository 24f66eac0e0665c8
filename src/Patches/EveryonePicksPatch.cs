using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace RoundsDashLoader.Patches
{
    /// <summary>
    /// Fixes EveryonePicks icon layout when the game is windowed by replacing
    /// its hardcoded 18px gap with one computed from the screen width.
    /// </summary>
    public static class EveryonePicksPatch
    {
        public static void Apply(Harmony harmony)
        {
            try
            {
                Type t = AccessTools.TypeByName("EveryonePicks.PickBoard");
                if (t == null) return;

                MethodInfo m = AccessTools.Method(t, "Draw");
                if (m == null) return;

                HarmonyMethod transpiler = new HarmonyMethod(typeof(EveryonePicksPatch), nameof(Transpiler));
                harmony.Patch(m, transpiler: transpiler);
            }
            catch {}
        }

        /// <summary>
        /// Rewrites the constant 18 stored into local 8 so the gap becomes Screen.width - local 5 -
        /// 18, worked out each frame.
        /// </summary>
        public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> originalCode = instructions.ToList();
            MethodInfo getWidth = AccessTools.PropertyGetter(typeof(Screen), nameof(Screen.width));

            // Stops one short so that i + 1 is always valid; the final instruction is emitted
            // after the loop.
            for (int i = 0; i < originalCode.Count - 1; i++)
            {
                if (originalCode[i].opcode == OpCodes.Ldc_R4 &&
                    Convert.ToSingle(originalCode[i].operand) == 18f)
                {
                    if (originalCode[i + 1].opcode == OpCodes.Stloc_S || 
                        originalCode[i + 1].opcode == OpCodes.Stloc)
                    {
                        int localIndex = -1;
                        // Depending on how the operand is given, the local index is read from a
                        // LocalBuilder, an int or a byte.
                        if (originalCode[i + 1].operand is LocalBuilder builder)
                        {
                            localIndex = builder.LocalIndex;
                        }
                        else if (originalCode[i + 1].operand is int intVal) localIndex = intVal;
                        else if (originalCode[i + 1].operand is byte byteVal) localIndex = byteVal;

                        // Indices 8 and 5 are tied to the compiled layout of PickBoard.Draw; if
                        // that method's locals change, the rewrite quietly stops matching or reads
                        // the wrong local.
                        if (localIndex == 8)
                        {
                            // Emit dynamic gap load: (float)Screen.width - local 5 - 18
                            yield return new CodeInstruction(OpCodes.Call, getWidth);
                            // Screen.width is an int and must become a float before it is
                            // subtracted from the float local.
                            yield return new CodeInstruction(OpCodes.Conv_R4);
                            yield return new CodeInstruction(OpCodes.Ldloc_S, 5);
                            yield return new CodeInstruction(OpCodes.Sub);
                            yield return new CodeInstruction(OpCodes.Ldc_R4, 18f);
                            yield return new CodeInstruction(OpCodes.Sub);

                            // Store gap
                            yield return new CodeInstruction(originalCode[i + 1].opcode, originalCode[i + 1].operand);
                            // The original store was already re-emitted with its own operand, so
                            // it is skipped here.
                            i++;
                            continue;
                        }
                    }
                }

                yield return originalCode[i];
            }

            if (originalCode.Count > 0)
            {
                yield return originalCode[originalCode.Count - 1];
            }
        }
    }
}
