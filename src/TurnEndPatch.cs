/*
 * Harmony postfix on CombatManager's end-of-turn method that logs a "turn_end" event with the
 * active player index, turn count and cards played this turn, all read from EventLogger's shared
 * counters.
 */
using HarmonyLib;
using MegaCrit.Sts2.Core.Combat;
using Godot;
using System;

[HarmonyPatch(typeof(CombatManager), "EndPlayerTurnPhaseOneInternal")]
static class TurnEndPatch
{
    // Fires when the player's turn is ended.
    [HarmonyPostfix]
    static void Postfix()
    {
        try
        {
            var ctx  = EventLogger.GetContext();
            var data = new {
                active_player = EventLogger._activePlayerIndex,
                turn_number   = EventLogger._turnCount,
                cards_played  = EventLogger._cardsPlayedThisTurn
            };
            EventLogger.Log("turn_end", data, ctx);
        }
        catch (Exception e) { GD.PrintErr("[TurnEndPatch] " + e.Message); }
    }
}
