/*
 * Postfix on gaining gold that logs a gold_changed event with source "gained" and passes the
 * amount to StatsTracker. Calls with zero or negative amounts are ignored.
 */
using HarmonyLib;
using Godot;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Entities.Gold;

namespace SelleVia.Patches;

[HarmonyPatch(typeof(MegaCrit.Sts2.Core.Commands.PlayerCmd), nameof(MegaCrit.Sts2.Core.Commands.PlayerCmd.GainGold))]
static class GoldGainedPatch
{
    static void Postfix(decimal amount, MegaCrit.Sts2.Core.Entities.Players.Player player)
    {
        try
        {
            if (amount <= 0) return;
            var ctx = EventLogger.GetContext();
            int playerIndex = EventLogger.PlayerIndexOf(player?.Creature);
            // The decimal amount is truncated to an int, and the balance is read after the gain
            // has been applied.
            EventLogger.Log("gold_changed", new { player_index = playerIndex, amount = (int)amount, source = "gained", balance = player?.Gold ?? 0 }, ctx);
            StatsTracker.OnGoldGained(playerIndex, (int)amount);
        }
        catch (System.Exception e) { GD.PrintErr("[GoldGainedPatch] " + e.Message); }
    }
}
