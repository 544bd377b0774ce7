/*
 * Postfix on the potion-discarded hook that logs the potion's id and whether a combat state was
 * present. The event is attributed to the active player.
 */
using HarmonyLib;
using MegaCrit.Sts2.Core.Combat;
using Godot;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Runs;

namespace SelleVia.Patches;

[HarmonyPatch(typeof(MegaCrit.Sts2.Core.Hooks.Hook), nameof(MegaCrit.Sts2.Core.Hooks.Hook.AfterPotionDiscarded))]
static class PotionDiscardedPatch
{
    static void Postfix(IRunState runState, CombatState combatState, PotionModel potion)
    {
        try
        {
            if (potion == null) return;
            var ctx = EventLogger.GetContext();
            // The hook's arguments carry no player, so the active player index is used; in_combat
            // is true only when combatState is non-null.
            EventLogger.Log("potion_discarded", new { player_index = EventLogger._activePlayerIndex, potion_id = potion.Id?.Entry ?? "", in_combat = combatState != null }, ctx);
        }
        catch (System.Exception e) { GD.PrintErr("[PotionDiscardedPatch] " + e.Message); }
    }
}
