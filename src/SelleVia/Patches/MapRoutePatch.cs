/*
 * Postfix on the map screen opening that logs a snapshot of the whole act map as map_route. For
 * every point, the snapshot holds its coordinates, type and children. It also flags whether each
 * point has been visited, can be reached next, or is marked by a FurCoat relic, and gives the
 * boss's title.
 */
using HarmonyLib;
using MegaCrit.Sts2.Core.Map;
using MegaCrit.Sts2.Core.Nodes.Screens.Map;
using MegaCrit.Sts2.Core.Runs;
using System.Linq;

namespace SelleVia.Patches;

[HarmonyPatch(typeof(MegaCrit.Sts2.Core.Nodes.Screens.Map.NMapScreen), "Open")]
static class MapRoutePatch
{
    static void Postfix()
    {
        var ctx = EventLogger.GetContext();
        // Nothing is logged when there is no run state.
        var state = RunManager.Instance.DebugOnlyGetState();
        if (state != null)
        {
            var visited = new System.Collections.Generic.HashSet<MegaCrit.Sts2.Core.Map.MapCoord>(state.VisitedMapCoords);
            // Reachable rooms are the current point's children; with no
            // current point, the starting point's children.
            var reachable = new System.Collections.Generic.HashSet<MegaCrit.Sts2.Core.Map.MapCoord>(
                (state.CurrentMapPoint?.Children ?? state.Map.StartingMapPoint?.Children ?? System.Linq.Enumerable.Empty<MegaCrit.Sts2.Core.Map.MapPoint>())
                    .Select(p => p.coord));
            // Rooms marked by any player's FurCoat relic, looked up by
            // reflection; failures leave the set empty.
            var furCoatMarked = new System.Collections.Generic.HashSet<MegaCrit.Sts2.Core.Map.MapCoord>();
            try
            {
                // The type is resolved by name from the sts2 assembly; if it is not found, no
                // rooms are marked.
                var furCoatType = System.Type.GetType("FurCoat, sts2");
                if (furCoatType != null)
                {
                    foreach (var player in state.Players)
                    {
                        foreach (var relic in player.Relics)
                        {
                            if (furCoatType.IsInstanceOfType(relic))
                            {
                                // GetMarkedCoords is called on each FurCoat relic; a result that
                                // is not an IList of MapCoord adds nothing.
                                var coords = furCoatType.GetMethod("GetMarkedCoords", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)?.Invoke(relic, null) as System.Collections.Generic.IList<MegaCrit.Sts2.Core.Map.MapCoord>;
                                if (coords != null)
                                    foreach (var c in coords)
                                        furCoatMarked.Add(c);
                            }
                        }
                    }
                }
            }
            catch { }
            // Nodes are sorted by row and then by column, so the log order is the same each time
            // regardless of how the map stores its points.
            var nodes = state.Map.GetAllMapPoints()
                .Select(p => new
                {
                    row = p.coord.row,
                    col = p.coord.col,
                    type = p.PointType.ToString(),
                    children = p.Children.Select(c => new { row = c.coord.row, col = c.coord.col }).ToList(),
                    visited = visited.Contains(p.coord),
                    reachable = reachable.Contains(p.coord),
                    fur_coat_marked = furCoatMarked.Contains(p.coord),
                })
                .OrderBy(n => n.row).ThenBy(n => n.col)
                .ToList();
            // Any missing link from the act to the boss title is passed to StripBbCode as null.
            string bossId = EventLogger.StripBbCode(state.Act?.BossEncounter?.Title?.GetFormattedText());
            EventLogger.Log("map_route", new { boss = bossId, nodes }, ctx);
        }
    }
}
