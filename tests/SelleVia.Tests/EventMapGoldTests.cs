/*
 * Covers the logging of events, ancient events, the boss relic screen, rest sites, the map,
 * potions and gold. The tests call model methods and open nodes directly: choosing options,
 * selecting a map point, opening the map screen and adding a rest site room under the host loop's
 * root. They then check the events logged for the run that NewRun started.
 */
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Entities.Gold;
using MegaCrit.Sts2.Core.Events;
using MegaCrit.Sts2.Core.Map;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Nodes.Rooms;
using MegaCrit.Sts2.Core.Nodes.Screens;
using MegaCrit.Sts2.Core.Nodes.Screens.Map;
using Xunit;
using static SelleVia.Tests.Host;

namespace SelleVia.Tests;

public class EventMapGoldTests
{
	// Events, their choices, ancients, boss relic screens and campfires.
	[Fact]
	public void Events_and_rooms_are_logged()
	{
		NewRun();
		var ev = new EventModel("BIG_FISH", "[b]Big Fish[/b]");
		ev.CurrentOptions.Add(new EventOption("Banana", "Heal 10 HP.", "BIG_FISH.BANANA"));
		// Leave is a proceed option, which is kept out of the logged options. That is why
		// event_shown lists one option.
		ev.CurrentOptions.Add(new EventOption("Leave", "", isProceed: true));
		// SetInitialEventState(false) is what logs event_shown. The next test shows that true logs
		// nothing.
		ev.SetInitialEventState(false);
		ev.CurrentOptions[0].Chosen();
		// Choosing the proceed option logs no event_choice, so only the BANANA choice appears.
		ev.CurrentOptions[1].Chosen();
		// Ancients log ancient_shown rather than event_shown, so event_shown stays single.
		var ancient = new AncientEventModel("NEOW", "Neow");
		ancient.CurrentOptions.Add(new EventOption("Blessing", "Gain 100 gold."));
		ancient.SetInitialEventState(false);
		NChooseARelicSelection.ShowScreen(new[] { new RelicModel("CURSED_KEY", "Gain [gold]1[/gold] energy.") });
		var room = new NRestSiteRoom();
		room.Options.Add(new RestSiteOption("HEAL", "Heal 30% of max HP."));
		// Adding the room to the scene tree logs campfire_shown with its options. QueueFree
		// removes it again.
		Godot.HostLoop.Root.AddChild(room);
		room.QueueFree();

		var shown = Events("event_shown").Single();
		Assert.Equal("Big Fish", shown.GetProperty("title").GetString());
		Assert.Equal(1, shown.GetProperty("options").GetArrayLength());
		Assert.Equal("BIG_FISH.BANANA", Events("event_choice").Single().GetProperty("text_key").GetString());
		Assert.Equal("Gain 100 gold.", Events("ancient_shown").Single().GetProperty("options")[0].GetProperty("description").GetString());
		Assert.Equal("Gain 1 energy.", Events("boss_relic_shown").Single().GetProperty("options")[0].GetProperty("description").GetString());
		Assert.Equal("HEAL", Events("campfire_shown").Single().GetProperty("options")[0].GetProperty("option").GetString());
	}

	[Fact]
	public void An_event_with_only_a_way_out_is_not_logged()
	{
		NewRun();
		var ev = new EventModel("EMPTY", "Empty");
		// An event whose only option is a way out is skipped entirely.
		ev.CurrentOptions.Add(new EventOption("Leave", "", isProceed: true));
		ev.SetInitialEventState(false);
		// An event set up with true logs nothing, even though it has an ordinary option.
		new EventModel("DONE", "Done") { CurrentOptions = { new EventOption("Go", "") } }.SetInitialEventState(true);
		Assert.Empty(Events("event_shown"));
	}

	// The whole map, sorted, with what is visited, reachable and marked, then the path taken.
	[Fact]
	public void Map_route_and_path_are_logged()
	{
		var run = NewRun();
		// The first coordinate acts as the row and the second as the column. Sorting gives start
		// (0,0), left (1,0), right (1,1), boss (2,0), which is the Monster, Elite, Shop, Boss
		// order asserted below.
		var start = new MapPoint(0, 0, MapPointType.Monster);
		var right = new MapPoint(1, 1, MapPointType.Shop);
		var left = new MapPoint(1, 0, MapPointType.Elite);
		var boss = new MapPoint(2, 0, MapPointType.Boss);
		start.Children.AddRange(new[] { right, left });
		left.Children.Add(boss); right.Children.Add(boss);
		// The points are handed over unsorted, so the logged order comes from the mod's own sort.
		run.Map = new ActMap(start, new[] { boss, right, start, left });
		var coat = new FurCoat("Marks rooms.");
		// Ben's fur coat marks only the elite point, the second logged node.
		coat.MarkedCoords.Add(left.coord);
		run.Players[1].Relics.Add(coat);
		// Selecting the start point logs map_path_chosen and marks it visited. Its two children
		// become reachable, while the start and the boss do not.
		new NMapPoint(start).OnSelected();
		// Opening the map screen is what logs map_route.
		new NMapScreen().Open();

		var route = Events("map_route").Single();
		Assert.Equal("Boss", route.GetProperty("boss").GetString());
		var nodes = route.GetProperty("nodes").EnumerateArray().ToList();
		Assert.Equal(new[] { "Monster", "Elite", "Shop", "Boss" }, nodes.Select(n => n.GetProperty("type").GetString()));
		Assert.True(nodes[0].GetProperty("visited").GetBoolean());
		Assert.Equal(2, nodes[0].GetProperty("children").GetArrayLength());
		Assert.Equal(new[] { false, true, true, false }, nodes.Select(n => n.GetProperty("reachable").GetBoolean()));
		Assert.Equal(new[] { false, true, false, false }, nodes.Select(n => n.GetProperty("fur_coat_marked").GetBoolean()));
		Assert.Equal("Monster", Events("map_path_chosen").Single().GetProperty("point_type").GetString());
	}

	// Potions gained, thrown away and used, and gold both ways.
	[Fact]
	public void Potions_and_gold_are_logged()
	{
		var run = NewRun();
		var ana = run.Players[0];
		// Ana starts at 50 HP, so the 20 HP heal leaves her at 70.
		ana.Creature.CurrentHp = 50;
		var blood = new PotionModel("BLOOD_POTION", "Heal 20 HP.");
		PotionCmd.Procure(ana, blood);
		PotionCmd.Procure(ana, new PotionModel("FIRE_POTION", "Deal 20 damage."));
		// Discarding outside a fight logs in_combat as false.
		PotionCmd.Discard(ana, ana.Potions[1]);
		PotionCmd.Use(ana, blood, ana.Creature, heal: 20);
		// Ben gains 30 and then loses 12 to theft, leaving a balance of 18. The stolen gold still
		// counts toward GoldSpent.
		PlayerCmd.GainGold(30, run.Players[1]);
		PlayerCmd.LoseGold(12, run.Players[1], GoldLossType.Stolen);

		Assert.Equal(2, Events("potion_obtained").Count);
		Assert.False(Events("potion_discarded").Single().GetProperty("in_combat").GetBoolean());
		Assert.Equal(70, Events("potion_used").Single().GetProperty("hp_after").GetInt32());
		var gold = Events("gold_changed");
		Assert.Equal(new[] { 30, -12 }, gold.Select(g => g.GetProperty("amount").GetInt32()));
		Assert.Equal("stolen", gold[1].GetProperty("source").GetString());
		Assert.Equal(18, gold[1].GetProperty("balance").GetInt32());
		Assert.Equal(12, StatsTracker.GoldSpent[1]);
	}
}
