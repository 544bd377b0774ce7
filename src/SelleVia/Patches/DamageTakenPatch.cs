using HarmonyLib;
using Godot;
using MegaCrit.Sts2.Core.Entities.Creatures;

namespace SelleVia.Patches;

[HarmonyPatch(typeof(MegaCrit.Sts2.Core.Hooks.Hook), nameof(MegaCrit.Sts2.Core.Hooks.Hook.AfterDamageReceived))]
static class DamageTakenPatch
{
    static void Postfix(MegaCrit.Sts2.Core.Entities.Creatures.Creature? target, DamageResult result, MegaCrit.Sts2.Core.Entities.Creatures.Creature? dealer, MegaCrit.Sts2.Core.Models.CardModel? cardSource)
    {
        try
        {
            if (target == null) return;
            if (!target.IsPlayer) return;
            // Fully blocked hits still count, so block absorbed is recorded even when no HP was
            // lost.
            if (result.UnblockedDamage <= 0 && result.BlockedDamage <= 0) return;
            int blocked = result.BlockedDamage;
            // Runs after the hit, so the HP read here is the HP after it; adding the unblocked
            // damage back gives the HP before it.
            int hpAfter = target.CurrentHp;
            int hpBefore = hpAfter + result.UnblockedDamage;
            // Damage without a dealer is attributed to the most recently obtained relic.
            string source = dealer == null
                ? EventLogger._lastRelicObtained
                : dealer.ModelId.Entry ?? "";
            // A target not found among the players is charged to the active player.
            int playerIndex = EventLogger.PlayerIndexOf(target);
            if (playerIndex < 0) playerIndex = EventLogger._activePlayerIndex;
            // Remembers the last damage source per player for later lookups.
            EventLogger._lastDamageSourceByPlayerIndex[playerIndex] = source;
            var ctx = EventLogger.GetContext();
            EventLogger.Log("damage_taken", new { player_index = playerIndex, source, unblocked = result.UnblockedDamage, hp_after = hpAfter, hp_before = hpBefore, blocked }, ctx);
            StatsTracker.OnDamageTaken(playerIndex, result.UnblockedDamage, source);
            StatsTracker.OnBlockAbsorbed(playerIndex, blocked);
        }
        catch (System.Exception e) { GD.PrintErr("[DamageTakenPatch] " + e.Message); }
    }
}
