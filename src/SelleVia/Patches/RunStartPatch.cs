using System.Linq;
using HarmonyLib;
using Godot;
using MegaCrit.Sts2.Core.Runs;

namespace SelleVia.Patches;

[HarmonyPatch(typeof(RunManager), nameof(RunManager.SetUpNewRun))]
static class RunStartPatch
{
    /// <summary>
    /// Starts the run's log file, writes run_start with the players (the first one's steam id is
    /// sent with the upload at run end) and gives StatsTracker the roster.
    /// </summary>
    static void Postfix(RunState state)
    {
        try
        {
            if (state == null) return;
            EventLogger.StartNewRun(state.Seed);
            var players = Roster(state);
            EventLogger.Log("run_start", new
            {
                seed    = state.Seed,
                players = players.Select(p => new { steam_id = p.SteamId, name = p.Name, character = p.Character }).ToList(),
            }, EventLogger.GetContext());
            StatsTracker.OnRunStart(players);
        }
        catch (System.Exception e) { GD.PrintErr("[RunStartPatch] " + e.Message); }
    }

    // The run's players in order, as StatsTracker keys them.
    internal static List<StatsTracker.PlayerInfo> Roster(RunState state) => state.Players
        .Select((p, i) => new StatsTracker.PlayerInfo(i, p.SteamId.ToString(), p.Name ?? "", p.Character?.Id?.Entry ?? "?"))
        .ToList();
}
