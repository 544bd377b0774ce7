/*
 * Postfix on the potion-used hook that logs which player used the potion, its id, and that
 * player's HP afterwards.
 */
using HarmonyLib;
using Godot;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Runs;

namespace SelleVia.Patches;

[HarmonyPatch(typeof(MegaCrit.Sts2.Core.Hooks.Hook), nameof(MegaCrit.Sts2.Core.Hooks.Hook.AfterPotionUsed))]
static class PotionUsedPatch
{
    static void Postfix(IRunState runState, PotionModel potion, Creature target)
    {
        try
        {
            if (potion == null) return;
            // A player target is credited to its own index; any other target, or none, falls back
            // to the active player, as does an index that cannot be resolved.
            int playerIndex = target?.IsPlayer == true ? EventLogger.PlayerIndexOf(target) : EventLogger._activePlayerIndex;
            if (playerIndex < 0) playerIndex = EventLogger._activePlayerIndex;
            // HP is read only when the run's player list is an IReadOnlyList and the index falls
            // within it; otherwise it is logged as 0.
            int hpAfter = runState?.Players is System.Collections.Generic.IReadOnlyList<Player> pl && playerIndex < pl.Count ? pl[playerIndex].Creature?.CurrentHp ?? 0 : 0;
            var ctx = EventLogger.GetContext();
            EventLogger.Log("potion_used", new { player_index = playerIndex, potion_id = potion.Id?.Entry ?? "", hp_after = hpAfter }, ctx);
        }
        catch (System.Exception e) { GD.PrintErr("[PotionUsedPatch] " + e.Message); }
    }
}
