using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx;
using HarmonyLib;
using Mono.Cecil;
using UnityEngine;
using UnityEngine.Scripting;

namespace RoundsDashLoader
{
    /// <summary>
    /// BepInEx 5 preloader entry point for RoundsDashLoader.
    /// Drop this DLL into BepInEx/plugins/ to enable Ultra-DashLoader acceleration features.
    /// </summary>
    public static class Patcher
    {
        /// <summary>
        /// Empty, so the preloader rewrites no game assembly; only Initialize does work at this
        /// stage.
        /// </summary>
        public static IEnumerable<string> TargetDLLs { get; } = Array.Empty<string>();

        public static void Patch(AssemblyDefinition assembly)
        {
            // No assembly-level patching is required at BepInEx 5 preloader stage for RoundsDashLoader.
        }

        /// <summary>
        /// Hook installation here is repeated in Awake; any exception is swallowed so the preloader
        /// never aborts.
        /// </summary>
        public static void Initialize()
        {
            try 
            {
                Patches.HarmonyTypeCachePatch.InstallGlobalHooks();
            }
            catch {}
        }
    }

    [BepInPlugin(ModId, ModName, ModVersion)]
    [BepInProcess("Rounds.exe")]
    public class RoundsDashLoaderPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The leading zeros in the id place this plugin early when plugins are ordered by id.
        /// </summary>
        public const string ModId = "000_rounds_dashloader";
        public const string ModName = "RoundsDashLoader";
        public const string ModVersion = "1.0.3";

        /// <summary>
        /// -1 means boot has not finished; OnGUI draws nothing until this becomes positive.
        /// </summary>
        private static float totalBootTimeSeconds = -1f;
        private static bool isBootDone = false;
        private static Stopwatch bootStopwatch;

        public static RoundsDashLoaderPlugin Instance { get; private set; }
        public static BepInEx.Logging.ManualLogSource Logger { get; private set; }

        private void Awake()
        {
            Instance = this;
            Logger = base.Logger;
            // Timing starts at plugin Awake, so the reported boot time excludes engine startup
            // before plugins load.
            bootStopwatch = Stopwatch.StartNew();

            Logger.LogInfo($"[{ModName}] v{ModVersion} initializing Ultra-DashLoader acceleration pipeline...");

            try
            {
                // Disable GC during load
                GarbageCollector.GCMode = GarbageCollector.Mode.Disabled;
            }
            catch (Exception ex)
            {
                Logger.LogWarning($"[{ModName}] Could not pause GC: {ex.Message}");
            }

            try
            {
                // High-speed IO queue sizes
                QualitySettings.asyncUploadBufferSize = 128;
                // These values hold only until the main menu wakes, where the time slice is set to
                // 16.
                QualitySettings.asyncUploadTimeSlice = 32;
                QualitySettings.asyncUploadPersistentBuffer = true;
                Application.backgroundLoadingPriority = ThreadPriority.High;
            }
            catch {}

            // Initialize disk cache
            Utils.DiskCacheUtil.Initialize();

            // Install ultra-low level CLR reflection cache hooks BEFORE any Harmony patches run
            Patches.HarmonyTypeCachePatch.InstallGlobalHooks();

            // Auto-patch ecosystem classes
            try
            {
                // PatchAll applies every [HarmonyPatch] class in this assembly, including the
                // AccessTools caches, so lookups made later by the guard patches can hit those
                // caches.
                Harmony harmony = new Harmony(ModId);
                harmony.PatchAll();

                // Apply deferred patches for combat and mod inter-operability guards
                Patches.CombatOptimizationPatch.ApplyDynamicGuards(harmony);
                // Each of these resolves its target by name and returns quietly if that plugin is
                // not loaded.
                Patches.EveryonePicksPatch.Apply(harmony);

                Logger.LogInfo($"[{ModName}] Ultra-fast reflection caching, texture streaming & intro bypass patches active.");
            }
            catch (Exception ex)
            {
                Logger.LogError($"[{ModName}] Error applying patches: {ex}");
            }

            try
            {
                // Runs last so that a shader failure cannot stop the patches from being applied.
                Shader.WarmupAllShaders();
            }
            catch {}
        }

        public static void OnBootCompleted()
        {
            // Called from the main menu postfix; the flag keeps the summary and the measured time
            // from being recomputed.
            if (isBootDone) return;
            isBootDone = true;

            if (bootStopwatch != null)
            {
                bootStopwatch.Stop();
                // For example, 7345 ms elapsed gives 7.345, which the log prints as 7.35s.
                totalBootTimeSeconds = bootStopwatch.ElapsedMilliseconds / 1000f;
            }

            Logger.LogInfo($"============================================================");
            Logger.LogInfo($"⚡ [{ModName}] LIGHTNING BOOT COMPLETE in {totalBootTimeSeconds:F2}s!");
            Logger.LogInfo($"⚡ [{ModName}] Reflection Type Hits: {Patches.HarmonyTypeCachePatch.CacheHits} (Saved MMHOOK churn)");
            Logger.LogInfo($"⚡ [{ModName}] Texture Cache Hits: {Patches.TextureCachePatch.CacheHits} | New Decodes Cached: {Patches.TextureCachePatch.DecodedTextures}");
            Logger.LogInfo($"⚡ [{ModName}] Intro videos and splash screens bypassed.");
            Logger.LogInfo($"============================================================");
        }

        private void OnGUI()
        {
            // DashLoader-style HUD readout at top-left during initial seconds
            if (isBootDone && totalBootTimeSeconds > 0f)
            {
                // timeSinceLevelLoad restarts on every scene load, so the readout comes back for
                // 25 seconds after each new scene.
                if (Time.timeSinceLevelLoad < 25f)
                {
                    Color oldColor = GUI.color;
                    GUI.color = new Color(0.2f, 1f, 0.6f, 0.85f);
                    string text = $"⚡ DashLoader: {totalBootTimeSeconds:F2}s boot";
                    GUI.Label(new Rect(15f, 12f, 300f, 24f), text);
                    GUI.color = oldColor;
                }
            }
        }
    }
}
