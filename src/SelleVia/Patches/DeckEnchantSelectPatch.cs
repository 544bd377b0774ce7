/*
 * Postfix on the deck enchant selection screen that logs a deck_enchant_select_shown event. The
 * event holds the BBCode-stripped prompt, the enchantment's id, and its title and description
 * joined as "title: description". It also lists each offered card's id, instance, upgrade state,
 * type, rarity, description and cost. A null card list is logged as null, and errors are printed
 * rather than thrown.
 */
using System.Linq;
using HarmonyLib;
using Godot;
using MegaCrit.Sts2.Core.CardSelection;
using MegaCrit.Sts2.Core.Nodes.Screens.CardSelection;
using MegaCrit.Sts2.Core.Models;

namespace SelleVia.Patches;

[HarmonyPatch(typeof(NDeckEnchantSelectScreen), nameof(NDeckEnchantSelectScreen.ShowScreen))]
static class DeckEnchantSelectPatch
{
    static void Postfix(System.Collections.Generic.IReadOnlyList<MegaCrit.Sts2.Core.Models.CardModel> cards, EnchantmentModel enchantment, int amount, MegaCrit.Sts2.Core.CardSelection.CardSelectorPrefs prefs)
    {
        try
        {
            var ctx = EventLogger.GetContext();
            string prompt = EventLogger.StripBbCode(prefs.Prompt.GetFormattedText());
            string enchId = enchantment?.Id?.Entry;
            // With a null enchantment, the concatenation still yields ": " before stripping,
            // because null strings concatenate as empty.
            string enchDesc = EventLogger.StripBbCode(enchantment?.Title?.GetFormattedText() + ": " + enchantment?.DynamicDescription?.GetFormattedText());
            EventLogger.Log("deck_enchant_select_shown", new {
                prompt,
                enchantment_id = enchId,
                enchantment_description = enchDesc,
                cards = cards?.Select(c => new { entry = c.Id?.Entry ?? "", instance = EventLogger.CardInstance(c), upgraded = c.IsUpgraded, type = c.Type.ToString(), rarity = c.Rarity.ToString(), description = EventLogger.CardDescription(c), cost = EventLogger.CardCost(c) }).ToList(),
            }, ctx);
        }
        catch (System.Exception e) { GD.PrintErr("[DeckEnchantSelectPatch] " + e.Message); }
    }
}
