// Stand-in for the game's nodes, screens, events, map, selection prompts, mod loading and
// saves: the screens' Show methods only mark the moment they open; the host gives them what to
// show. Not the game.
using System.Runtime.CompilerServices;
using MegaCrit.Sts2.Core.CardSelection;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Events.Custom.CrystalSphereEvent;
using MegaCrit.Sts2.Core.Localization;
using MegaCrit.Sts2.Core.Map;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Runs;

namespace MegaCrit.Sts2.Core.Nodes
{
	public class NGame : Godot.Node
	{
		public static NGame Instance { get; private set; }

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void _Ready() { Instance = this; }
	}
}

namespace MegaCrit.Sts2.Core.Nodes.CommonUi
{
	public enum CardPreviewStyle { None, HorizontalLayout, GridLayout }
}

namespace MegaCrit.Sts2.Core.CardSelection
{
	public class CardSelectorPrefs
	{
		public CardSelectorPrefs(LocString prompt) { Prompt = prompt; }
		public LocString Prompt { get; }
	}
}

namespace MegaCrit.Sts2.Core.Nodes.Screens
{
	public class NChooseARelicSelection : Godot.Node
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static NChooseARelicSelection ShowScreen(IReadOnlyList<RelicModel> relics) => new();
	}
}

namespace MegaCrit.Sts2.Core.Nodes.Screens.CardSelection
{
	public class NDeckCardSelectScreen : Godot.Node
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static NDeckCardSelectScreen Create(IReadOnlyList<CardModel> cards, CardSelectorPrefs prefs) => new();
	}

	public class NCardRewardSelectionScreen : Godot.Node
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static NCardRewardSelectionScreen ShowScreen(IReadOnlyList<CardCreationResult> options) => new();
	}

	public class NDeckUpgradeSelectScreen : Godot.Node
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static NDeckUpgradeSelectScreen ShowScreen(IReadOnlyList<CardModel> cards, CardSelectorPrefs prefs) => new();
	}

	public class NDeckTransformSelectScreen : Godot.Node
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static NDeckTransformSelectScreen ShowScreen(IReadOnlyList<CardModel> cards, CardSelectorPrefs prefs) => new();
	}

	public class NDeckEnchantSelectScreen : Godot.Node
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static NDeckEnchantSelectScreen ShowScreen(IReadOnlyList<CardModel> cards, EnchantmentModel enchantment, int amount, CardSelectorPrefs prefs) => new();
	}
}

namespace MegaCrit.Sts2.Core.Nodes.Rooms
{
	public class RestSiteOption
	{
		public RestSiteOption(string optionId, string description) { OptionId = optionId; Description = description; }
		public string OptionId { get; }
		public LocString Description { get; }
	}

	public class NRestSiteRoom : Godot.Node
	{
		public List<RestSiteOption> Options { get; } = new();

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void _Ready() { }
	}
}

namespace MegaCrit.Sts2.Core.Nodes.Events.Custom.CrystalSphere
{
	public class NCrystalSphereScreen : Godot.Node
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static NCrystalSphereScreen ShowScreen(CrystalSphereMinigame grid) => new();
	}
}

namespace MegaCrit.Sts2.Core.Events.Custom.CrystalSphereEvent
{
	public class CrystalSphereMinigame
	{
		public int DivinationCount { get; set; }
		public List<CrystalSphereItem> Items { get; } = new();
	}

	public abstract class CrystalSphereItem
	{
		public abstract bool IsGood { get; }
	}

	public class CrystalSpherePotion : CrystalSphereItem
	{
		readonly PotionModel _potion;
		readonly string _rarity;
		public CrystalSpherePotion(PotionModel potion, string rarity) { _potion = potion; _rarity = rarity; }
		public override bool IsGood => true;
	}

	public class CrystalSphereCurse : CrystalSphereItem
	{
		public override bool IsGood => false;
	}
}

namespace MegaCrit.Sts2.Core.Events
{
	public class EventOption
	{
		public EventOption(string title, string description, string textKey = "", bool isProceed = false, Action onChosen = null)
		{
			Title = title; Description = description; TextKey = textKey; IsProceed = isProceed; _onChosen = onChosen;
		}
		readonly Action _onChosen;
		public LocString Title { get; }
		public LocString Description { get; }
		public string TextKey { get; }
		public bool IsProceed { get; }

		// Runs what the host gave the option to do.
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Chosen() { _onChosen?.Invoke(); }
	}
}

namespace MegaCrit.Sts2.Core.Map
{
	public record struct MapCoord(int row, int col);

	public enum MapPointType { Unassigned, Monster, Elite, Event, RestSite, Shop, Treasure, Ancient, Boss }

	public class MapPoint
	{
		public MapPoint(int row, int col, MapPointType type) { coord = new MapCoord(row, col); PointType = type; }
		public MapCoord coord;
		public MapPointType PointType { get; }
		public List<MapPoint> Children { get; } = new();
	}

	public class ActMap
	{
		public ActMap(MapPoint start, IEnumerable<MapPoint> points) { StartingMapPoint = start; _points = points.ToList(); }
		readonly List<MapPoint> _points;
		public MapPoint StartingMapPoint { get; }
		public IEnumerable<MapPoint> GetAllMapPoints() => _points;
	}
}

namespace MegaCrit.Sts2.Core.Nodes.Screens.Map
{
	public class NMapScreen : Godot.Node
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Open() { }
	}

	public class NMapPoint : Godot.Node
	{
		public NMapPoint(MapPoint point) { Point = point; }
		public MapPoint Point { get; }

		// Travels to the point: it becomes the current one, visited, and the floor goes up.
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void OnSelected()
		{
			var state = RunManager.Instance.DebugOnlyGetState();
			state.CurrentMapPoint = Point;
			state.VisitedMapCoords.Add(Point.coord);
			state.TotalFloor++;
		}
	}
}

namespace MegaCrit.Sts2.Core.Modding
{
	[AttributeUsage(AttributeTargets.Class)]
	public class ModInitializerAttribute : Attribute
	{
		public ModInitializerAttribute(string methodName) { MethodName = methodName; }
		public string MethodName { get; }
	}

	public static class ModManager
	{
		public record LoadedMod(string Name, bool AffectsGameplay);
		public static readonly List<LoadedMod> LoadedMods = new();
		public static List<string> GetGameplayRelevantModNameList() => LoadedMods.Where(m => m.AffectsGameplay).Select(m => m.Name).ToList();
	}
}

namespace MegaCrit.Sts2.Core.Saves
{
	public static class UserDataPathProvider
	{
		// True puts saves under modded/.
		public static bool IsRunningModded { get; set; }
	}
}

namespace MegaCrit.Sts2.Core.Helpers
{
	public static class OneTimeInitialization
	{
		public static void Execute() => ExecuteEssential();

		// Any loaded mod sends saves to the modded folder.
		[MethodImpl(MethodImplOptions.NoInlining)]
		static void ExecuteEssential() { Saves.UserDataPathProvider.IsRunningModded = Modding.ModManager.LoadedMods.Count > 0; }
	}
}

// A relic that marks map rooms; the mod finds it by name.
public class FurCoat : RelicModel
{
	public FurCoat(string description) : base("FUR_COAT", description) { }
	public List<MapCoord> MarkedCoords { get; } = new();
	public IList<MapCoord> GetMarkedCoords() => MarkedCoords;
}
