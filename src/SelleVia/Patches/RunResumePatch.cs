using HarmonyLib;
using Godot;
using MegaCrit.Sts2.Core.Runs;

namespace SelleVia.Patches;

[HarmonyPatch(typeof(RunManager), nameof(RunManager.SetUpSavedRun))]
static class RunResumePatch
{
    /// <summary>
    /// A saved run goes on appending to its own log file; StatsTracker gets the roster again.
    /// </summary>
    static void Postfix(RunState state)
    {
        try
        {
            if (state == null) return;
            EventLogger.ResumeRun(state.Seed);
            StatsTracker.OnRunStart(RunStartPatch.Roster(state));
        }
        catch (System.Exception e) { GD.PrintErr("[RunResumePatch] " + e.Message); }
    }
}
