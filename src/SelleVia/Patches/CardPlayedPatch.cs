/*
 * After each played card, increments the per-turn play counter and logs card_played with its
 * target and the active player's remaining energy. It then passes the play and the energy level on
 * to StatsTracker. The player's combat state is looked up by the active player index in the
 * combat's player list.
 */
using HarmonyLib;
using System.Collections.Generic;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Hooks;
using MegaCrit.Sts2.Core.Models;

namespace SelleVia.Patches;

[HarmonyPatch(typeof(Hook), nameof(Hook.AfterCardPlayed))]
internal static class CardPlayedPatch
{
    [HarmonyPostfix]
    private static void Postfix(CombatState combatState, CardPlay cardPlay)
    {
        try
        {
            // Incremented first, so a play is counted even if a later step throws;
            // CombatStartPatch resets it to 0.
            EventLogger._cardsPlayedThisTurn++;

            var gameContext = EventLogger.GetContext();
            var card   = cardPlay?.Card;
            var target = cardPlay?.Target;
            var targets = new List<string>();
            // Only the single target is recorded; an untargeted play yields an empty list.
            if (target != null) targets.Add(target.ModelId.Entry);

            var players   = combatState?.Players;
            var playerIdx = EventLogger._activePlayerIndex;
            // If the player list is null, the comparison is false, so pcs is null and energy_after
            // is logged as null.
            var pcs       = players?.Count > playerIdx ? players[playerIdx].PlayerCombatState : null;

            EventLogger.Log("card_played", new
            {
                player_index  = playerIdx,
                card_id       = card?.Id?.Entry ?? "",
                card_instance = EventLogger.CardInstance(card),
                upgraded      = card?.IsUpgraded ?? false,
                cost          = EventLogger.CardCost(card),
                energy_after  = pcs?.Energy,
                replay_count  = (card?.GetEnchantedReplayCount() ?? 0) > 0 ? (int?)card.GetEnchantedReplayCount() : null,
                enchantment   = card?.Enchantment?.Id?.Entry,
                targets       = targets,
            }, gameContext);
            StatsTracker.OnCardPlayed(EventLogger._activePlayerIndex, card?.Id?.Entry);
            // Energy is reported to StatsTracker only when the player's combat state was found.
            if (pcs != null) StatsTracker.OnEnergyChanged(EventLogger._activePlayerIndex, pcs.Energy, -1);
        }
        catch (System.Exception ex) { Godot.GD.PrintErr("[CardPlayedPatch] " + ex.Message); }
    }
}
