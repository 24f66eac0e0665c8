using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RoundsDashLoader.Patches
{
    [HarmonyPatch]
    public static class IntroAndMenuSkipPatch
    {
        /// <summary>
        /// Resolved when the class is first used; if Skip is missing, the value is null and DoSkip
        /// does nothing.
        /// </summary>
        private static readonly MethodInfo SkipMethod = AccessTools.Method(typeof(SkipIntro), "Skip");
        public static bool IntroSkipped = false;

        private static void DoSkip(SkipIntro instance)
        {
            if (instance == null) return;
            try
            {
                if (SkipMethod != null) SkipMethod.Invoke(instance, null);
            }
            catch { }
        }

        [HarmonyPatch(typeof(SkipIntro), "Start")]
        [HarmonyPrefix]
        public static void Prefix_SkipIntroStart(SkipIntro __instance)
        {
            if (__instance != null)
            {
                // The flag is set before skipping, so Update does not call Skip a second time.
                IntroSkipped = true;
                DoSkip(__instance);
            }
            // Disable and destroy the game mode video object
            try
            {
                // GameObject.Find only finds active objects, so an inactive video object is left
                // alone.
                GameObject go = GameObject.Find("gameModeVideo");
                if (go != null)
                {
                    go.SetActive(false);
                    UnityEngine.Object.Destroy(go);
                }
            }
            catch {}
        }

        [HarmonyPatch(typeof(SkipIntro), "Update")]
        [HarmonyPrefix]
        public static bool Prefix_SkipIntroUpdate(SkipIntro __instance)
        {
            if (!IntroSkipped && __instance != null)
            {
                IntroSkipped = true;
                DoSkip(__instance);
            }
            // Always returns false, so the original Update never runs, even after the skip has
            // been done.
            return false; // Skip original intro Update
        }
    }
}
