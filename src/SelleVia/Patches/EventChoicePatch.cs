/*
 * Prefix on an event option being chosen. For every option except proceed, it marks "event" as the
 * pending relic source and logs the active player, the option's title with its bracket tags
 * removed, and its text key.
 */
using HarmonyLib;
using Godot;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Events;
using MegaCrit.Sts2.Core.Models;
using System.Text.RegularExpressions;

namespace SelleVia.Patches;

[HarmonyPatch(typeof(MegaCrit.Sts2.Core.Events.EventOption), nameof(MegaCrit.Sts2.Core.Events.EventOption.Chosen))]
static class EventChoicePatch
{
    static void Prefix(MegaCrit.Sts2.Core.Events.EventOption __instance)
    {
        try
        {
            if (__instance.IsProceed) return; // the proceed button, not a real choice
            // Set in a prefix, so the pending source is in place before the option's own effects
            // run.
            EventLogger._pendingRelicSource = "event";
            var ctx = EventLogger.GetContext();
            // The non-greedy pattern drops each bracketed tag on its own. For example,
            // "[gold]Take[/gold]" becomes "Take".
            string title = __instance.Title != null ? Regex.Replace(__instance.Title.GetFormattedText(), "\\[.*?\\]", "").Trim() : "";
            EventLogger.Log("event_choice", new
            {
                player_index = EventLogger._activePlayerIndex,
                title,
                text_key = __instance.TextKey ?? "",
            }, ctx);
        }
        catch (System.Exception e) { GD.PrintErr("[EventChoicePatch] " + e.Message); }
    }
}
