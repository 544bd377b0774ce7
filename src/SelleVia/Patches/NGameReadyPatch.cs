/*
 * Postfix on the game root node's _Ready that initializes StatsHud.
 */
using HarmonyLib;
using MegaCrit.Sts2.Core.Nodes;

namespace SelleVia.Patches;

[HarmonyPatch(typeof(MegaCrit.Sts2.Core.Nodes.NGame), nameof(MegaCrit.Sts2.Core.Nodes.NGame._Ready))]
static class NGameReadyPatch
{
    static void Postfix()
    {
        StatsHud.Init();
    }
}
