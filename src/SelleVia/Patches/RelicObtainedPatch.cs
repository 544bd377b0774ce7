using HarmonyLib;
using Godot;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Models;

namespace SelleVia.Patches;

[HarmonyPatch(typeof(RelicCmd), nameof(RelicCmd.Obtain))]
static class RelicObtainedPatch
{
    /// <summary>
    /// Logs the relic with the source a screen or event set before it, then remembers it as the
    /// source of damage with no dealer.
    /// </summary>
    static void Postfix(RelicModel relic, Player player)
    {
        try
        {
            if (relic == null) return;
            var ctx = EventLogger.GetContext();
            EventLogger.Log("relic_obtained", new
            {
                player_index = EventLogger.PlayerIndexOf(player?.Creature),
                relic_id     = relic.Id?.Entry ?? "",
                description  = EventLogger.RelicDescription(relic),
                source       = EventLogger._pendingRelicSource,
            }, ctx);
            EventLogger._lastRelicObtained = relic.Id?.Entry ?? "";
            // The source holds for one relic only.
            EventLogger._pendingRelicSource = "unknown";
        }
        catch (System.Exception e) { GD.PrintErr("[RelicObtainedPatch] " + e.Message); }
    }
}
