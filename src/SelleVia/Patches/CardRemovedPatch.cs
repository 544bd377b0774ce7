/*
 * Logs card_removed from a postfix on Hook.BeforeCardRemoved, reading the card's owner, upgrade
 * state, cost and enchantment at that point. Exceptions are only printed.
 */
using HarmonyLib;
using MegaCrit.Sts2.Core.Hooks;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Runs;

namespace SelleVia.Patches;

[HarmonyPatch(typeof(Hook), nameof(Hook.BeforeCardRemoved))]
internal static class CardRemovedPatch
{
    [HarmonyPostfix]
    private static void Postfix(
        IRunState runState,
        CardModel card)
    {
        try
        {
            if (card == null) return;
            var gameContext = EventLogger.GetContext();
            // player_index comes from the card's owner rather than from the active player index.
            EventLogger.Log("card_removed", new
            {
                player_index = EventLogger.CardOwnerIndex(card),
                card_id      = card.Id?.Entry ?? "",
                card_instance = EventLogger.CardInstance(card),
                upgraded     = card.IsUpgraded,
                cost         = EventLogger.CardCost(card),
                replay_count = card.GetEnchantedReplayCount() > 0 ? (int?)card.GetEnchantedReplayCount() : null,
                enchantment  = card.Enchantment?.Id?.Entry,
            }, gameContext);
        }
        catch (System.Exception ex) { Godot.GD.PrintErr("[CardRemovedPatch] " + ex.Message); }
    }
}
