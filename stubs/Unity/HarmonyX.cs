// Stand-in for HarmonyX, which the loader ships: the one member the plugin calls, handed on to Lib.Harmony.
namespace HarmonyLib;

public static class HarmonyXExtensions
{
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
