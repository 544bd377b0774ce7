/*
 * Checks how the mod credits damage with no direct dealer: relic effects, poison ticks and doom
 * detonations. Each test builds a run, starts a fight through Host.Fight and applies relics or
 * powers through game commands. It then reads the logged events together with StatsTracker's
 * per-fight totals, which are keyed by player index.
 */
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Models.Powers;
using MegaCrit.Sts2.Core.Nodes.Screens;
using Xunit;
using static SelleVia.Tests.Host;

namespace SelleVia.Tests;

public class DotAndRelicTests
{
	// A relic takes the source its screen set, once; the next damage with no dealer names it.
	[Fact]
	public void Relic_source_is_logged_once_and_names_dealerless_damage()
	{
		var run = NewRun();
		var ana = run.Players[0];
		var key = new RelicModel("CURSED_KEY", "Gain [gold]1[/gold] energy.");
		// Showing the relic screen before Obtain is what gives the obtained event boss_relic as
		// its source.
		NChooseARelicSelection.ShowScreen(new[] { key });
		RelicCmd.Obtain(key, ana);
		// No screen is shown for Ben's relic, so its source falls back to unknown. The boss_relic
		// source was taken once by Ana's key and does not carry over.
		RelicCmd.Obtain(new RelicModel("RUNIC_CUBE", "Draw when hurt."), run.Players[1]);
		Fight(run, Enemy("JAW_WORM", 10));
		// A null dealer makes the logged damage take a relic as its source. Here that is
		// RUNIC_CUBE, the last relic obtained, even though it belongs to Ben.
		CreatureCmd.Damage(null, ana.Creature, 3);

		var relics = Events("relic_obtained");
		Assert.Equal("CURSED_KEY", relics[0].GetProperty("relic_id").GetString());
		// The [gold] markup is stripped from the logged description.
		Assert.Equal("Gain 1 energy.", relics[0].GetProperty("description").GetString());
		Assert.Equal("boss_relic", relics[0].GetProperty("source").GetString());
		Assert.Equal(1, relics[1].GetProperty("player_index").GetInt32());
		Assert.Equal("unknown", relics[1].GetProperty("source").GetString());
		Assert.Equal("RUNIC_CUBE", Events("damage_taken").Single().GetProperty("source").GetString());
	}

	// A poison tick is split over the players by their stacks, the shares summing to the tick.
	[Fact]
	public void Poison_tick_is_split_by_stacks()
	{
		var run = NewRun();
		var worm = Enemy("JAW_WORM", 50);
		Fight(run, worm);
		PowerCmd.Apply(new PoisonPower(), worm, 3, run.Players[0].Creature);
		PowerCmd.Apply(new PoisonPower(), worm, 4, run.Players[1].Creature);
		// Ending the enemy side's turn makes the poison tick. The 3 + 4 = 7 stacks take the worm
		// from 50 HP to 43.
		CombatManager.Instance.EndSideTurn(CombatSide.Enemy);

		Assert.Equal(43, worm.CurrentHp);
		// A single damage_dealt line covers the whole 7-point tick and names player 1, while the
		// per-player split is kept in StatsTracker.
		var dealt = Events("damage_dealt").Single();
		Assert.Equal(1, dealt.GetProperty("player_index").GetInt32());
		Assert.Equal(7, dealt.GetProperty("damage").GetInt32());
		// The shares follow the stacks, 3 and 4, and DealtThisFight sums to the same 7.
		Assert.Equal(3, StatsTracker.PoisonDoomThisFight[0]);
		Assert.Equal(4, StatsTracker.PoisonDoomThisFight[1]);
		Assert.Equal(7, StatsTracker.DealtThisFight.Values.Sum());
	}

	// A doom detonation logs the HP it took, split over two appliers by their stacks.
	[Fact]
	public void Doom_detonation_is_split_by_stacks()
	{
		var run = NewRun();
		var worm = Enemy("JAW_WORM", 10);
		Fight(run, worm);
		PowerCmd.Apply(new DoomPower(), worm, 8, run.Players[0].Creature);
		PowerCmd.Apply(new DoomPower(), worm, 4, run.Players[1].Creature);
		// 8 + 4 = 12 doom on a 10 HP worm detonates when the enemy turn ends and kills it.
		CombatManager.Instance.EndSideTurn(CombatSide.Enemy);

		Assert.Equal("JAW_WORM", Events("enemy_death").Single().GetProperty("enemy_id").GetString());
		var doom = Events("damage_dealt").Single();
		Assert.True(doom.GetProperty("is_doom_detonation").GetBoolean());
		// amount is the 10 HP actually removed, not the 12 doom stacks.
		Assert.Equal(10, doom.GetProperty("amount").GetInt32());
		// Splitting 10 by 8:4 gives 6.67 and 3.33. The asserted 7 and 3 show the shares are
		// rounded to whole numbers and still sum to 10.
		Assert.Equal(7, StatsTracker.DealtThisFight[0]);
		Assert.Equal(3, StatsTracker.DealtThisFight[1]);
		Assert.Equal(10, StatsTracker.PoisonDoomThisFight.Values.Sum());
	}
}
