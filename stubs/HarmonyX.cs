// Stand-in for the one member of HarmonyX, the Harmony fork that the mod loader ships, that
// Lib.Harmony lacks: it hands on to Lib.Harmony's own UnpatchAll.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
