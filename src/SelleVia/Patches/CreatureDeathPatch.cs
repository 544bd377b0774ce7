/*
 * Handles each death from the game's death hook and splits players from monsters. A player death
 * logs the last recorded damage source as the cause, unless the run was abandoned. A monster death
 * logs enemy_death. If EventLogger holds a doom HP amount for that monster, it also logs a
 * damage_dealt detonation and credits the damage to StatsTracker, either to one player or divided
 * among several appliers by stack count. Creatures that are neither player nor monster are
 * ignored.
 */
using HarmonyLib;
using System.Linq;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Hooks;

namespace SelleVia.Patches;

[HarmonyPatch(typeof(Hook), nameof(Hook.AfterDeath))]
internal static class CreatureDeathPatch
{
    [HarmonyPostfix]
    private static void Postfix(Creature creature)
    {
        try
        {
            var gameContext = EventLogger.GetContext();
            if (creature.IsPlayer)
            {
                if (EventLogger._runAbandoned)
                    return;
                // Falls back to the active player when the creature is not found among the
                // players, which gives a negative index.
                int playerIndex = EventLogger.PlayerIndexOf(creature);
                if (playerIndex < 0)
                    playerIndex = EventLogger._activePlayerIndex;
                if (!EventLogger._lastDamageSourceByPlayerIndex.TryGetValue(playerIndex, out var causeOfDeath))
                    causeOfDeath = null;
                EventLogger.Log("player_death", new
                {
                    player_index   = playerIndex,
                    cause_of_death = causeOfDeath,
                    floor          = gameContext.Floor
                }, gameContext);
            }
            else if (creature.IsMonster)
            {
                EventLogger.Log("enemy_death", new
                {
                    enemy_id = creature.ModelId.Entry
                }, gameContext);
                if (EventLogger._doomHpByCreature.TryGetValue(creature, out int doomed))
                {
                    // Removed so that a repeated death hook for the same creature does not credit
                    // the amount a second time.
                    EventLogger._doomHpByCreature.Remove(creature);
                    int dealerIdx = EventLogger._activePlayerIndex;
                    if (EventLogger._dotApplierByCreature.TryGetValue(creature, out var dotApplier))
                        dealerIdx = (int)dotApplier;
                    // enemy_hp_before is fixed at 0, and amount and damage_done both carry the
                    // full doom amount.
                    EventLogger.Log("damage_dealt", new
                    {
                        player_index  = dealerIdx,
                        source        = "Doom",
                        enemy_id      = creature.ModelId.Entry ?? "",
                        amount        = doomed,
                        damage_done   = doomed,
                        enemy_hp_before = 0,
                        is_doom_detonation = true
                    }, gameContext);

                    // Split the detonation's damage across distinct applier players
                    // proportional to each one's stack share. Largest share first;
                    // rounding remainder goes to the last applier so the shares always
                    // sum to the full detonation amount.
                    if (EventLogger._dotStacksByPlayer.TryGetValue(creature, out var doomStacks) && doomStacks.Count > 1)
                    {
                        int totalStacks = doomStacks.Values.Sum();
                        int remaining = doomed;
                        var ordered = doomStacks.OrderByDescending(kv => kv.Value).ToList();
                        for (int i = 0; i < ordered.Count; i++)
                        {
                            // Example: doomed 10 with stacks 3, 2 and 2 (total 7) gives
                            // round(4.29)=4 and round(2.86)=3, which leaves 3 for the last
                            // applier; Math.Round rounds halves to even, and a share of 0 is
                            // skipped.
                            int share = i < ordered.Count - 1
                                ? (int)System.Math.Round((double)doomed * ordered[i].Value / totalStacks)
                                : remaining;
                            remaining -= share;
                            if (share > 0)
                            {
                                StatsTracker.OnDamageDealt(ordered[i].Key, share, "Doom");
                                StatsTracker.OnPoisonDoomDamage(ordered[i].Key, share);
                            }
                        }
                    }
                    else
                    {
                        // With one applier, or no stack record, the whole amount goes to
                        // dealerIdx.
                        StatsTracker.OnDamageDealt(dealerIdx, doomed, "Doom");
                        StatsTracker.OnPoisonDoomDamage(dealerIdx, doomed);
                    }
                }
            }
        }
        catch (System.Exception ex) { Godot.GD.PrintErr("[CreatureDeathPatch] " + ex.Message); }
    }
}
