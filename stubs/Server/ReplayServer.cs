// Stand-in for the replay and update servers, listening on 127.0.0.1 only. Uploaded run logs are
// stored under <root>/uploads/<steam id>/; releases are served from <root>/releases/SelleVia.zip,
// whose version is read from the zip's SelleVia/mod_manifest.json.
using System.IO.Compression;
using System.Text.Json;

public static class ReplayServer
{
	public static WebApplication Start(string root, int port)
	{
		var builder = WebApplication.CreateSlimBuilder();
		builder.Logging.ClearProviders();
		builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
		var app = builder.Build();
		string uploads = Path.Combine(root, "uploads"), release = Path.Combine(root, "releases", "SelleVia.zip");

		app.MapPost("/api/v1/upload", async (HttpRequest request) =>
		{
			if (!request.HasFormContentType) return Results.BadRequest();
			var form = await request.ReadFormAsync();
			var file = form.Files["file"];
			if (file == null) return Results.BadRequest();
			var dir = Path.Combine(uploads, Path.GetFileName(form["steam_id"].ToString()) is { Length: > 0 } id ? id : "unknown");
			Directory.CreateDirectory(dir);
			await using (var dest = File.Create(Path.Combine(dir, Path.GetFileName(file.FileName))))
				await file.CopyToAsync(dest);
			return Results.Ok();
		});

		app.MapGet("/api/v1/release/latest", () =>
		{
			if (!File.Exists(release)) return Results.NotFound();
			using var zip = ZipFile.OpenRead(release);
			var manifest = zip.GetEntry("SelleVia/mod_manifest.json");
			if (manifest == null) return Results.NotFound();
			using var doc = JsonDocument.Parse(manifest.Open());
			return Results.Json(new { version = doc.RootElement.GetProperty("version").GetString() });
		});

		app.MapGet("/releases/SelleVia.zip", () =>
			File.Exists(release) ? Results.File(File.ReadAllBytes(release), "application/zip") : Results.NotFound());

		app.Start();
		return app;
	}
}
