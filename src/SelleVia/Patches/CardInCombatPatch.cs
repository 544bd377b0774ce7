/*
 * Turns each in-combat pile change into at most one log event and keeps StatsTracker's view of
 * each hand current. It postfixes the same hook as CardObtainedPatch, and the two split the work
 * on whether a combat state exists. The card's fields are read once, after the move. The old and
 * new pile types then pick the event: draw into hand, nothing into hand, or any other pile into
 * discard. Hand tracking runs separately, so a move such as discard to hand logs no event but
 * still counts as entering the hand.
 */
using HarmonyLib;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Hooks;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Runs;

namespace SelleVia.Patches;

[HarmonyPatch(typeof(Hook), nameof(Hook.AfterCardChangedPiles))]
internal static class CardInCombatPatch
{
    [HarmonyPostfix]
    private static void Postfix(
        IRunState runState,
        CombatState combatState,
        CardModel card,
        PileType oldPile,
        AbstractModel? clonedBy)
    {
        try
        {
            // Out-of-combat moves are handled by CardObtainedPatch; this one is combat-only.
            if (combatState == null) return;

            if (card == null) return;
            // The hook runs after the move, so the card's current pile is the destination; a card
            // with no pile counts as None.
            var newPile = card.Pile?.Type ?? PileType.None;

            var gameContext = EventLogger.GetContext();
            var cardId = card.Id?.Entry ?? "";
            int cardInstance    = EventLogger.CardInstance(card);
            bool cardUpgraded   = card.IsUpgraded;
            int cardCost        = EventLogger.CardCost(card);
            // Null rather than 0 when the card has no enchanted replays, matching the other card
            // events.
            int? enchantedReplayCount = card.GetEnchantedReplayCount() > 0 ? card.GetEnchantedReplayCount() : null;
            string? cardEnchantment  = card.Enchantment?.Id?.Entry;

            if (oldPile == PileType.Draw && newPile == PileType.Hand)
            {
                EventLogger.Log("card_drawn", new
                {
                    player_index = EventLogger._activePlayerIndex,
                    card_id = cardId,
                    card_instance = cardInstance,
                    upgraded = cardUpgraded,
                    cost = cardCost,
                    replay_count = enchantedReplayCount,
                    enchantment = cardEnchantment,
                }, gameContext);
            }
            else if (oldPile == PileType.None && newPile == PileType.Hand)
            {
                // Card created directly into hand without coming from another pile.
                EventLogger.Log("card_added_to_hand", new
                {
                    player_index = EventLogger._activePlayerIndex,
                    card_id = cardId,
                    card_instance = cardInstance,
                    upgraded = cardUpgraded,
                    cost = cardCost,
                    replay_count = enchantedReplayCount,
                    enchantment = cardEnchantment,
                }, gameContext);
            }
            else if (newPile == PileType.Discard && oldPile != PileType.Discard)
            {
                // Covers, for example, both hand-to-discard and draw-to-discard; from_pile keeps
                // the source pile's enum name so the two can be told apart.
                EventLogger.Log("card_discarded", new
                {
                    player_index = EventLogger._activePlayerIndex,
                    card_id = cardId,
                    card_instance = cardInstance,
                    upgraded = cardUpgraded,
                    cost = cardCost,
                    replay_count = enchantedReplayCount,
                    enchantment = cardEnchantment,
                    from_pile = oldPile.ToString(),
                }, gameContext);
            }

            // Hand membership tracking: report every card entering or leaving the hand.
            if (newPile == PileType.Hand || oldPile == PileType.Hand)
            {
                // Hand tracking is keyed by the card's owner, whereas the events above use the
                // active player index.
                int ownerIdx = EventLogger.CardOwnerIndex(card);
                if (newPile == PileType.Hand) StatsTracker.OnCardEnteredHand(ownerIdx, card);
                else                          StatsTracker.OnCardLeftHand(ownerIdx, card);
            }
        }
        catch (System.Exception ex) { Godot.GD.PrintErr("[CardInCombatPatch] " + ex.Message); }
    }
}
