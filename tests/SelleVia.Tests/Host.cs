/*
 * Provides every test class with a run of the mod set up as a player would have it. It sets HOME
 * and the mod's server URLs before any test code runs and keeps the mod's startup console text. It
 * also drives host-loop frames for the overlay and reads back the current run's JSON-lines log.
 * All state here is static and the assembly turns off test parallelism, so tests run one after
 * another against the same loaded mod, game singletons and folder.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Godot;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Nodes;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Map;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Runs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelleVia.Tests;

// Loads the mod once, as the host does, with HOME in a temporary folder; builds small runs.
static class Host
{
	/// <summary>
	/// The process id in the folder name gives each test process its own HOME.
	/// </summary>
	public static readonly string Home = Path.Combine(Path.GetTempPath(), "sellevia-tests-" + Environment.ProcessId);
	/// <summary>
	/// Set by Load to whatever ModInit.Initialize wrote to the console.
	/// </summary>
	public static string InitOutput = "";
	/// <summary>
	/// Never reset, so Initialize runs at most once per process.
	/// </summary>
	static bool _loaded;

	// A free port on this machine for the server stand-in, and the URLs pointed at it.
	public static readonly int Port = FreePort();

	/// <summary>
	/// As a module initializer this runs before any test, so the mod reads these variables from its
	/// first access onward.
	/// </summary>
	[ModuleInitializer]
	internal static void SetHome()
	{
		Directory.CreateDirectory(Home);
		Environment.SetEnvironmentVariable("HOME", Home);
		Environment.SetEnvironmentVariable("SELLEVIA_REPLAY_URL", $"http://127.0.0.1:{Port}");
		Environment.SetEnvironmentVariable("SELLEVIA_UPDATE_URL", $"http://127.0.0.1:{Port}");
	}

	static int FreePort()
	{
		// Binding to port 0 lets the operating system choose a free port. The listener is stopped
		// at once so that a server started later can bind to it.
		var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
		listener.Start();
		int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		return port;
	}

	// The game node, ready, with the overlay built on the frame after.
	public static NGame Game()
	{
		Load();
		// Only the first call creates the node; later calls reuse NGame.Instance.
		if (NGame.Instance == null) { HostLoop.Root.AddChild(new NGame()); HostLoop.Frame(); }
		return NGame.Instance;
	}

	// Enough frames for the overlay's throttled rebuild, then what it shows.
	public static string Shown(int frames = 16)
	{
		HostLoop.Frames(frames);
		return HostLoop.Dump(Game());
	}

	/// <summary>
	/// Depth-first search. Each child is returned if it is a matching T, otherwise its subtree is
	/// searched. The first non-null result wins, and null comes back when nothing matches.
	/// </summary>
	public static T Find<T>(Node under, Func<T, bool> match) where T : Node =>
		under.GetChildren().Select(c => c is T t && match(t) ? t : Find(c, match)).FirstOrDefault(n => n != null);

	/// <summary>
	/// Matches the button's text exactly.
	/// </summary>
	public static Button Button(string text) => Find<Button>(Game(), b => b.Text == text);

	/// <summary>
	/// Polls every 20 ms until done holds or time runs out. It then checks once more, so a success
	/// right at the deadline still counts.
	/// </summary>
	public static bool Until(Func<bool> done, int seconds = 10)
	{
		var end = DateTime.UtcNow.AddSeconds(seconds);
		while (!done() && DateTime.UtcNow < end) Thread.Sleep(20);
		return done();
	}

	public static void Load()
	{
		if (_loaded) return;
		_loaded = true;
		var stdout = Console.Out;
		var captured = new StringWriter();
		Console.SetOut(captured);
		// The console is restored even if Initialize throws.
		try { ModInit.Initialize(); } finally { Console.SetOut(stdout); }
		InitOutput = captured.ToString();
	}

	// A new two-player run (Ironclad, Defect), each with a deck of the given cards.
	public static RunState NewRun(params (int Player, string Id, CardType Type)[] cards)
	{
		Load();
		// A fight left open by an earlier test is ended first.
		if (CombatManager.Instance.State != null) CombatManager.Instance.EndCombatInternal();
		var start = new MapPoint(0, 0, MapPointType.Monster);
		// Every run uses the seed TEST, so its log is TEST.jsonl in the mod's folder under HOME.
		var run = new RunState("TEST", new ActModel("ACT", new EncounterModel("BOSS", "Boss")), new ActMap(start, new[] { start }));
		// The third argument is logged as the player's steam_id: 1 for Ana, 2 for Ben.
		run.Players.Add(new Player(new CharacterModel("IRONCLAD"), "Ana", 1, 80));
		run.Players.Add(new Player(new CharacterModel("DEFECT"), "Ben", 2, 75));
		foreach (var (p, id, type) in cards)
		{
			var owner = run.Players[p];
			// Each card's text is its id followed by " text", which the tooltip test reads back.
			owner.Deck.Cards.Add(new CardModel(id, type, 1, id + " text") { Owner = owner, Pile = owner.Deck });
		}
		// SetUpNewRun is what empties the run's log file and writes run_start.
		RunManager.Instance.SetUpNewRun(run);
		return run;
	}

	public static CombatState Fight(RunState run, params Creature[] enemies)
	{
		var combat = new CombatState();
		combat.Players.AddRange(run.Players);
		combat.Enemies.AddRange(enemies);
		CombatManager.Instance.SetUpCombat(combat);
		return combat;
	}

	public static Creature Enemy(string id, int hp) => new(id, hp, CombatSide.Enemy);

	/// <summary>
	/// Takes the first card with that id, searching players in order. It throws if none matches.
	/// </summary>
	public static CardModel Card(RunState run, string id) => run.Players.SelectMany(p => p.Deck.Cards).First(c => c.Id.Entry == id);

	// The log's lines, parsed.
	public static List<JsonElement> Lines() => File.ReadAllLines(EventLogger.CurrentRunPath)
		.Select(l => JsonSerializer.Deserialize<JsonElement>(l)).ToList();

	/// <summary>
	/// Returns each matching line's data object, in file order.
	/// </summary>
	public static List<JsonElement> Events(string name) => Lines()
		.Where(l => l.GetProperty("event").GetString() == name).Select(l => l.GetProperty("data")).ToList();
}
