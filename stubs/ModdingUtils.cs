// Stand-in for the ModdingUtils plugin, which is not on this machine: only its Harmony prefix on
// Player.FullReset, which the plugin guards. Applied the way that plugin applies it at its load.
using HarmonyLib;

namespace ModdingUtils.Patches
{
    [HarmonyPatch(typeof(Player), "FullReset")]
    public class PlayerPatchFullReset
    {
        /// <summary>
        /// Brings the player's object back; throws for a player whose object was destroyed.
        /// </summary>
        static void Prefix(Player __instance)
        {
            __instance.gameObject.SetActive(true);
        }
    }
}
