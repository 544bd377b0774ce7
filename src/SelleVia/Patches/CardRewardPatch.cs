/*
 * Logs the cards offered on the card reward screen, building one record per creation result. Each
 * step from the result to the card and its fields is null-conditional, so a missing result or card
 * yields empty strings, false or null in that record.
 */
using HarmonyLib;
using System.Linq;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Nodes.Screens.CardSelection;

namespace SelleVia.Patches;

[HarmonyPatch(typeof(NCardRewardSelectionScreen), nameof(NCardRewardSelectionScreen.ShowScreen))]
internal static class CardRewardPatch
{
    [HarmonyPostfix]
    private static void Postfix(System.Collections.Generic.IReadOnlyList<CardCreationResult> options)
    {
        var gameContext = EventLogger.GetContext();
        // upgradePreviewDescription is filled only for upgradable cards, using the game's preview
        // text with BBCode stripped; the == true test also guards the unconditional r.Card access.
        var optionsData = options?.Select(r => new
        {
            card_id = r?.Card?.Id?.Entry ?? "",
            card_instance = EventLogger.CardInstance(r?.Card),
            upgraded = r?.Card?.IsUpgraded ?? false,
            type = r?.Card?.Type.ToString() ?? "",
            rarity = r?.Card?.Rarity.ToString() ?? "",
            description = EventLogger.CardDescription(r?.Card),
            upgradePreviewDescription = r?.Card?.IsUpgradable == true
                ? EventLogger.StripBbCode(r.Card.GetDescriptionForUpgradePreview())
                : null,
            cost = EventLogger.CardCost(r?.Card),
            replay_count = (r?.Card?.GetEnchantedReplayCount() ?? 0) > 0 ? (int?)r.Card.GetEnchantedReplayCount() : null,
            enchantment = r?.Card?.Enchantment?.Id?.Entry,
        }).ToList();
        // A null options list still logs an event, with options null.
        EventLogger.Log("card_reward_shown", new
        {
            options = optionsData
        }, gameContext);
    }
}
