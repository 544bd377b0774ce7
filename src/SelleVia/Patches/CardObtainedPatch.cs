/*
 * Shares the pile-change hook with CardInCombatPatch and takes only the out-of-combat case. A card
 * counts as obtained only when it came from no pile and now sits in the deck, and the event is
 * attributed to the card's owner.
 */
using HarmonyLib;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Hooks;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Runs;

namespace SelleVia.Patches;

// Emits card_obtained when a new card lands in a player's Deck pile outside combat.
[HarmonyPatch(typeof(Hook), nameof(Hook.AfterCardChangedPiles))]
internal static class CardObtainedPatch
{
    [HarmonyPostfix]
    private static void Postfix(
        IRunState runState,
        CombatState? combatState,
        CardModel? card,
        PileType oldPile,
        AbstractModel? clonedBy)
    {
        try
        {
            // Combat piles belong to CardInCombatPatch; this branch is obtain-only.
            if (combatState != null) return;
            // A card moving between existing piles is not a new acquisition, so only arrivals from
            // None pass.
            if (oldPile != PileType.None) return;
            if (card == null || card.Pile?.Type != PileType.Deck) return;

            var gameContext = EventLogger.GetContext();
            // source is the runtime type name of the model that cloned the card, or null when the
            // card was not a clone.
            EventLogger.Log("card_obtained", new
            {
                player_index = EventLogger.CardOwnerIndex(card),
                card_id      = card.Id?.Entry ?? "",
                card_instance = EventLogger.CardInstance(card),
                upgraded     = card.IsUpgraded,
                cost         = EventLogger.CardCost(card),
                replay_count = card.GetEnchantedReplayCount() > 0 ? (int?)card.GetEnchantedReplayCount() : null,
                enchantment  = card.Enchantment?.Id?.Entry,
                source       = clonedBy?.GetType().Name,
            }, gameContext);
        }
        catch (System.Exception ex) { Godot.GD.PrintErr("[CardObtainedPatch] " + ex.Message); }
    }
}
