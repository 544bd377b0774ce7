using HarmonyLib;
using MegaCrit.Sts2.Core.Runs;

namespace SelleVia.Patches;

[HarmonyPatch(typeof(RunManager), nameof(RunManager.Abandon))]
static class RunAbandonPatch
{
    /// <summary>
    /// Runs before the abandon kills the players, so their deaths are not logged as player_death.
    /// </summary>
    static void Prefix()
    {
        EventLogger._runAbandoned = true;
    }
}
