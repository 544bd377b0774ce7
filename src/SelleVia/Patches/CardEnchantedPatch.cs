/*
 * Records a card_enchanted event each time the game's enchant command completes, attributing it to
 * the card's owner and describing the card through the shared EventLogger helpers. Exceptions are
 * caught and printed to the Godot error log, so they do not escape into the enchant call.
 */
using HarmonyLib;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Models;

namespace SelleVia.Patches;

// Runs after CardCmd.Enchant, so the card's new enchantment model is readable via
// card.Enchantment.
[HarmonyPatch(typeof(CardCmd), nameof(CardCmd.Enchant),
    new System.Type[] { typeof(EnchantmentModel), typeof(CardModel), typeof(decimal) })]
internal static class CardEnchantedPatch
{
    [HarmonyPostfix]
    private static void Postfix(EnchantmentModel enchantment, CardModel card)
    {
        try
        {
            // The enchantment argument is used only for this check; the logged enchantment id is
            // read from the card itself.
            if (card == null || enchantment == null)
                return;

            var gameContext = EventLogger.GetContext();
            EventLogger.Log("card_enchanted", new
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
        catch (System.Exception ex)
        {
            Godot.GD.PrintErr("[CardEnchantedPatch] " + ex.Message);
        }
    }
}
