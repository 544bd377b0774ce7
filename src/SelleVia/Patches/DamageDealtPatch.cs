/*
 * Postfix on the after-damage-given hook that records each hit landing on a monster. It works out
 * which player to credit, writes a damage_dealt event, feeds StatsTracker, and then flushes the
 * amplified-damage bonuses gathered in EventLogger._pendingAmplifiedByPlayer before the hit. The
 * player is taken from the dealer, else from the dealer's pet owner. With no dealer at all, the
 * player comes from the damage-over-time stacks on the target, or else from its last
 * damage-over-time applier, and otherwise from the active player. Exceptions are caught and
 * printed, so a logging error does not propagate into the game's hook.
 */
using System.Linq;
using HarmonyLib;
using Godot;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Models;

namespace SelleVia.Patches;

[HarmonyPatch(typeof(MegaCrit.Sts2.Core.Hooks.Hook), nameof(MegaCrit.Sts2.Core.Hooks.Hook.AfterDamageGiven))]
static class DamageDealtPatch
{
    static void Postfix(MegaCrit.Sts2.Core.Entities.Creatures.Creature? target, DamageResult results, MegaCrit.Sts2.Core.Entities.Creatures.Creature? dealer, CardModel? cardSource)
    {
        try
        {
            if (target == null) return;
            if (!target.IsMonster) return;
            int totalDmg = results.UnblockedDamage + results.BlockedDamage;
            // The total counts blocked damage too, so this skips only hits that did nothing at
            // all; a kill with zero damage is still logged.
            if (totalDmg <= 0 && !results.WasTargetKilled) return;
            var ctx = EventLogger.GetContext();
            int playerIndex = EventLogger.PlayerIndexOf(dealer);
            // A dealer that is not a player, such as a pet, is credited to its owner's creature
            // when it has one.
            if (playerIndex < 0)
            {
                if (dealer?.PetOwner != null) playerIndex = EventLogger.PlayerIndexOf(dealer.PetOwner.Creature);
            }
            bool alreadyBilled = false;
            if (playerIndex < 0 && dealer == null)
            {
                // Damage with no dealer: credit the players whose stacks sit on
                // the target, split proportional to each player's stack count;
                // the last contributor gets whatever rounding left over.
                if (EventLogger._dotStacksByPlayer.TryGetValue(target, out var playerStacks) && playerStacks.Count > 0)
                {
                    int totalStacks = playerStacks.Values.Sum();
                    int remainingDmg = totalDmg;
                    // Contributors are ordered by stack count, largest first. Example: 10 damage
                    // with stacks A=3 and B=2 gives A round(10*3/5)=6, and B, being last, gets the
                    // remaining 4.
                    var orderedContributors = playerStacks.OrderByDescending(kv => kv.Value).ToList();
                    for (int c = 0; c < orderedContributors.Count; c++)
                    {
                        int idx = orderedContributors[c].Key;
                        int share = c == orderedContributors.Count - 1
                            ? remainingDmg
                            : (int)System.Math.Round((double)totalDmg * orderedContributors[c].Value / totalStacks);
                        // A share that rounds to zero is skipped and stays in remainingDmg, so it
                        // ends up with the last contributor.
                        if (share <= 0) continue;
                        remainingDmg -= share;
                        StatsTracker.OnDamageDealt(idx, share, cardSource?.Id?.Entry);
                        StatsTracker.OnPoisonDoomDamage(idx, share);
                    }
                    // The largest contributor is the one written as player_index in the event.
                    playerIndex = orderedContributors[0].Key;
                    alreadyBilled = true;
                }
                // No stack entry: fall back to whoever last applied a
                // damage-over-time effect to the target.
                else if (EventLogger._dotApplierByCreature.TryGetValue(target, out var dotApplier))
                {
                    playerIndex = (int)dotApplier;
                    StatsTracker.OnPoisonDoomDamage(playerIndex, totalDmg);
                }
            }
            // If nothing above resolved a player, the hit is billed to the active player.
            int resolvedPlayerIndex = playerIndex >= 0 ? playerIndex : EventLogger._activePlayerIndex;
            EventLogger.Log("damage_dealt", new
            {
                player_index = resolvedPlayerIndex,
                card_id = cardSource?.Id?.Entry,
                target_id = target.ModelId.Entry ?? "",
                damage = totalDmg,
                unblocked = results.UnblockedDamage,
                blocked = results.BlockedDamage,
                killed = results.WasTargetKilled,
            }, ctx);
            // The stack split above already credited this damage per player.
            if (!alreadyBilled)
                StatsTracker.OnDamageDealt(resolvedPlayerIndex, totalDmg, cardSource?.Id?.Entry);
            // Bonuses queued by the amplifier postfix are credited now and the queue is cleared,
            // so each bonus is counted with exactly one damage event.
            foreach (var amp in EventLogger._pendingAmplifiedByPlayer)
            {
                if (amp.Value > 0)
                    StatsTracker.OnDamageAmplified(amp.Key, amp.Value);
            }
            EventLogger._pendingAmplifiedByPlayer.Clear();
        }
        catch (System.Exception e) { GD.PrintErr("[DamageDealtPatch] " + e.Message); }
    }
}
