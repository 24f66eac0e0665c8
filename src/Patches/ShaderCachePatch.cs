using HarmonyLib;
using System.Collections.Concurrent;
using UnityEngine;

namespace RoundsDashLoader.Patches
{
    /// <summary>
    /// Thread-safe cache for Shader.Find patch
    /// </summary>
    [HarmonyPatch(typeof(Shader), nameof(Shader.Find))]
    public static class ShaderCachePatch
    {
        /// <summary>
        /// Ordinal keys, so names differing only in case are cached separately. Entries are never
        /// removed.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Shader> ShaderCache =
            new ConcurrentDictionary<string, Shader>(
                System.StringComparer.Ordinal // Faster string comparison
            );

        [HarmonyPrefix]
        public static bool Prefix(string name, ref Shader __result)
        {
            // Fast-path: return cached shader if exists
            if (string.IsNullOrEmpty(name))
                return true;

            // A hit returns the stored shader without calling the engine lookup.
            if (ShaderCache.TryGetValue(name, out var cached))
            {
                __result = cached;
                return false; // Skip original method
            }

            return true; // Let original method execute
        }

        /// <summary>
        /// Harmony runs this even when the prefix skipped the original. Lookups that return null
        /// are not cached, so they reach the engine every time.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(string name, Shader __result)
        {
            // Add result to cache if valid
            if (!string.IsNullOrEmpty(name) && __result != null)
            {
                ShaderCache[name] = __result;
            }
        }
    }
}
