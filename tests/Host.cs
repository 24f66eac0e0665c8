using System;
using System.IO;
using System.Reflection;
using HarmonyLib;
using ModdingUtils.Patches;
using UnityEngine;
using UnityEngine.Scripting;
using Xunit;

namespace RoundsDashLoader.Tests
{
    /// <summary>
    /// Starts the plugin once for the run, in BepInEx's order: the preloader's Initialize,
    /// ModdingUtils' own patch at its load, then the chainloader's Awake. Keeps what Awake printed
    /// and left set, since later tests change that state.
    /// </summary>
    public sealed class Host
    {
        public GameObject Manager { get; } = new GameObject("BepInEx_Manager");
        public string AwakeLog { get; }
        public (GarbageCollector.Mode, int, int, bool, UnityEngine.ThreadPriority) SettingsAfterAwake { get; }

        public Host()
        {
            Patcher.Initialize();
            new Harmony("ModdingUtils").CreateClassProcessor(typeof(PlayerPatchFullReset)).Patch();
            AwakeLog = Capture(() => Manager.AddComponent<RoundsDashLoaderPlugin>());
            SettingsAfterAwake = (GarbageCollector.GCMode, QualitySettings.asyncUploadBufferSize, QualitySettings.asyncUploadTimeSlice,
                QualitySettings.asyncUploadPersistentBuffer, Application.backgroundLoadingPriority);
        }

        /// <summary>
        /// What the action printed: the plugin's log and what GUI drew.
        /// </summary>
        public static string Capture(Action action)
        {
            TextWriter console = Console.Out;
            StringWriter printed = new StringWriter();
            Console.SetOut(printed);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return printed.ToString();
        }

        /// <summary>
        /// A second copy of the stand-ins' assembly: new to every cache, with types of the same names.
        /// </summary>
        public static Assembly CopyOfStubs()
        {
            return Assembly.Load(File.ReadAllBytes(typeof(Player).Assembly.Location));
        }
    }

    [CollectionDefinition("Host")]
    public class HostCollection : ICollectionFixture<Host>
    {
    }
}
