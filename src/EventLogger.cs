/*
 * Run events are kept as JSON Lines, one file per run, named after the seed. StartNewRun creates
 * or truncates that file, and ResumeRun only repoints at it. Log wraps each payload in an
 * EventLine with the current floor, act and timestamp, then appends it. OnRunEnded reads the file
 * back, takes the first player's steam_id from the run_start line, and hands the path to
 * ReplayUploader. The static fields below are shared scratch state that patches read and write.
 * The helpers resolve card owners, costs and rendered text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using MegaCrit.Sts2.Core.Runs;

// Run event logger
// Writes one JSON line per game event to a per-run file in the user profile's SelleVia folder.

// MARK: - Logger

public static class EventLogger
{
	// MARK: Paths

	internal static readonly string DataDir =
		Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "SelleVia");

	/// <summary>
	/// Lines go here until StartNewRun or ResumeRun sets a per-seed path.
	/// </summary>
	private static string _currentRunPath =
		Path.Combine(DataDir, "run_events.jsonl");

	internal static string CurrentRunPath => _currentRunPath;
	public static string LastUploadedUrl { get; internal set; } = "";

	// MARK: State

	internal static int EventCount { get; private set; } = 0;

	// Called when a run finishes. Uploads the run.
	internal static void OnRunEnded()
	{
		if (string.IsNullOrEmpty(_currentRunPath) || !File.Exists(_currentRunPath)) return;
		try
		{
			// Read steam_id from run_start event data
			string steamId = "unknown";
			// The scan stops at the first run_start line. Lines that fail to parse or have no
			// "event" property throw inside the inner try and are skipped. If the first player has
			// no steam_id, the value stays "unknown".
			foreach (var line in File.ReadAllLines(_currentRunPath))
			{
				try
				{
					var root = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(line);
					if (root.GetProperty("event").GetString() == "run_start")
					{
						var data = root.GetProperty("data");
						if (data.TryGetProperty("players", out var players) && players.GetArrayLength() > 0)
						{
							if (players[0].TryGetProperty("steam_id", out var sid))
								steamId = sid.GetString() ?? "unknown";
						}
						break;
					}
				}
				catch { }
			}
		// The upload is not awaited, so OnRunEnded returns before it finishes. The outer catch
		// only sees exceptions thrown before the task is returned.
		ReplayUploader.UploadAndNotifyAsync(_currentRunPath, steamId)
			.ContinueWith(_ => { });
		}
		catch (Exception ex) { Godot.GD.PrintErr("[EventLogger] OnRunEnded failed: " + ex.Message); }
	}

	// MARK: Card instance helpers

	// Returns a session-scoped stable ID for a card instance via reference hashing.
	internal static int CardInstance(object card)
	{
		if (card == null) return 0;
		// This is an identity hash that ignores any GetHashCode override. It stays fixed for the
		// object's lifetime in this process but is not guaranteed unique, and a null card gives 0.
		return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(card);
	}

	// Returns the card's cost as an int, or -1 for X-cost cards.
	internal static int CardCost(MegaCrit.Sts2.Core.Models.CardModel card)
	{
		if (card == null) return 0;
		// The X-cost check comes first, so such cards always report -1 whatever their modifiers.
		if (card.EnergyCost.CostsX) return -1;
		// The cost with all modifiers is tried first; if that throws, the local-only cost is used.
		try { return card.EnergyCost.GetWithModifiers(MegaCrit.Sts2.Core.Entities.Cards.CostModifiers.All); }
		catch { return card.EnergyCost.GetWithModifiers(MegaCrit.Sts2.Core.Entities.Cards.CostModifiers.Local); }
	}

	// MARK: Context

	private static readonly Regex _bbCode = new(@"\[.*?\]", RegexOptions.Compiled);

	/// <summary>
	/// The lazy pattern removes each bracketed span separately. For example, "[gold]5[/gold] Block"
	/// becomes "5 Block". Any literal bracketed text is removed too.
	/// </summary>
	internal static string StripBbCode(string raw)
		=> raw == null ? "" : _bbCode.Replace(raw, "").Trim();

	// Full rendered card text.
	internal static string CardDescription(MegaCrit.Sts2.Core.Models.CardModel card)
		=> card == null ? "" : StripBbCode(card.GetDescriptionForPile(MegaCrit.Sts2.Core.Entities.Cards.PileType.None, null));

	internal static string RelicDescription(MegaCrit.Sts2.Core.Models.RelicModel relic)
		=> relic == null ? "" : StripBbCode(relic.DynamicDescription.GetFormattedText());

	internal static string PotionDescription(MegaCrit.Sts2.Core.Models.PotionModel potion)
		=> potion == null ? "" : StripBbCode(potion.DynamicDescription.GetFormattedText());

	public static GameContext GetContext()
	{
		try
		{
			var state = RunManager.Instance.DebugOnlyGetState();
			int floor = state?.TotalFloor ?? 0;
			// The act index is zero-based, so index 0 logs act 1. With a null state this gives
			// floor 0 and act 1, while an exception gives act 0.
			int act   = (state?.CurrentActIndex ?? 0) + 1;
			return new GameContext(floor, act, DateTime.Now.ToString("s"));
		}
		catch
		{
			return new GameContext(0, 0, DateTime.Now.ToString("s"));
		}
	}

	// MARK: Flat output line

	private sealed class EventLine
	{
		public string  Timestamp { get; set; } = "";
		public int     Floor     { get; set; }
		public int     Act       { get; set; }
		/// <summary>
		/// The type is written as "event", which is the name OnRunEnded looks for. The other
		/// properties become timestamp, floor, act and data.
		/// </summary>
		[JsonPropertyName("event")]
		public string  EventType { get; set; } = "";
		public object? Data      { get; set; }
	}

	/// <summary>
	/// Snake case also applies to the anonymous data objects, so Id becomes "id". Null properties
	/// at every level are omitted.
	/// </summary>
	private static readonly JsonSerializerOptions _opts = new()
	{
		PropertyNamingPolicy        = JsonNamingPolicy.SnakeCaseLower,
		DefaultIgnoreCondition      = JsonIgnoreCondition.WhenWritingNull,
		WriteIndented               = false,
	};

	public static void Log(string eventType, object data, GameContext ctx)
	{
		// Failures are printed, not thrown, so a logging error cannot escape into the patched game
		// code. EventCount grows only after a successful append.
		try
		{
			var line = new EventLine
			{
				Timestamp = ctx.Timestamp,
				Floor     = ctx.Floor,
				Act       = ctx.Act,
				EventType = eventType,
				Data      = data,
			};
			AppendLine(JsonSerializer.Serialize(line, _opts));
			EventCount++;
		}
		catch (Exception ex)
		{
			Godot.GD.PrintErr("[EventLogger] Log failed (event=" + eventType + "): " + ex.Message);
		}
	}

	// MARK: Game state cache (written by patches)

	// Combat context
	internal static int _turnCount            = 0;
	internal static int _cardsPlayedThisTurn  = 0;
	internal static int _blockBeforeDamage    = 0;

	internal static int _activePlayerIndex    = 0;

	// Damage source per player (keyed by player index)
	internal static readonly Dictionary<int, string> _lastDamageSourceByPlayerIndex = new();

	internal static string _lastRelicObtained = "";
	/// <summary>
	/// The boss relic patch assigns this. StartNewRun and ResumeRun do not reset it, unlike
	/// _runAbandoned.
	/// </summary>
	internal static string _pendingRelicSource = "unknown";
	internal static bool   _runAbandoned = false;

	// MARK: DoT source tracking

	internal static readonly System.Runtime.CompilerServices.ConditionalWeakTable<
		MegaCrit.Sts2.Core.Entities.Creatures.Creature, object>
	_dotApplierByCreature = new();

	/// <summary>
	/// ConditionalWeakTable keys do not keep creatures alive: entries disappear once a creature is
	/// collected. The Dictionary at 444 holds strong references until entries are removed.
	/// </summary>
	internal static readonly System.Runtime.CompilerServices.ConditionalWeakTable<
		MegaCrit.Sts2.Core.Entities.Creatures.Creature,
		Dictionary<int, int>>
	_dotStacksByPlayer = new();

	internal static readonly Dictionary<MegaCrit.Sts2.Core.Entities.Creatures.Creature, int>
		_doomHpByCreature = new();

	internal static readonly Dictionary<int, int> _pendingAmplifiedByPlayer = new();

	// MARK: File output

	public static void StartNewRun(string seed)
	{
		try
		{
			// A blank seed names the file with a UTC timestamp. Any other seed is used as-is in
			// the file name.
			var safe = string.IsNullOrWhiteSpace(seed)
				? DateTime.UtcNow.ToString("yyyyMMdd_HHmmss")
				: seed;
			_currentRunPath = Path.Combine(DataDir, $"{safe}.jsonl");
			EventCount      = 0;
			_runAbandoned   = false;
			Directory.CreateDirectory(DataDir);
			// Writing an empty string truncates an earlier file with the same seed.
			File.WriteAllText(_currentRunPath, "");
			Godot.GD.Print("[EventLogger] Started new run — " + safe + ".jsonl");
		}
		catch (Exception ex)
		{
			Godot.GD.PrintErr("[EventLogger] StartNewRun failed: " + ex.Message);
		}
	}

	// Find the player whose piles or deck hold this card; falls back to the active player.
	internal static int CardOwnerIndex(MegaCrit.Sts2.Core.Models.CardModel card)
	{
		if (card == null) return _activePlayerIndex;
		try
		{
			var players = MegaCrit.Sts2.Core.Runs.RunManager.Instance?.DebugOnlyGetState()?.Players;
			if (players == null) return _activePlayerIndex;
			// Players are searched in index order, and the first match wins. Within each player
			// the order is hand, draw, discard, exhaust, play pile, then deck. Any exception falls
			// back to the active player.
			for (int i = 0; i < players.Count; i++)
			{
				var p = players[i];
				var cs = p.PlayerCombatState;
				if (cs != null)
				{
					if (cs.Hand?.Cards?.Contains(card) == true) return i;
					if (cs.DrawPile?.Cards?.Contains(card) == true) return i;
					if (cs.DiscardPile?.Cards?.Contains(card) == true) return i;
					if (cs.ExhaustPile?.Cards?.Contains(card) == true) return i;
					if (cs.PlayPile?.Cards?.Contains(card) == true) return i;
				}
				if (p.Deck?.Cards?.Contains(card) == true) return i;
			}
		}
		catch { }
		return _activePlayerIndex;
	}

	// Resolve the player index that owns the given creature, or -1 if none.
	internal static int PlayerIndexOf(MegaCrit.Sts2.Core.Entities.Creatures.Creature creature)
	{
		// A creature that is null or not a player's creature gives -1. Matching uses reference
		// identity.
		if (creature == null) return -1;
		try
		{
			var players = MegaCrit.Sts2.Core.Runs.RunManager.Instance.DebugOnlyGetState()?.Players;
			if (players == null) return -1;
			for (int i = 0; i < players.Count; i++)
				if (ReferenceEquals(players[i].Creature, creature)) return i;
		}
		catch { }
		return -1;
	}

	public static void ResumeRun(string seed)
	{
		try
		{
			var safe = string.IsNullOrWhiteSpace(seed)
				? DateTime.UtcNow.ToString("yyyyMMdd_HHmmss")
				: seed;
			// The same seed resolves to the same file StartNewRun used. A blank seed instead gets
			// a new timestamp name that will not match the earlier file.
			_currentRunPath = Path.Combine(DataDir, $"{safe}.jsonl");
			EventCount      = 0;
			_runAbandoned   = false;
			Directory.CreateDirectory(DataDir);
			// do NOT truncate — the file already holds the earlier events of this run
			Godot.GD.Print("[EventLogger] Resumed run — " + safe + ".jsonl");
		}
		catch (Exception ex)
		{
			Godot.GD.PrintErr("[EventLogger] ResumeRun failed: " + ex.Message);
		}
	}

	private static void AppendLine(string json)
	{
		// The directory is recreated on each append, and AppendAllText creates the file if it is
		// missing.
		Directory.CreateDirectory(DataDir);
		File.AppendAllText(_currentRunPath, json + Environment.NewLine);
	}
}
