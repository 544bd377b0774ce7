using HarmonyLib;
using Godot;
using MegaCrit.Sts2.Core.Combat;
using System.Collections.Generic;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Models.Powers;

namespace SelleVia.Patches;

// Before a side's turn ends, records the current HP of a living creature on
// that side whose Doom amount is positive and at least its current HP.
[HarmonyPatch(typeof(AbstractModel), nameof(AbstractModel.BeforeSideTurnEnd))]
static class DoomPatch
{
    static void Prefix(AbstractModel __instance, ICombatState combatState, CombatSide side, IEnumerable<Creature> participants)
    {
        try
        {
            // The hook runs for every model; only Doom powers matter here.
            if (__instance is not DoomPower doom) return;
            Creature owner = doom.Owner;
            // Only a living owner on the side whose turn is ending is checked.
            if (owner == null || owner.IsDead || owner.Side != side) return;
            // Records HP when Doom already meets it, so the coming Doom damage can be matched to
            // this HP.
            if (doom.Amount > 0 && owner.CurrentHp <= doom.Amount)
                EventLogger._doomHpByCreature[owner] = owner.CurrentHp;
        }
        catch (System.Exception e) { GD.PrintErr("[DoomPatch] " + e.Message); }
    }
}
