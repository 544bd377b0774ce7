/*
 * Postfix on an event's initial state setup that logs an event_shown record. The record holds the
 * event's title and each selectable option's title and description, all with BBCode stripped.
 */
using HarmonyLib;
using MegaCrit.Sts2.Core.Entities;
using MegaCrit.Sts2.Core.Models;
using System.Linq;

namespace SelleVia.Patches;

[HarmonyPatch(typeof(MegaCrit.Sts2.Core.Models.EventModel), nameof(MegaCrit.Sts2.Core.Models.EventModel.SetInitialEventState))]
static class EventPatch
{
    static void Postfix(EventModel __instance, bool isPreFinished)
    {
        // Events that start already finished are not logged.
        if (isPreFinished) return;
        // Proceed options are excluded, and nothing is logged if no other option remains.
        var options = __instance.CurrentOptions?.Where(o => !o.IsProceed).ToList();
        if (options == null || options.Count == 0) return;

        var ctx = EventLogger.GetContext();
        EventLogger.Log("event_shown", new
        {
            title = EventLogger.StripBbCode(__instance.Title.GetFormattedText()),
            options = options.Select(o => new
            {
                title = EventLogger.StripBbCode(o.Title.GetFormattedText()),
                description = EventLogger.StripBbCode(o.Description.GetFormattedText()),
            }).ToList(),
        }, ctx);
    }
}
