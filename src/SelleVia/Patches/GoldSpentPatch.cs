/*
 * Postfix on losing gold that logs a gold_changed event with a negative amount and passes the
 * positive amount to StatsTracker. Calls with zero or negative amounts are ignored.
 */
using HarmonyLib;
using Godot;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Entities.Gold;

namespace SelleVia.Patches;

[HarmonyPatch(typeof(MegaCrit.Sts2.Core.Commands.PlayerCmd), nameof(MegaCrit.Sts2.Core.Commands.PlayerCmd.LoseGold))]
static class GoldSpentPatch
{
    static void Postfix(decimal amount, MegaCrit.Sts2.Core.Entities.Players.Player player, GoldLossType goldLossType)
    {
        try
        {
            if (amount <= 0) return;
            var ctx = EventLogger.GetContext();
            int playerIndex = EventLogger.PlayerIndexOf(player?.Creature);
            // The loss type's enum name, lowercased, becomes the event's source.
            EventLogger.Log("gold_changed", new { player_index = playerIndex, amount = -(int)amount, source = goldLossType.ToString().ToLower(), balance = player?.Gold ?? 0 }, ctx);
            StatsTracker.OnGoldSpent(playerIndex, (int)amount);
        }
        catch (System.Exception e) { GD.PrintErr("[GoldSpentPatch] " + e.Message); }
    }
}
