/*
 * Follows a run's log file through its life. It is created on a new run, appended to on resume,
 * free of player deaths when the run is abandoned, and sent to a local replay server at run end.
 * Every run uses the TEST seed that names the file, and the upload tests use the free port that
 * Host chose.
 */
using Godot;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Runs;
using Xunit;
using static SelleVia.Tests.Host;

namespace SelleVia.Tests;

public class RunLifeTests
{
	// A new run empties <seed>.jsonl and starts it with run_start; a resumed run appends.
	[Fact]
	public void New_run_starts_its_file_and_resumed_run_appends()
	{
		Load();
		var path = Path.Combine(Home, "SelleVia", "TEST.jsonl");
		Directory.CreateDirectory(Path.GetDirectoryName(path));
		// A stale line that the new run must remove.
		File.WriteAllText(path, "old line\n");
		var run = NewRun();
		PlayerCmd.GainGold(5, run.Players[0]);
		Assert.Equal(path, EventLogger.CurrentRunPath);
		var lines = Lines();
		Assert.Equal(new[] { "run_start", "gold_changed" }, lines.Select(l => l.GetProperty("event").GetString()));
		foreach (var field in new[] { "timestamp", "floor", "act", "data" })
			Assert.True(lines[0].TryGetProperty(field, out _), field);
		var players = lines[0].GetProperty("data").GetProperty("players");
		Assert.Equal("2", players[1].GetProperty("steam_id").GetString());
		Assert.Equal("DEFECT", players[1].GetProperty("character").GetString());

		// Players are cleared from StatsTracker, so the resume has to rebuild them from the saved
		// run.
		StatsTracker.OnRunStart(new StatsTracker.PlayerInfo[0]);
		RunManager.Instance.SetUpSavedRun(run);
		PlayerCmd.GainGold(7, run.Players[1]);
		// The three lines are run_start, the first gold line and the new one. A resume keeps the
		// file and writes no second run_start.
		Assert.Equal(3, Lines().Count);
		Assert.Equal(new[] { "Ana", "Ben" }, StatsTracker.Players.Select(p => p.Name));
	}

	// The deaths that an abandon brings are not player deaths.
	[Fact]
	public void Abandoned_run_logs_no_player_death()
	{
		NewRun();
		// Abandoning logs no player_death, while a kill in the next run logs exactly one.
		RunManager.Instance.Abandon();
		Assert.Empty(Events("player_death"));
		NewRun();
		MegaCrit.Sts2.Core.Commands.CreatureCmd.Kill(RunManager.Instance.DebugOnlyGetState().Players[0].Creature);
		Assert.Single(Events("player_death"));
	}

	// At run end the log reaches the server with the first player's steam id, and the
	// overlay shows the link with a Copy button.
	[Fact]
	public async Task Run_end_uploads_the_log_and_shows_the_link()
	{
		var root = Path.Combine(Home, "server");
		// The server stores uploads under uploads, then the first player's steam id, then the
		// seed; here that is uploads/1/TEST.jsonl.
		await using var server = ReplayServer.Start(root, Port);
		Game();
		NewRun();
		Shown();
		RunManager.Instance.OnEnded(true);
		var link = $"http://127.0.0.1:{Port}/runs/TEST";
		Assert.True(Until(() => EventLogger.LastUploadedUrl == link));
		// The uploaded file's text must equal the local log's text.
		Assert.Equal(File.ReadAllText(EventLogger.CurrentRunPath), File.ReadAllText(Path.Combine(root, "uploads", "1", "TEST.jsonl")));
		Assert.Contains("VIEW AT:  " + link + "  [Copy]", Shown());
		Button("Copy").EmitSignal(Godot.Button.SignalName.Pressed);
		Assert.Equal(link, DisplayServer.ClipboardGet());
	}

	[Fact]
	public async Task Failed_upload_keeps_the_old_link()
	{
		NewRun();
		// Nothing is started on the port in this test, so the upload fails and the link set here
		// must survive.
		EventLogger.LastUploadedUrl = "http://old/runs/X";
		await ReplayUploader.UploadAndNotifyAsync(EventLogger.CurrentRunPath, "1");
		Assert.Equal("http://old/runs/X", EventLogger.LastUploadedUrl);
	}
}
