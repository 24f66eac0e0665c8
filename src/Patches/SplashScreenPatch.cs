using HarmonyLib;
using UnityEngine.Rendering;

namespace RoundsDashLoader.Patches
{
    /// <summary>
    /// Fast exit from Unity SplashScreen
    /// </summary>
    [HarmonyPatch(typeof(SplashScreen), "get_isFinished")]
    public static class SplashScreenPatch
    {
        /// <summary>
        /// The original getter never runs, so isFinished always reads true.
        /// </summary>
        [HarmonyPrefix]
        public static bool Prefix(ref bool __result)
        {
            __result = true;  // Signal that Unity splash is already finished
            return false;     // Skip original method
        }
    }
}
