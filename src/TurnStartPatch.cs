/*
 * Harmony postfix on Hook.AfterPlayerTurnStart that advances EventLogger's turn counter, resets
 * its cards-played count and records the active player. It then logs a "turn_start" event and
 * passes the new turn and the player's energy to StatsTracker.
 */
using HarmonyLib;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Hooks;
using Godot;
using System;

[HarmonyPatch(typeof(Hook), "AfterPlayerTurnStart")]
static class TurnStartPatch
{
    // Fires after the game sets up a player's turn.
    [HarmonyPostfix]
    static void Postfix(CombatState combatState, Player player)
    {
        try
        {
            // The counter goes up on every call, and TurnEndPatch later reads the value set here.
            EventLogger._turnCount++;
            EventLogger._cardsPlayedThisTurn = 0;

            int index = EventLogger.PlayerIndexOf(player?.Creature);
            // A null player or a negative index keeps the previous active player.
            if (index >= 0)
                EventLogger._activePlayerIndex = index;

            var ctx = EventLogger.GetContext();

            var data = new {
                active_player    = EventLogger._activePlayerIndex,
                turn_number      = EventLogger._turnCount,
                energy_available = player?.PlayerCombatState?.Energy ?? player?.MaxEnergy ?? 0,
                max_energy       = player?.MaxEnergy ?? 0
            };
            EventLogger.Log("turn_start", data, ctx);

            StatsTracker.OnTurnStart(EventLogger._turnCount);
            int energy = player?.PlayerCombatState?.Energy ?? player?.MaxEnergy ?? 0;
            int maxEnergy = player?.MaxEnergy ?? 0;
            StatsTracker.OnEnergyChanged(EventLogger._activePlayerIndex, energy, maxEnergy);
        }
        catch (Exception e) { GD.PrintErr("[TurnStartPatch] " + e.Message); }
    }
}
