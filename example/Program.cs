// The start: plays BepInEx's preloader and chainloader and the game's boot and one round over the
// stand-ins in stubs/, in the hosts' order. Run it in the folder that plays the game's folder; the
// arguments are image files for the game to load. All it prints is the plugin's log, the
// stand-ins' output and state read back from them.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using EveryonePicks;
using HarmonyLib;
using ModdingUtils.Patches;
using Mono.Cecil;
using Photon.Pun;
using RoundsDashLoader;
using RoundsDashLoader.Patches;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Scripting;

// 1. BepInEx's preloader: Patch only the assemblies that the patcher targets, then Initialize.
foreach (string dll in Patcher.TargetDLLs)
{
    Patcher.Patch(AssemblyDefinition.ReadAssembly(dll));
}
Console.WriteLine($"[Preloader] game assemblies targeted: {Patcher.TargetDLLs.Count()}");
Patcher.Initialize();

// ModdingUtils applies its patch at its own load, before this plugin's.
new Harmony("ModdingUtils").CreateClassProcessor(typeof(PlayerPatchFullReset)).Patch();

// 2. BepInEx's chainloader: create the [BepInPlugin] class as a component; the engine calls Awake.
Type pluginType = typeof(Patcher).Assembly.GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
GameObject manager = new GameObject("BepInEx_Manager");
manager.AddComponent(pluginType);

// 3. The game's boot.
Console.WriteLine($"[Game] splash finished: {SplashScreen.isFinished}");
GameObject video = new GameObject("gameModeVideo");
SkipIntro intro = new GameObject("Intro").AddComponent<SkipIntro>();
intro.Start();
intro.Update();
Console.WriteLine($"[Game] intro active: {intro.gameObject.activeSelf}, frames played: {intro.framesPlayed}, gameModeVideo active: {video.activeSelf}, found: {GameObject.Find("gameModeVideo") != null}");
foreach (string file in args)
{
    Texture2D texture = new Texture2D(2, 2);
    bool loaded = ImageConversion.LoadImage(texture, File.ReadAllBytes(file));
    Console.WriteLine($"[Game] {file}: loaded {loaded}, {texture.width}x{texture.height}; texture cache hits {TextureCachePatch.CacheHits}, new decodes {TextureCachePatch.DecodedTextures}");
}
foreach (string name in new[] { "Standard", "Sprites/Default" })
{
    Console.WriteLine($"[Game] Shader.Find(\"{name}\") twice gives one shader: {ReferenceEquals(Shader.Find(name), Shader.Find(name))}");
}
new GameObject("MainMenu").AddComponent<MainMenuHandler>();
manager.SendMessage("OnGUI");

// 4. A round.
GM_ArmsRace gameMode = new GameObject("GameMode").AddComponent<GM_ArmsRace>();
gameMode.StartGame();
Console.WriteLine($"[Game] GC after StartGame: {GarbageCollector.GCMode}");
NetworkPhysicsObject box = new GameObject("Box").AddComponent<NetworkPhysicsObject>();
box.photonView = box.gameObject.AddComponent<PhotonView>();
box.OnCollisionEnter2D(new Collision2D());
new GameObject("Player without data").AddComponent<Player>().FullReset();
gameMode.RoundOver();
Console.WriteLine($"[Game] GC after RoundOver: {GarbageCollector.GCMode}");

// After the round: ModdingUtils' reset of a live player and of one whose object was destroyed.
Player live = new GameObject("Live player").AddComponent<Player>();
live.data = live.gameObject.AddComponent<CharacterData>();
live.gameObject.SetActive(false);
live.FullReset();
Console.WriteLine($"[Game] live player reset, active again by ModdingUtils: {live.gameObject.activeSelf}");
Player gone = new GameObject("Destroyed player").AddComponent<Player>();
gone.data = gone.gameObject.AddComponent<CharacterData>();
UnityEngine.Object.Destroy(gone.gameObject);
gone.FullReset();
Console.WriteLine("[Game] destroyed player reset without an exception");
foreach (int width in new[] { 1920, 1280 })
{
    Screen.width = width;
    Console.WriteLine($"[Game] PickBoard at Screen.width {width}:");
    new PickBoard().Draw();
}
