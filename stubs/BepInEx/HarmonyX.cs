// Stand-in for the one member of HarmonyX (BepInEx's Harmony) that Lib.Harmony lacks:
// UnpatchSelf removes only the patches made under this instance's id.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
