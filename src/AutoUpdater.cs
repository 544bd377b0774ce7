using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;

// In-game auto-updater
// Checks for newer builds, downloads SelleVia.dll in the background
// and stages it so the new DLL is loaded on the next restart.
internal static class AutoUpdater
{
	// SELLEVIA_UPDATE_URL points both at another server (the base, without the path).
	private static readonly string UpdateBase  = Environment.GetEnvironmentVariable("SELLEVIA_UPDATE_URL") ?? "https://updates.example";
	/// <summary>
	/// Both URLs append a fixed path to the base, so a base ending in a slash produces a doubled
	/// slash.
	/// </summary>
	private static readonly string VersionUrl  = UpdateBase + "/api/v1/release/latest";
	private static readonly string DownloadUrl = UpdateBase + "/releases/SelleVia.zip";

	public  static bool  IsUpdateAvailable    { get; private set; } = false;
	public  static bool  IsDownloading        { get; private set; } = false;
	/// <summary>
	/// Stays at 0 while downloading if the server sends no Content-Length, then jumps to 1.
	/// </summary>
	public  static float DownloadProgress     { get; private set; } = 0f;  // 0..1
	public  static string LatestVersion       { get; private set; } = "";
	public  static string StatusMessage       { get; private set; } = "";
	public  static bool  PendingRestart       { get; private set; } = false;

	/// <summary>
	/// Set on the first call and never reset, so at most one check runs per process, even if it
	/// fails.
	/// </summary>
	private static bool _checked = false;

	/// <summary>
	/// Falls back to "" when the location has no directory, which makes every path built from it
	/// relative to the working directory.
	/// </summary>
	private static string ModDir =>
		Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";

	// Removes the old DLL backup if it exists.
	public static void CleanupPreviousUpdate()
	{
		try
		{
			var oldDll = Path.Combine(ModDir, "SelleVia.old.dll");
			if (File.Exists(oldDll))
			{
				File.Delete(oldDll);
				Godot.GD.Print("[SelleVia] Cleaned up SelleVia.old.dll");
			}
		}
		catch (Exception ex)
		{
			Godot.GD.PrintErr("[SelleVia] Cleanup failed: " + ex.Message);
		}
	}

	// Fire-and-forget version check. Downloads silently if outdated.
	public static void CheckAsync()
	{
		if (_checked) return;
		_checked = true;

		Task.Run(async () =>
		{
			try
			{
				// A short timeout for the small version probe; the download gets two minutes.
				using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
				var json = await http.GetStringAsync(VersionUrl);
				using var doc = JsonDocument.Parse(json);
				// A missing "version" key throws and is logged below; a null value becomes "",
				// which IsNewer rejects.
				LatestVersion = doc.RootElement.GetProperty("version").GetString() ?? "";

				var current = ReadCurrentVersion();
				IsUpdateAvailable = IsNewer(LatestVersion, current);

				if (IsUpdateAvailable)
				{
					Godot.GD.Print($"[SelleVia] Update available: {current} → {LatestVersion}");
					// Start downloading immediately — patch applies on next restart
					await DownloadAndApplyAsync();
				}
			}
			catch (Exception ex)
			{
				Godot.GD.PrintErr("[SelleVia] Version check failed: " + ex.Message);
			}
		});
	}

	// Downloads the latest zip, extracts the DLL into the mod folder,
	// and sets PendingRestart = true.
	public static async Task DownloadAndApplyAsync()
	{
		// PendingRestart is never cleared here, so once an update is staged, further calls do
		// nothing until restart.
		if (IsDownloading || PendingRestart) return;
		IsDownloading   = true;
		DownloadProgress = 0f;
		StatusMessage   = "Downloading...";

		var modDir      = ModDir;
		var newDll      = Path.Combine(modDir, "SelleVia.new.dll");
		var currentDll  = Path.Combine(modDir, "SelleVia.dll");
		var oldDll      = Path.Combine(modDir, "SelleVia.old.dll");
		var manifest    = Path.Combine(modDir, "mod_manifest.json");
		// Stays null unless the zip has a manifest and one already exists on disk; only then does
		// rollback rewrite it.
		string? oldManifest = null;

		try
		{
			using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
			using var response = await http.GetAsync(DownloadUrl, HttpCompletionOption.ResponseHeadersRead);
			response.EnsureSuccessStatusCode();

			var total    = response.Content.Headers.ContentLength ?? -1L;
			var buf      = new byte[81920];
			int read;
			long done    = 0;

			// Write the zip to a memory stream so we can inspect it
			using var ms      = new MemoryStream();
			using var stream  = await response.Content.ReadAsStreamAsync();

			while ((read = await stream.ReadAsync(buf)) > 0)
			{
				ms.Write(buf, 0, read);
				done += read;
				// Guards the division when the length is unknown (-1) or zero; 3,000,000 of
				// 6,000,000 bytes gives 0.5.
				if (total > 0)
					DownloadProgress = (float)done / total;
			}
			DownloadProgress = 1f;
			StatusMessage = "Applying...";

			// Extract — expects a zip containing SelleVia/SelleVia.dll
			ms.Position = 0;
			using var zip = new ZipArchive(ms, ZipArchiveMode.Read);

			// Entry names must match exactly, forward slash included; if the entry is absent,
			// nothing on disk has changed yet.
			var dllEntry = zip.GetEntry("SelleVia/SelleVia.dll")
			            ?? throw new InvalidOperationException("SelleVia.dll not found in zip");

			// Stage as .new first
			using (var dest = File.Create(newDll))
			using (var src = dllEntry.Open())
				src.CopyTo(dest);

			// Also extract manifest in case version changed, keeping the old one for a rollback
			var manifestEntry = zip.GetEntry("SelleVia/mod_manifest.json");
			if (manifestEntry != null)
			{
				// Read before File.Create truncates the file.
				if (File.Exists(manifest)) oldManifest = File.ReadAllText(manifest);
				using (var dest = File.Create(manifest))
				using (var src = manifestEntry.Open())
					src.CopyTo(dest);
			}

			// Swap: current → .old, new → current
			if (File.Exists(oldDll)) File.Delete(oldDll);
			// File.Move does not overwrite, hence the delete of any earlier .old.dll just above.
			File.Move(currentDll, oldDll);
			// If this move fails, SelleVia.dll is missing and the catch block moves the .old copy
			// back.
			File.Move(newDll, currentDll);

			PendingRestart = true;
			StatusMessage  = $"v{LatestVersion} ready — restart to apply";
			Godot.GD.Print($"[SelleVia] Staged v{LatestVersion}. Restart to apply.");
		}
		catch (Exception ex)
		{
			// Rollback: restore current DLL if it was already moved, and its manifest
			try
			{
				// True only when the failure came between the two moves; earlier failures leave
				// SelleVia.dll in place.
				if (!File.Exists(currentDll) && File.Exists(oldDll))
					File.Move(oldDll, currentDll);
				// Undoes the manifest written above even when the DLL swap never started.
				if (oldManifest != null) File.WriteAllText(manifest, oldManifest);
				if (File.Exists(newDll)) File.Delete(newDll);
			}
			catch { }

			// Rollback errors are swallowed; only the original error is reported.
			StatusMessage = "Update failed: " + ex.Message;
			Godot.GD.PrintErr("[SelleVia] " + ex.Message);
		}
		finally
		{
			// Cleared on every exit so a failed attempt can be retried.
			IsDownloading = false;
		}
	}

	// ---------------------------------------------------------------------------
	// Helpers
	// ---------------------------------------------------------------------------

	private static string ReadCurrentVersion()
	{
		try
		{
			var manifestPath = Path.Combine(ModDir, "mod_manifest.json");
			// A missing file, bad JSON or a missing key all yield "0.0.0", which is older than any
			// parseable release.
			if (!File.Exists(manifestPath)) return "0.0.0";
			var json = File.ReadAllText(manifestPath);
			using var doc = JsonDocument.Parse(json);
			return doc.RootElement.GetProperty("version").GetString() ?? "0.0.0";
		}
		catch { return "0.0.0"; }
	}

	// Simple dotted-version comparator: returns true if candidate > current.
	private static bool IsNewer(string candidate, string current)
	{
		// Version.TryParse needs two to four numeric parts, so "1.2.3-beta" or "v1.2" give false.
		// The comparison is numeric: "1.10.0" beats "1.9.2", and "1.2.0" beats "1.2".
		if (!Version.TryParse(candidate, out var c)) return false;
		if (!Version.TryParse(current,   out var cur)) return false;
		return c > cur;
	}
}
