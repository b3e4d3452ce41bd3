// Stand-in for the member that BepInEx's fork of Harmony adds to Lib.Harmony.
namespace HarmonyLib;

public static class HarmonyX
{
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
