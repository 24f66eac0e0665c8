/*
 * Checks the plugin's start-up through the shared Host fixture: the log and settings Awake left,
 * the preloader's empty target list and its reflection type cache, and the main menu's one-time
 * boot summary and the readout drawn after it. Awake's output is read from what Host recorded at
 * construction, because other tests in the collection change the live static settings afterwards.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using RoundsDashLoader.Patches;
using UnityEngine;
using UnityEngine.Scripting;
using Xunit;

namespace RoundsDashLoader.Tests
{
    /// <summary>
    /// Tests in one xUnit collection run one after another and share the single Host, so the static
    /// engine state they change is not touched by two tests at once.
    /// </summary>
    [Collection("Host")]
    public class BootTests
    {
        private readonly Host host;

        public BootTests(Host host)
        {
            this.host = host;
        }

        [Fact]
        public void Awake_sets_up_boot_loading_and_applies_every_patch()
        {
            Assert.Contains("[Info:RoundsDashLoader] [RoundsDashLoader] v1.0.3 initializing", host.AwakeLog);
            Assert.Contains("patches active", host.AwakeLog);
            Assert.DoesNotContain("[Error", host.AwakeLog);
            Assert.Equal((GarbageCollector.Mode.Disabled, 128, 32, true, UnityEngine.ThreadPriority.High), host.SettingsAfterAwake);
            Assert.True(Directory.Exists(Path.Combine(Paths.CachePath, "RoundsDashLoader", "textures")));
        }

        [Fact]
        public void Preloader_targets_no_assembly_and_Initialize_adds_working_hooks()
        {
            Assert.Empty(Patcher.TargetDLLs);
            Assert.Contains("Global CLR reflection hooks", Host.Capture(Patcher.Initialize));

            System.Reflection.Assembly copy = Host.CopyOfStubs();
            Assert.Contains(copy.GetTypes(), t => t.FullName == "Player");
            // The GetTypes call above is the copy's first lookup, so the one after it must add
            // exactly one cache hit.
            int hits = HarmonyTypeCachePatch.CacheHits;
            copy.GetTypes();
            Assert.Equal(hits + 1, HarmonyTypeCachePatch.CacheHits);
        }

        [Fact]
        public void Main_menu_completes_boot_once_and_the_readout_follows()
        {
            // Before the main menu wakes, OnGUI prints nothing.
            Assert.Equal("", Host.Capture(() => host.Manager.SendMessage("OnGUI")));

            string summary = Host.Capture(() => new GameObject("MainMenu").AddComponent<MainMenuHandler>());
            // Captures the boot time with two decimals, such as "1.23s", to match it against the
            // readout at the end.
            Match boot = Regex.Match(summary, @"LIGHTNING BOOT COMPLETE in (\d+\.\d\ds)!");
            Assert.True(boot.Success);
            Assert.Contains("Reflection Type Hits: ", summary);
            Assert.Contains("Texture Cache Hits: ", summary);
            // After the summary, GC is back on and the time slice has dropped from Awake's 32 to
            // 16.
            Assert.Equal((GarbageCollector.Mode.Enabled, 16), (GarbageCollector.GCMode, QualitySettings.asyncUploadTimeSlice));

            // With GC forced off, a second menu wake prints nothing and leaves GC off, so the boot
            // summary runs only once; GC is switched back on afterwards for the steps that follow.
            GarbageCollector.GCMode = GarbageCollector.Mode.Disabled;
            Assert.Equal("", Host.Capture(() => new GameObject("MainMenu").AddComponent<MainMenuHandler>()));
            Assert.Equal(GarbageCollector.Mode.Disabled, GarbageCollector.GCMode);
            GarbageCollector.GCMode = GarbageCollector.Mode.Enabled;

            // Left mid-round: no round hook fires, and the menu's wake ends combat.
            new GameObject("GameMode").AddComponent<GM_ArmsRace>().StartGame();
            new GameObject("MainMenu").AddComponent<MainMenuHandler>();
            Assert.Equal(GarbageCollector.Mode.Enabled, GarbageCollector.GCMode);

            string drawn = Host.Capture(() => host.Manager.SendMessage("OnGUI"));
            // Trim drops the line end that Console.WriteLine adds to the single label.
            Assert.Equal($"[GUI.Label (15, 12, 300x24)] ⚡ DashLoader: {boot.Groups[1].Value} boot", drawn.Trim());
        }
    }
}
