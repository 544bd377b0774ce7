using System.Collections.Generic;
using HarmonyLib;
using Godot;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Models.Powers;

namespace SelleVia.Patches;

// Multiplicative damage powers (Vulnerable, Flanking, Knockdown) don't
// publish a damage-amplified event, so this postfix catches the bonus they
// just applied (a result above 1 means extra incoming damage on the amount
// argument) and hands it to EventLogger per applying player; the damage
// hook then reports it as amplified damage.
[HarmonyPatch]
static class DamageAmplifyPatch
{
    // Harmony patches only one of several [HarmonyPatch] targets on one method, so the three
    // powers' methods are given here.
    static IEnumerable<System.Reflection.MethodBase> TargetMethods() => new[]
    {
        AccessTools.Method(typeof(VulnerablePower), nameof(VulnerablePower.ModifyDamageMultiplicative)),
        AccessTools.Method(typeof(FlankingPower), nameof(FlankingPower.ModifyDamageMultiplicative)),
        AccessTools.Method(typeof(KnockdownPower), nameof(KnockdownPower.ModifyDamageMultiplicative)),
    };

    [HarmonyPostfix]
    static void Postfix(PowerModel __instance, Creature? target, decimal amount, decimal __result)
    {
        try
        {
            // A result of 1 or less adds no damage, so only amplifying multipliers are recorded.
            if (__result <= 1m) return;
            if (target == null || !target.IsMonster) return;
            // Example: amount 10 with a 1.5 multiplier gives a bonus of 10 * 0.5 = 5; fractional
            // bonuses round to the nearest whole point.
            int bonus = (int)System.Math.Round((double)(amount * (__result - 1m)));
            if (bonus <= 0) return;
            int pIdx = EventLogger.PlayerIndexOf(__instance.Applier);
            if (pIdx < 0) return;
            // Bonuses accumulate per player until the damage hook reports and clears them, so
            // several powers on one hit add up.
            EventLogger._pendingAmplifiedByPlayer[pIdx] = EventLogger._pendingAmplifiedByPlayer.GetValueOrDefault(pIdx) + bonus;
        }
        catch (System.Exception e) { GD.PrintErr("[DamageAmplifyPatch] " + e.Message); }
    }
}
