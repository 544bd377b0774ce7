/*
 * Uploads a finished run file to the replay server as a multipart form together with a Steam ID.
 * On a success status it stores a viewing URL in EventLogger and marks StatsTracker dirty. Errors
 * are printed to the Godot error log rather than thrown to the caller.
 */
using Godot;
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

static class ReplayUploader
{
    // SELLEVIA_REPLAY_URL points the uploads at another server (the base, without the path).
    private static readonly string BaseUrl =
        Environment.GetEnvironmentVariable("SELLEVIA_REPLAY_URL") ?? "https://replays.example";
    private static readonly HttpClient _http = new HttpClient();

    public static async Task UploadAndNotifyAsync(string runFilePath, string steamId)
    {
        // A missing file ends the upload before any network call is made.
        if (!File.Exists(runFilePath))
        {
            GD.PrintErr($"[ReplayUploader] Run file not found: {runFilePath}");
            return;
        }

        // The run ID is the file name without its extension, so "abc123.json" gives the URL
        // BaseUrl/runs/abc123.
        string runId = System.IO.Path.GetFileNameWithoutExtension(runFilePath);
        string url = $"{BaseUrl}/runs/{runId}";

        try
        {
            // The stream stays open until PostAsync has sent it, and is disposed when the try
            // block exits.
            await using var fileStream = File.OpenRead(runFilePath);
            using var form = new MultipartFormDataContent();
            form.Add(new StreamContent(fileStream), "file", System.IO.Path.GetFileName(runFilePath));
            form.Add(new StringContent(steamId), "steam_id");

            HttpResponseMessage response = await _http.PostAsync($"{BaseUrl}/api/v1/upload", form);

            if (response.IsSuccessStatusCode)
            {
                // The URL is stored only on a success status.
                EventLogger.LastUploadedUrl = url;
                StatsTracker.Dirty = true;
                GD.Print($"[ReplayUploader] Uploaded! View your run at: {url}");
            }
            else
            {
                GD.PrintErr($"[ReplayUploader] Upload FAILED: {response.StatusCode}");
            }
        }
        catch (Exception e)
        {
            GD.PrintErr($"[ReplayUploader] {e.Message}");
        }
    }
}
