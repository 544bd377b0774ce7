using HarmonyLib;
using MegaCrit.Sts2.Core.Helpers;
using MegaCrit.Sts2.Core.Modding;
using MegaCrit.Sts2.Core.Saves;

namespace SelleVia.Patches;

/// <summary>
/// Makes the game save to `steam/**` instead of `modded/steam/**` when no
/// gameplay-relevant mod is installed, keeping per-character stat files in
/// the vanilla location.
///
/// When any gameplay-relevant mod is loaded, the flag is left untouched so
/// modded saves stay isolated.
/// </summary>
[HarmonyPatch(typeof(OneTimeInitialization), "ExecuteEssential")]
internal static class SaveCompatPatch
{
    [HarmonyPostfix]
    private static void Postfix()
    {
        // Only mods flagged as gameplay-relevant count; other loaded mods don't keep saves in the
        // modded folder.
        var gameplayRelevant = ModManager.GetGameplayRelevantModNameList();
        // Null and empty lists are both treated as no gameplay mods.
        if (gameplayRelevant == null || gameplayRelevant.Count == 0)
        {
            // Runs as a postfix so it overrides the flag after the game's own initialization has
            // set it.
            UserDataPathProvider.IsRunningModded = false;
        }
    }
}
