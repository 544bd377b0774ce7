using HarmonyLib;
using MegaCrit.Sts2.Core.Runs;

namespace SelleVia.Patches;

[HarmonyPatch(typeof(RunManager), nameof(RunManager.OnEnded))]
static class RunEndPatch
{
    /// <summary>
    /// Every run end, won, lost or abandoned, uploads the run's log.
    /// </summary>
    static void Postfix()
    {
        EventLogger.OnRunEnded();
    }
}
