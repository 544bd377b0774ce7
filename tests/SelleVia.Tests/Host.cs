using System.Runtime.CompilerServices;
using System.Text.Json;
using MegaCrit.Sts2.Core.Combat;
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
	public static readonly string Home = Path.Combine(Path.GetTempPath(), "sellevia-tests-" + Environment.ProcessId);
	public static string InitOutput = "";
	static bool _loaded;

	[ModuleInitializer]
	internal static void SetHome()
	{
		Directory.CreateDirectory(Home);
		Environment.SetEnvironmentVariable("HOME", Home);
	}

	public static void Load()
	{
		if (_loaded) return;
		_loaded = true;
		var stdout = Console.Out;
		var captured = new StringWriter();
		Console.SetOut(captured);
		try { ModInit.Initialize(); } finally { Console.SetOut(stdout); }
		InitOutput = captured.ToString();
	}

	// A new two-player run (Ironclad, Defect), each with a deck of the given cards.
	public static RunState NewRun(params (int Player, string Id, CardType Type)[] cards)
	{
		Load();
		if (CombatManager.Instance.State != null) CombatManager.Instance.EndCombatInternal();
		var start = new MapPoint(0, 0, MapPointType.Monster);
		var run = new RunState("TEST", new ActModel("ACT", new EncounterModel("BOSS", "Boss")), new ActMap(start, new[] { start }));
		run.Players.Add(new Player(new CharacterModel("IRONCLAD"), "Ana", 1, 80));
		run.Players.Add(new Player(new CharacterModel("DEFECT"), "Ben", 2, 75));
		foreach (var (p, id, type) in cards)
		{
			var owner = run.Players[p];
			owner.Deck.Cards.Add(new CardModel(id, type, 1, id + " text") { Owner = owner, Pile = owner.Deck });
		}
		RunManager.Instance.SetUpNewRun(run);
		EventLogger.StartNewRun("TEST");
		StatsTracker.OnRunStart(run.Players.Select((pl, i) => new StatsTracker.PlayerInfo(i, pl.SteamId.ToString(), pl.Name, pl.Character.Id.Entry)));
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

	public static CardModel Card(RunState run, string id) => run.Players.SelectMany(p => p.Deck.Cards).First(c => c.Id.Entry == id);

	// The log's lines, parsed.
	public static List<JsonElement> Lines() => File.ReadAllLines(EventLogger.CurrentRunPath)
		.Select(l => JsonSerializer.Deserialize<JsonElement>(l)).ToList();

	public static List<JsonElement> Events(string name) => Lines()
		.Where(l => l.GetProperty("event").GetString() == name).Select(l => l.GetProperty("data")).ToList();
}
