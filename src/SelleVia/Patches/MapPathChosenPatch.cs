/*
 * Postfix on a map point being selected that logs the chosen room's row, column and point type as
 * map_path_chosen.
 */
using HarmonyLib;
using Godot;
using MegaCrit.Sts2.Core.Nodes.Screens.Map;

namespace SelleVia.Patches;

[HarmonyPatch(typeof(MegaCrit.Sts2.Core.Nodes.Screens.Map.NMapPoint), nameof(MegaCrit.Sts2.Core.Nodes.Screens.Map.NMapPoint.OnSelected))]
static class MapPathChosenPatch
{
    static void Postfix(MegaCrit.Sts2.Core.Nodes.Screens.Map.NMapPoint __instance)
    {
        try
        {
            // A node without a map point logs nothing.
            var point = __instance?.Point;
            if (point == null) return;
            var ctx = EventLogger.GetContext();
            EventLogger.Log("map_path_chosen", new { row = point.coord.row, col = point.coord.col, point_type = point.PointType.ToString() }, ctx);
        }
        catch (System.Exception e) { GD.PrintErr("[MapPathChosenPatch] " + e.Message); }
    }
}
