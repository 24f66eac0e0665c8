using HarmonyLib;
using UnityEngine;
using UnityEngine.Scripting;

namespace RoundsDashLoader.Patches
{
    [HarmonyPatch]
    public static class MainMenuHandlerPatch
    {
        /// <summary>
        /// MainMenuHandler wakes again each time the menu scene loads; the flag keeps the GC
        /// restore and boot summary to the first time only.
        /// </summary>
        private static bool booted = false;

        [HarmonyPatch(typeof(MainMenuHandler), "Awake")]
        [HarmonyPostfix]
        public static void Postfix_Awake()
        {
            if (booted) return;
            booted = true;

            // Safe to re-enable GC once main menu handler is awake
            try { GarbageCollector.GCMode = GarbageCollector.Mode.Enabled; } catch { }

            // Restore the upload time slice after boot loading
            try
            {
                // Only the time slice changes from the boot values (32 down to 16); the other
                // settings are set again to the same values.
                QualitySettings.asyncUploadTimeSlice = 16;
                QualitySettings.asyncUploadBufferSize = 128;
                QualitySettings.asyncUploadPersistentBuffer = true;
                Application.backgroundLoadingPriority = ThreadPriority.High;
            }
            catch { }

            // Trigger final perf summary
            RoundsDashLoaderPlugin.OnBootCompleted();
        }
    }
}
