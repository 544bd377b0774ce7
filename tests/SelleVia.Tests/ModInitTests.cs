using System.Reflection;
using HarmonyLib;
using Xunit;

namespace SelleVia.Tests;

public class ModInitTests
{
	// J1: every patch class in the mod has its target patched, and the load is announced.
	[Fact]
	public void Initialize_patches_every_patch_class()
	{
		Host.Load();
		var patchClasses = typeof(ModInit).Assembly.GetTypes()
			.Where(t => t.GetCustomAttributes<HarmonyPatch>().Any()).ToHashSet();
		var applied = Harmony.GetAllPatchedMethods()
			.Select(Harmony.GetPatchInfo)
			.SelectMany(info => info.Prefixes.Concat(info.Postfixes))
			.Where(p => p.owner == "user.SelleVia")
			.Select(p => p.PatchMethod.DeclaringType).ToHashSet();
		Assert.NotEmpty(patchClasses);
		Assert.Subset(applied, patchClasses);
		Assert.Contains("[SelleVia] Initialized", Host.InitOutput);
	}
}
