using System.IO.Compression;
using System.Runtime.Loader;
using Xunit;
using static SelleVia.Tests.Host;

namespace SelleVia.Tests;

// Each test loads its own copy of SelleVia.dll from a temporary mod folder, as the game loads the
// mod, so the updater stages there and never over the build output.
public class AutoUpdaterTests : IAsyncLifetime
{
	readonly string _mod = Directory.CreateTempSubdirectory("sellevia-mod-").FullName;
	readonly string _server = Directory.CreateTempSubdirectory("sellevia-server-").FullName;
	readonly byte[] _oldDll = File.ReadAllBytes(typeof(ModInit).Assembly.Location);
	Microsoft.AspNetCore.Builder.WebApplication _app;
	Type _updater;

	public Task InitializeAsync()
	{
		// Harmony finds a patch method by its module's id, which the copy shares: patching before the
		// copy loads keeps every patch on the mod itself.
		Load();
		File.WriteAllBytes(Path.Combine(_mod, "SelleVia.dll"), _oldDll);
		File.WriteAllText(Path.Combine(_mod, "mod_manifest.json"), "{\"version\": \"1.0.0\"}");
		var copy = new AssemblyLoadContext("mod", isCollectible: true).LoadFromAssemblyPath(Path.Combine(_mod, "SelleVia.dll"));
		_updater = copy.GetType("AutoUpdater");
		_app = ReplayServer.Start(_server, Port);
		return Task.CompletedTask;
	}

	public async Task DisposeAsync() => await _app.DisposeAsync();

	void Release(string version, bool withDll = true)
	{
		Directory.CreateDirectory(Path.Combine(_server, "releases"));
		using var zip = ZipFile.Open(Path.Combine(_server, "releases", "SelleVia.zip"), ZipArchiveMode.Create);
		using (var w = new StreamWriter(zip.CreateEntry("SelleVia/mod_manifest.json").Open())) w.Write($"{{\"version\": \"{version}\"}}");
		if (withDll) using (var w = new StreamWriter(zip.CreateEntry("SelleVia/SelleVia.dll").Open())) w.Write("new build " + version);
	}

	object Get(string name) => _updater.GetProperty(name).GetValue(null);
	void Call(string name) => _updater.GetMethod(name).Invoke(null, null);
	string ModFile(string name) => Path.Combine(_mod, name);

	// Checks and waits for the check (and any download) to finish: a newer release ends staged or
	// failed, the installed one (1.0.0) ends as soon as it is read.
	void Check()
	{
		Call("CheckAsync");
		Assert.True(Until(() => !(bool)Get("IsDownloading")
			&& ((bool)Get("PendingRestart") || (string)Get("StatusMessage") != "" || (string)Get("LatestVersion") == "1.0.0")));
		Thread.Sleep(100);
	}

	// A newer release is staged as SelleVia.dll, the running one kept as .old, the manifest replaced.
	[Fact]
	public void Newer_release_is_staged_for_restart()
	{
		Release("1.2.0");
		Check();
		Assert.True((bool)Get("PendingRestart"));
		Assert.Equal("v1.2.0 ready — restart to apply", Get("StatusMessage"));
		Assert.Equal("new build 1.2.0", File.ReadAllText(ModFile("SelleVia.dll")));
		Assert.Equal(_oldDll, File.ReadAllBytes(ModFile("SelleVia.old.dll")));
		Assert.Contains("1.2.0", File.ReadAllText(ModFile("mod_manifest.json")));
	}

	[Fact]
	public void Same_version_downloads_nothing()
	{
		Release("1.0.0");
		Check();
		Assert.False((bool)Get("IsUpdateAvailable"));
		Assert.Equal(_oldDll, File.ReadAllBytes(ModFile("SelleVia.dll")));
		Assert.False(File.Exists(ModFile("SelleVia.old.dll")));
	}

	[Fact]
	public void Zip_without_the_dll_leaves_the_mod_folder_as_it_was()
	{
		Release("2.0.0", withDll: false);
		Check();
		Assert.StartsWith("Update failed", (string)Get("StatusMessage"));
		Assert.False((bool)Get("PendingRestart"));
		Assert.Equal(new[] { "SelleVia.dll", "mod_manifest.json" }, Directory.GetFiles(_mod).Select(Path.GetFileName).Order(StringComparer.Ordinal));
		Assert.Equal(_oldDll, File.ReadAllBytes(ModFile("SelleVia.dll")));
		Assert.Contains("1.0.0", File.ReadAllText(ModFile("mod_manifest.json")));
	}

	// A swap that fails after the manifest was replaced puts the old manifest back with the old DLL.
	[Fact]
	public void Failed_swap_restores_the_manifest()
	{
		Directory.CreateDirectory(ModFile("SelleVia.old.dll"));
		Release("2.0.0");
		Check();
		Assert.StartsWith("Update failed", (string)Get("StatusMessage"));
		Assert.Equal(_oldDll, File.ReadAllBytes(ModFile("SelleVia.dll")));
		Assert.Contains("1.0.0", File.ReadAllText(ModFile("mod_manifest.json")));
	}

	[Fact]
	public void Old_backup_is_removed_at_start()
	{
		File.WriteAllText(ModFile("SelleVia.old.dll"), "previous build");
		Call("CleanupPreviousUpdate");
		Assert.False(File.Exists(ModFile("SelleVia.old.dll")));
	}
}
