using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Scripting;

namespace RoundsDashLoader.Patches
{
    /// <summary>
    /// Pauses GC cycles during active combat and releases them between rounds,
    /// and guards physics and player reset code against destroyed objects.
    /// </summary>
    [HarmonyPatch]
    public static class CombatOptimizationPatch
    {
        public static bool IsInCombat { get; private set; } = false;

        public static void SetCombatMode(bool active)
        {
            // Repeated calls with the same state return early, so the GC mode is only set when the
            // state changes.
            if (IsInCombat == active) return;
            IsInCombat = active;

            if (active)
            {
                // Pause the GC during combat to eliminate frame drops from garbage collection
                try { GarbageCollector.GCMode = GarbageCollector.Mode.Disabled; } catch { }
            }
            else
            {
                // Re-enable GC between rounds
                try { GarbageCollector.GCMode = GarbageCollector.Mode.Enabled; } catch { }
            }
        }

        /// <summary>
        /// StartGame and DoStartGame both switch combat on, because either one can begin a match.
        /// </summary>
        [HarmonyPatch(typeof(GM_ArmsRace), "StartGame")]
        [HarmonyPostfix]
        public static void Postfix_StartGame()
        {
            SetCombatMode(true);
        }

        [HarmonyPatch(typeof(GM_ArmsRace), "DoStartGame")]
        [HarmonyPostfix]
        public static void Postfix_DoStartGame()
        {
            SetCombatMode(true);
        }

        [HarmonyPatch(typeof(GM_ArmsRace), "PointOver")]
        [HarmonyPrefix]
        public static void Prefix_PointOver()
        {
            SetCombatMode(false);
        }

        [HarmonyPatch(typeof(GM_ArmsRace), "RoundOver")]
        [HarmonyPrefix]
        public static void Prefix_RoundOver()
        {
            SetCombatMode(false);
        }

        [HarmonyPatch(typeof(GM_ArmsRace), "GameOver")]
        [HarmonyPrefix]
        public static void Prefix_GameOver()
        {
            SetCombatMode(false);
        }

        /// <summary>
        /// GC is turned back on both when picking starts and when it finishes, so it is never
        /// paused while cards are picked.
        /// </summary>
        [HarmonyPatch(typeof(CardChoice), "StartPick")]
        [HarmonyPrefix]
        public static void Prefix_StartPick()
        {
            SetCombatMode(false);
        }

        [HarmonyPatch(typeof(CardChoice), "RPCA_DonePicking")]
        [HarmonyPostfix]
        public static void Postfix_DonePicking()
        {
            SetCombatMode(false);
        }

        /// <summary>
        /// Leaving or losing the connection mid-round fires none of the hooks above; the menu
        /// scene loads again then, and its wake ends combat.
        /// </summary>
        [HarmonyPatch(typeof(MainMenuHandler), "Awake")]
        [HarmonyPostfix]
        public static void Postfix_MainMenuAwake()
        {
            SetCombatMode(false);
        }

        // Physics collision guard (null check/exception prevention).
        [HarmonyPatch(typeof(NetworkPhysicsObject), "OnCollisionEnter2D")]
        [HarmonyPrefix]
        public static bool Prefix_OnCollisionEnter2D(NetworkPhysicsObject __instance, Collision2D collision)
        {
            // Returning false skips the original handler, so the collision is dropped instead of
            // throwing on missing objects.
            if (__instance == null || __instance.photonView == null ||
                collision == null || collision.contacts == null || collision.contacts.Length == 0)
            {
                return false;
            }
            return true;
        }

        // Player reset guard (null check/exception prevention).
        [HarmonyPatch(typeof(Player), "FullReset")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        public static bool Prefix_PlayerFullReset(Player __instance)
        {
            if (__instance == null || __instance.gameObject == null || __instance.data == null)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Safe post-plugin resolution to apply guards only to targets actually loaded into memory.
        /// </summary>
        public static void ApplyDynamicGuards(Harmony harmony)
        {
            try
            {
                // ModdingUtils PlayerPatchFullReset guard (resolved at runtime)
                Type modUtilsFullRes = AccessTools.TypeByName("ModdingUtils.Patches.PlayerPatchFullReset");
                if (modUtilsFullRes != null)
                {
                    MethodInfo m = AccessTools.Method(modUtilsFullRes, "Prefix");
                    if (m != null)
                    {
                        // Priority.First lets this guard run before the ModdingUtils prefix and skip
                        // it for a destroyed player.
                        HarmonyMethod guard = new HarmonyMethod(typeof(CombatOptimizationPatch), nameof(Guard_ModdingUtils_Prefix))
                        {
                            priority = Priority.First
                        };
                        harmony.Patch(m, prefix: guard);
                    }
                }
            }
            catch {}
        }

        /// <summary>
        /// A false return skips only the ModdingUtils prefix; whether FullReset itself runs depends
        /// on the other prefixes.
        /// </summary>
        public static bool Guard_ModdingUtils_Prefix(Player __0)
        {
            if (__0 == null || __0.gameObject == null)
            {
                return false;
            }
            return true;
        }
    }
}
