// Stand-in for the one call the loader's own Harmony flavour (shipped with BepInEx) adds to Lib.Harmony:
// UnpatchSelf removes every patch made under this instance's id.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
