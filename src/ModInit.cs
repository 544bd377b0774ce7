using System;
using HarmonyLib;
using MegaCrit.Sts2.Core.Modding;

/// <summary>
/// Names Initialize as the mod's entry point.
/// </summary>
[ModInitializer("Initialize")]
public static class ModInit
{
	// Preload libgcc_s.so.1 with RTLD_GLOBAL on non-Windows platforms so its
	// symbols are available to the runtime.
	[System.Runtime.InteropServices.DllImport("libdl.so.2", EntryPoint = "dlopen")]
	private static extern nint dlopen(string path, int flags);
	private const int RTLD_LAZY = 0x001, RTLD_GLOBAL = 0x100;

	public static void Initialize()
	{
		if (!OperatingSystem.IsWindows())
		{
			// dlopen's return value is ignored; the catch covers systems without libdl.so.2.
			try { dlopen("libgcc_s.so.1", RTLD_LAZY | RTLD_GLOBAL); }
			catch { }
		}

		// Applies every Harmony patch class in this assembly under this ID.
		new Harmony("user.SelleVia").PatchAll();
		Godot.GD.Print("[SelleVia] Initialized — game state export + in-game stats overlay active.");
	}
}
