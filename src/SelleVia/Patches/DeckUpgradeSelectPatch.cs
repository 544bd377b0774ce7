/*
 * Postfix on the deck upgrade selection screen that logs the stripped prompt and each offered
 * card's details. For each card it also includes the description that card would have once
 * upgraded. Errors are printed rather than thrown.
 */
using System.Linq;
using HarmonyLib;
using Godot;
using MegaCrit.Sts2.Core.CardSelection;
using MegaCrit.Sts2.Core.Nodes.Screens.CardSelection;
using MegaCrit.Sts2.Core.Models;

namespace SelleVia.Patches;

[HarmonyPatch(typeof(NDeckUpgradeSelectScreen), nameof(NDeckUpgradeSelectScreen.ShowScreen))]
static class DeckUpgradeSelectPatch
{
    static void Postfix(System.Collections.Generic.IReadOnlyList<MegaCrit.Sts2.Core.Models.CardModel> cards, MegaCrit.Sts2.Core.CardSelection.CardSelectorPrefs prefs)
    {
        try
        {
            var ctx = EventLogger.GetContext();
            string prompt = EventLogger.StripBbCode(prefs.Prompt.GetFormattedText());
            // upgraded_description comes from the game's upgrade preview, and only for cards that
            // can still be upgraded; for all other cards it is null.
            EventLogger.Log("deck_select_shown", new {
                kind = "card_upgrade",
                prompt,
                cards = cards?.Select(c => new { entry = c.Id?.Entry ?? "", instance = EventLogger.CardInstance(c), upgraded = c.IsUpgraded, type = c.Type.ToString(), rarity = c.Rarity.ToString(), description = EventLogger.CardDescription(c), upgraded_description = c.IsUpgradable ? EventLogger.StripBbCode(c.GetDescriptionForUpgradePreview()) : null, cost = EventLogger.CardCost(c) }).ToList(),
            }, ctx);
        }
        catch (System.Exception e) { GD.PrintErr("[DeckUpgradeSelectPatch] " + e.Message); }
    }
}
