/*
 * Logs card_exhausted after the game's exhaust hook, then updates StatsTracker's exhaust count and
 * hand membership. The event and the exhaust count go to the active player, while the hand update
 * goes to the card's owner.
 */
using HarmonyLib;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.GameActions.Multiplayer;
using MegaCrit.Sts2.Core.Hooks;
using MegaCrit.Sts2.Core.Models;

namespace SelleVia.Patches;

[HarmonyPatch(typeof(Hook), nameof(Hook.AfterCardExhausted))]
internal static class CardExhaustPatch
{
    [HarmonyPostfix]
    private static void Postfix(CombatState combatState, PlayerChoiceContext choiceContext,
        CardModel card, bool causedByEthereal)
    {
        try
        {
            var gameContext = EventLogger.GetContext();
            // A null card still produces an event, with an empty id and upgraded false; the ?? 0
            // keeps the replay_count condition false, so the unguarded card call is not reached.
            EventLogger.Log("card_exhausted", new
            {
                player_index = EventLogger._activePlayerIndex,
                card_id      = card?.Id?.Entry ?? "",
                card_instance = EventLogger.CardInstance(card),
                upgraded     = card?.IsUpgraded ?? false,
                cost         = EventLogger.CardCost(card),
                replay_count = (card?.GetEnchantedReplayCount() ?? 0) > 0 ? (int?)card.GetEnchantedReplayCount() : null,
                enchantment  = card?.Enchantment?.Id?.Entry,
                ethereal     = causedByEthereal,
            }, gameContext);
            // Counted even when card is null.
            StatsTracker.OnCardExhausted(EventLogger._activePlayerIndex);
            // Removal from hand is tracked regardless of where the exhausted card came from.
            if (card != null)
                StatsTracker.OnCardLeftHand(EventLogger.CardOwnerIndex(card), card);
        }
        catch (System.Exception ex) { Godot.GD.PrintErr("[CardExhaustPatch] " + ex.Message); }
    }
}
