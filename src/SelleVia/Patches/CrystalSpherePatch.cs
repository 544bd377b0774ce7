/*
 * Logs the crystal sphere grid when its screen opens. The event holds the divination count and,
 * for each item, a short type name, whether it is good, and the rarity and potion, both read from
 * private fields by reflection.
 */
using HarmonyLib;
using System.Linq;
using System.Reflection;
using MegaCrit.Sts2.Core.Events.Custom.CrystalSphereEvent;
using MegaCrit.Sts2.Core.Nodes.Events.Custom.CrystalSphere;

namespace SelleVia.Patches;

[HarmonyPatch(typeof(NCrystalSphereScreen), nameof(NCrystalSphereScreen.ShowScreen))]
internal static class CrystalSpherePatch
{
    [HarmonyPostfix]
    private static void Postfix(MegaCrit.Sts2.Core.Events.Custom.CrystalSphereEvent.CrystalSphereMinigame grid)
    {
        try
        {
            var gameContext = EventLogger.GetContext();
            var flags = BindingFlags.NonPublic | BindingFlags.Instance;
            EventLogger.Log("crystal_sphere_shown", new
            {
                divinations = grid.DivinationCount,
                items      = grid.Items?.Select(item =>
                {
                    // A missing field or a null value leaves rarity null instead of throwing.
                    var rarity = item.GetType().GetField("_rarity", flags)?.GetValue(item)?.ToString();
                    var potionField = item.GetType().GetField("_potion", flags);
                    // potion_id is null unless the field holds a PotionModel.
                    var potionId = (potionField?.GetValue(item) as MegaCrit.Sts2.Core.Models.PotionModel)?.Id?.Entry;
                    // The type name drops every "CrystalSphere" occurrence, so a class named
                    // CrystalSphereX logs as X.
                    return new
                    {
                        type     = item.GetType().Name.Replace("CrystalSphere", ""),
                        is_good  = item.IsGood,
                        rarity   = rarity,
                        potion_id = potionId
                    };
                }).ToList()
            }, gameContext);
        }
        catch (System.Exception ex) { Godot.GD.PrintErr("[CrystalSpherePatch] " + ex.Message); }
    }
}
