// Stand-in for the UnpatchSelf extension that BepInEx's Harmony build adds; hands on to Lib.Harmony's UnpatchAll(Id).
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        /// <summary>Removes only the patches registered under this instance's Harmony id.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
