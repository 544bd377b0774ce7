/*
 * Maps each offered card to a record that adds type, rarity and description to the fields the
 * other card events use, and logs all of them as one event. Other uses of the same selection
 * screen are filtered out by the prompt's localization key.
 */
using HarmonyLib;
using System.Linq;
using MegaCrit.Sts2.Core.CardSelection;
using MegaCrit.Sts2.Core.Nodes.Screens.CardSelection;

namespace SelleVia.Patches;

// Fires when the deck card selection screen is created with the "TO_REMOVE" prompt and
// logs the cards offered. The card actually removed comes through CardRemovedPatch.
[HarmonyPatch(typeof(NDeckCardSelectScreen), nameof(NDeckCardSelectScreen.Create))]
internal static class CardRemovePatch
{
    [HarmonyPostfix]
    private static void Postfix(System.Collections.Generic.IReadOnlyList<MegaCrit.Sts2.Core.Models.CardModel> cards, CardSelectorPrefs prefs)
    {
        // Only the exact key TO_REMOVE passes; any other prompt returns before anything is logged.
        if (prefs.Prompt.LocEntryKey != "TO_REMOVE")
            return;

        var gameContext = EventLogger.GetContext();
        // A null card list logs options as null rather than an empty list.
        EventLogger.Log("card_remove_shown", new
        {
            options = cards?.Select(c => new
            {
                card_id  = c.Id?.Entry ?? "",
                card_instance = EventLogger.CardInstance(c),
                upgraded = c.IsUpgraded,
                type     = c.Type.ToString(),
                rarity   = c.Rarity.ToString(),
                description = EventLogger.CardDescription(c),
                cost     = EventLogger.CardCost(c),
                replay_count = c.GetEnchantedReplayCount() > 0 ? (int?)c.GetEnchantedReplayCount() : null,
                enchantment  = c.Enchantment?.Id?.Entry,
            }).ToList(),
        }, gameContext);
    }
}
