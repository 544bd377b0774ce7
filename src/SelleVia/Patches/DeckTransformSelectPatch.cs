/*
 * Postfix on the deck transform selection screen that logs the BBCode-stripped prompt and every
 * offered card's id, instance, upgrade state, type, rarity, description and cost. Errors are
 * printed rather than thrown.
 */
using System.Linq;
using HarmonyLib;
using Godot;
using MegaCrit.Sts2.Core.CardSelection;
using MegaCrit.Sts2.Core.Nodes.Screens.CardSelection;
using MegaCrit.Sts2.Core.Models;

namespace SelleVia.Patches;

[HarmonyPatch(typeof(NDeckTransformSelectScreen), nameof(NDeckTransformSelectScreen.ShowScreen))]
static class DeckTransformSelectPatch
{
    static void Postfix(System.Collections.Generic.IReadOnlyList<MegaCrit.Sts2.Core.Models.CardModel> cards, MegaCrit.Sts2.Core.CardSelection.CardSelectorPrefs prefs)
    {
        try
        {
            var ctx = EventLogger.GetContext();
            string prompt = EventLogger.StripBbCode(prefs.Prompt.GetFormattedText());
            // The event name is shared with the upgrade screen, and the kind field tells them
            // apart.
            EventLogger.Log("deck_select_shown", new {
                kind = "card_transform",
                prompt,
                cards = cards?.Select(c => new { entry = c.Id?.Entry ?? "", instance = EventLogger.CardInstance(c), upgraded = c.IsUpgraded, type = c.Type.ToString(), rarity = c.Rarity.ToString(), description = EventLogger.CardDescription(c), cost = EventLogger.CardCost(c) }).ToList(),
            }, ctx);
        }
        catch (System.Exception e) { GD.PrintErr("[DeckTransformSelectPatch] " + e.Message); }
    }
}
