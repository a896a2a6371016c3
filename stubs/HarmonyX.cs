// Stand-in for the one member that the plugin calls from the mod loader's own fork of Harmony and
// that Lib.Harmony lacks: UnpatchSelf, handed on to Lib.Harmony's UnpatchAll for this instance's ID.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        /// <summary>Removes every patch that this Harmony instance's ID installed, and no other.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
