// Stand-in for the one member the loader's Harmony build has and Lib.Harmony lacks; Lib.Harmony does the patching.
namespace HarmonyLib
{
    public static class HarmonyUnpatchSelf
    {
        // removes only the patches made under this instance's id
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
