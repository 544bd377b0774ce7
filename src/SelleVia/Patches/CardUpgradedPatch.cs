/*
 * Logs card_upgraded, attributed to the card's owner, after the game's upgrade command, reading
 * the card's state once the command returns. Exceptions are printed to the Godot error log instead
 * of propagating.
 */
using HarmonyLib;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Nodes.CommonUi;

namespace SelleVia.Patches;

// Fires on the card actually being upgraded, for every upgrade that goes through
// CardCmd.Upgrade.
[HarmonyPatch(typeof(CardCmd), nameof(CardCmd.Upgrade), new System.Type[] { typeof(CardModel), typeof(CardPreviewStyle) })]
internal static class CardUpgradedPatch
{
    [HarmonyPostfix]
    private static void Postfix(CardModel card)
    {
        try
        {
            if (card == null)
                return;
            var gameContext = EventLogger.GetContext();
            // upgraded, cost and enchantment are read after CardCmd.Upgrade returns, so they are
            // the card's post-upgrade values.
            EventLogger.Log("card_upgraded", new
            {
                player_index  = EventLogger.CardOwnerIndex(card),
                card_id       = card.Id?.Entry ?? "",
                card_instance = EventLogger.CardInstance(card),
                upgraded      = card.IsUpgraded,
                cost          = EventLogger.CardCost(card),
                replay_count  = card.GetEnchantedReplayCount() > 0 ? (int?)card.GetEnchantedReplayCount() : null,
                enchantment   = card.Enchantment?.Id?.Entry,
            }, gameContext);
        }
        catch (System.Exception ex)
        {
            Godot.GD.PrintErr("[CardUpgradedPatch] " + ex.Message);
        }
    }
}
