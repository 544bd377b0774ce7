/*
 * At combat setup, resets the per-combat turn and play counters, logs the enemy ids and every
 * player's deck, and hands the same enemy list to StatsTracker.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using MegaCrit.Sts2.Core.Combat;

namespace SelleVia.Patches;

[HarmonyPatch(typeof(CombatManager), nameof(CombatManager.SetUpCombat))]
internal static class CombatStartPatch
{
    [HarmonyPostfix]
    private static void Postfix(CombatState state)
    {
        try
        {
            // Reset before anything else, so a later exception still leaves the counters at 0 for
            // the new combat.
            EventLogger._turnCount = 0;
            EventLogger._cardsPlayedThisTurn = 0;

            var gameContext = EventLogger.GetContext();
            var enemies     = state.Enemies?.Select(e => e.ModelId.Entry).ToList() ?? new List<string>();
            // player_index is the player's position in the list; there is no fallback here, so a
            // null player list logs player_decks as null rather than empty.
            var playerDecks = state.Players?
                .Select((p, i) => new
                {
                    player_index = i,
                    deck = p.Deck.Cards.Select(c => new
                    {
                        card_id   = c.Id?.Entry ?? "",
                        card_instance = EventLogger.CardInstance(c),
                        upgraded  = c.IsUpgraded,
                        cost      = EventLogger.CardCost(c),
                        replay_count = c.GetEnchantedReplayCount() > 0 ? (int?)c.GetEnchantedReplayCount() : null,
                        enchantment  = c.Enchantment?.Id?.Entry,
                    }).ToList()
                })
                .ToList();

            EventLogger.Log("combat_start", new
            {
                enemies      = enemies,
                player_decks = playerDecks,
            }, gameContext);
            // Receives the enemy list exactly as logged, which is empty when the state had no
            // enemies.
            StatsTracker.OnCombatStart(enemies);
        }
        catch (System.Exception ex) { Godot.GD.PrintErr("[CombatStartPatch] " + ex.Message); }
    }
}
