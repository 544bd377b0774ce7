/*
 * Three Harmony postfixes record what the player is offered at an ancient event, a boss relic
 * choice and a rest site. Each one takes the current floor, act and timestamp from
 * EventLogger.GetContext, builds an anonymous object with BBCode-stripped text, and writes one
 * line through EventLogger.Log. The boss relic patch also sets the shared
 * EventLogger._pendingRelicSource field before logging.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using MegaCrit.Sts2.Core.Modding;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Nodes.Screens;
using MegaCrit.Sts2.Core.Nodes.Rooms;
using MegaCrit.Sts2.Core.Runs;

[HarmonyPatch(typeof(AncientEventModel), "SetInitialEventState")]
static class AncientPatch
{
	[HarmonyPostfix]
	static void Postfix(AncientEventModel __instance, bool isPreFinished)
	{
		if (isPreFinished) return;
		var ctx = EventLogger.GetContext();
		var title = EventLogger.StripBbCode(__instance.Title.GetFormattedText());
		// Proceed options are dropped, so only real choices are logged. If CurrentOptions is null,
		// options is null and the serializer's WhenWritingNull setting leaves the property out of
		// the line.
		var options = __instance.CurrentOptions?
			.Where(o => !o.IsProceed)
			.Select(o => new {
				title       = EventLogger.StripBbCode(o.Title.GetFormattedText()),
				description = EventLogger.StripBbCode(o.Description.GetFormattedText())
			})
			.ToList();
		EventLogger.Log("ancient_shown", new { title, options }, ctx);
	}
}

[HarmonyPatch(typeof(NChooseARelicSelection), "ShowScreen")]
static class BossRelicPatch
{
	[HarmonyPostfix]
	static void Postfix(IReadOnlyList<RelicModel> relics)
	{
		// This is set before the log call and stays "boss_relic" until other code assigns the
		// field again.
		EventLogger._pendingRelicSource = "boss_relic";
		var ctx = EventLogger.GetContext();
		EventLogger.Log("boss_relic_shown", new {
			options = relics?.Select(r => new {
				Id          = r.Id.Entry,
				Description = EventLogger.RelicDescription(r)
			}).ToList()
		}, ctx);
	}
}

// campfire_shown logging
[HarmonyPatch(typeof(NRestSiteRoom), "_Ready")]
static class CampfirePatch
{
	[HarmonyPostfix]
	static void Postfix(NRestSiteRoom __instance)
	{
		var ctx = EventLogger.GetContext();
		// This runs each time the rest site room node's _Ready runs, so every entry into the room
		// adds one campfire_shown line.
		EventLogger.Log("campfire_shown", new {
			options = __instance.Options?.Select(o => new {
				option      = o.OptionId,
				description = EventLogger.StripBbCode(o.Description.GetFormattedText())
			}).ToList()
		}, ctx);
	}
}
