using System.Collections.Generic;
using HarmonyLib;
using Godot;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Models.Powers;

namespace SelleVia.Patches;

[HarmonyPatch(typeof(PowerCmd), nameof(PowerCmd.Apply))]
static class PowerAppliedPatch
{
    /// <summary>
    /// Records who put Poison or Doom on a creature and how many stacks each player added, so
    /// ticks and detonations with no dealer can be split across the players.
    /// </summary>
    static void Postfix(PowerModel power, Creature target, int amount, Creature applier)
    {
        try
        {
            if (target == null || amount <= 0) return;
            if (power is not PoisonPower && power is not DoomPower) return;
            int playerIndex = EventLogger.PlayerIndexOf(applier);
            if (playerIndex < 0) return;
            EventLogger._dotApplierByCreature.AddOrUpdate(target, playerIndex);
            var stacks = EventLogger._dotStacksByPlayer.GetOrCreateValue(target);
            stacks[playerIndex] = stacks.GetValueOrDefault(playerIndex) + amount;
        }
        catch (System.Exception e) { GD.PrintErr("[PowerAppliedPatch] " + e.Message); }
    }
}
