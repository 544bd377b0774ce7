using System.Reflection;
using HarmonyLib;
using Xunit;

namespace SelleVia.Tests;

public class ModInitTests
{
	// Every patch class in the mod has its target patched, and the load is announced. Types
	// are compared by name: Harmony finds a patch method by its module's id, which a copy of the
	// DLL loaded elsewhere (the updater tests') shares.
	[Fact]
	public void Initialize_patches_every_patch_class()
	{
		Host.Load();
		var patchClasses = typeof(ModInit).Assembly.GetTypes()
			.Where(t => t.GetCustomAttributes<HarmonyPatch>().Any()).Select(t => t.FullName).ToHashSet();
		var applied = Harmony.GetAllPatchedMethods()
			.Select(Harmony.GetPatchInfo)
			.SelectMany(info => info.Prefixes.Concat(info.Postfixes))
			.Where(p => p.owner == "user.SelleVia")
			.Select(p => p.PatchMethod.DeclaringType.FullName).ToHashSet();
		Assert.NotEmpty(patchClasses);
		Assert.Empty(patchClasses.Except(applied));
		Assert.Contains("[SelleVia] Initialized", Host.InitOutput);
	}
}
