/*
 * Logs combat_end as a victory with each player's HP and the turn count when a combat finishes,
 * then lets StatsTracker close out the combat.
 */
using HarmonyLib;
using System.Collections.Generic;
using MegaCrit.Sts2.Core.Combat;

namespace SelleVia.Patches;

[HarmonyPatch(typeof(CombatManager), nameof(CombatManager.EndCombatInternal))]
internal static class CombatEndPatch
{
    [HarmonyPostfix]
    private static void Postfix()
    {
        try
        {
            var runManager = MegaCrit.Sts2.Core.Runs.RunManager.Instance;
            // A positive WinTime skips everything, including StatsTracker; a null manager makes
            // the comparison false, and logging continues.
            if (runManager?.WinTime > 0)
                return;

            var gameContext   = EventLogger.GetContext();
            var players = runManager?.DebugOnlyGetState()?.Players;
            // Keys are player positions as strings ("0", "1", ...); a player with no creature is
            // recorded as 0 HP.
            var finalHp = new Dictionary<string, int>();
            if (players != null)
                for (int i = 0; i < players.Count; i++)
                    finalHp[i.ToString()] = players[i].Creature?.CurrentHp ?? 0;
            EventLogger.Log("combat_end", new { result = "victory", final_hp = finalHp, turns = EventLogger._turnCount }, gameContext);
            StatsTracker.OnCombatEnd();
        }
        catch (System.Exception ex) { Godot.GD.PrintErr("[CombatEndPatch] " + ex.Message); }
    }
}
