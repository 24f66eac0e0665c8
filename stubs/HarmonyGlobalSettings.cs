// Stand-in for HarmonyX's HarmonyGlobalSettings, which Lib.Harmony lacks (HarmonyX is not served
// here): the one setting the plugin sets, as a plain static property.
namespace HarmonyLib
{
    public static class HarmonyGlobalSettings
    {
        public static bool DisallowLegacyGlobalUnpatchAll { get; set; }
    }
}
