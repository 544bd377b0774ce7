/*
 * Checks the combat events the mod logs and the per-fight figures that StatsTracker keeps. Each
 * test builds a run with the test host (at least two players), starts a fight against host-made
 * enemies with Fight, and then drives the command classes directly: turn starts, card plays,
 * damage, block and powers. Each test then reads back the logged events of one kind through Events
 * and compares their fields. It also checks StatsTracker's per-player collections, which are
 * indexed by the player's position in run.Players.
 */
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Models.Powers;
using MegaCrit.Sts2.Core.Runs;
using Xunit;
using static SelleVia.Tests.Host;

namespace SelleVia.Tests;

public class CombatLogTests
{
	// combat_start, turn_start, turn_end and combat_end carry the fight's figures.
	[Fact]
	public void Combat_and_turns_are_logged()
	{
		// Each tuple gives the owning player's index, then the card id and type. Player 0 gets
		// STRIKE and DEFEND and player 1 only ZAP, which is what the player_decks checks below
		// rely on.
		var run = NewRun((0, "STRIKE", CardType.Attack), (0, "DEFEND", CardType.Skill), (1, "ZAP", CardType.Skill));
		var worm = Enemy("JAW_WORM", 30);
		Fight(run, worm);
		var cm = CombatManager.Instance;
		cm.StartPlayerTurn(run.Players[0], 2);
		CardCmd.Play(Card(run, "STRIKE"), worm);
		cm.EndPlayerTurn(run.Players[0]);
		// No hit lands on player 0 before the combat ends, so final_hp stays at the starting 80.
		// The single turn_start and turn_end pair gives turns = 1.
		cm.EndCombatInternal();

		var start = Events("combat_start").Single();
		Assert.Equal("JAW_WORM", start.GetProperty("enemies")[0].GetString());
		Assert.Equal(2, start.GetProperty("player_decks")[0].GetProperty("deck").GetArrayLength());
		Assert.Equal("ZAP", start.GetProperty("player_decks")[1].GetProperty("deck")[0].GetProperty("card_id").GetString());
		Assert.Equal(3, Events("turn_start").Single().GetProperty("energy_available").GetInt32());
		Assert.Equal(1, Events("turn_end").Single().GetProperty("cards_played").GetInt32());
		var end = Events("combat_end").Single();
		Assert.Equal("victory", end.GetProperty("result").GetString());
		// final_hp is an object keyed by the player index written as a string, hence
		// GetProperty("0") rather than an array index.
		Assert.Equal(80, end.GetProperty("final_hp").GetProperty("0").GetInt32());
		Assert.Equal(1, end.GetProperty("turns").GetInt32());
		// EnemiesThisFight still holds the fight's enemy ids after combat_end, while InCombat has
		// already been cleared.
		Assert.Equal(new[] { "JAW_WORM" }, StatsTracker.EnemiesThisFight);
		Assert.False(StatsTracker.InCombat);
	}

	[Fact]
	public void Combat_end_of_a_won_run_is_not_logged()
	{
		var run = NewRun();
		Fight(run, Enemy("BOSS", 10));
		// A nonzero WinTime marks the run as won; the combat that ends it then writes no
		// combat_end event at all.
		RunManager.Instance.WinTime = 900;
		CombatManager.Instance.EndCombatInternal();
		Assert.Empty(Events("combat_end"));
	}

	// Each card move writes its own event, with the play's targets and energy left.
	[Fact]
	public void Card_moves_are_logged()
	{
		var run = NewRun((0, "STRIKE", CardType.Attack), (0, "SHRUG", CardType.Skill), (0, "DEFEND", CardType.Skill));
		var ana = run.Players[0];
		var worm = Enemy("JAW_WORM", 30);
		Fight(run, worm);
		CombatManager.Instance.StartPlayerTurn(ana, 2);
		CardCmd.Play(Card(run, "STRIKE"), worm);
		// causedByEthereal: true has to come out as the event's ethereal flag, and it counts once
		// in CardsExhaustedThisFight for player 0.
		CardCmd.Exhaust(Card(run, "SHRUG"), causedByEthereal: true);
		var shiv = new CardModel("SHIV", CardType.Attack, 0, "Deal 4 damage.") { Owner = ana };
		CardPileCmd.Add(shiv, PileType.Hand);

		// The draws logged are STRIKE and SHRUG, the two cards the test fetched with Card. DEFEND,
		// never fetched, has no card_drawn event.
		Assert.Equal(new[] { "STRIKE", "SHRUG" }, Events("card_drawn").Select(e => e.GetProperty("card_id").GetString()));
		var played = Events("card_played").Single();
		Assert.Equal("JAW_WORM", played.GetProperty("targets")[0].GetString());
		Assert.Equal(2, played.GetProperty("energy_after").GetInt32());
		// The played STRIKE moves on from the Play pile to the discard, so from_pile reads Play.
		Assert.Equal("Play", Events("card_discarded").Single().GetProperty("from_pile").GetString());
		Assert.True(Events("card_exhausted").Single().GetProperty("ethereal").GetBoolean());
		Assert.Equal("SHIV", Events("card_added_to_hand").Single().GetProperty("card_id").GetString());
		// HandCards[0] ends up holding just the shiv, since the played STRIKE and the exhausted
		// SHRUG are no longer in it.
		Assert.Equal(new[] { shiv }, StatsTracker.HandCards[0]);
		Assert.Equal(1, StatsTracker.CardsExhaustedThisFight[0]);
	}

	// Damage both ways, with the HP before and after a hit and block taken first.
	[Fact]
	public void Damage_is_logged_both_ways()
	{
		var run = NewRun((0, "STRIKE", CardType.Attack));
		var ana = run.Players[0];
		var worm = Enemy("JAW_WORM", 30);
		Fight(run, worm);
		CombatManager.Instance.StartPlayerTurn(ana, 1);
		// The card passed as the source is what credits the 6 damage to
		// CardDamageDealt[0]["STRIKE"].
		CreatureCmd.Damage(ana.Creature, worm, 6, Card(run, "STRIKE"));
		CreatureCmd.GainBlock(ana.Creature, 4);
		// Worked figures: an 11 hit on 80 HP behind 4 block loses 4 to block and 7 to HP. That
		// gives hp 80 to 73, TakenThisFight 7 and BlockAbsorbedThisFight 4.
		CreatureCmd.Damage(worm, ana.Creature, 11);

		var dealt = Events("damage_dealt").Single();
		Assert.Equal("STRIKE", dealt.GetProperty("card_id").GetString());
		Assert.Equal(6, dealt.GetProperty("damage").GetInt32());
		var taken = Events("damage_taken").Single();
		Assert.Equal("JAW_WORM", taken.GetProperty("source").GetString());
		Assert.Equal(80, taken.GetProperty("hp_before").GetInt32());
		Assert.Equal(73, taken.GetProperty("hp_after").GetInt32());
		Assert.Equal(4, taken.GetProperty("blocked").GetInt32());
		Assert.Equal(6, StatsTracker.CardDamageDealt[0]["STRIKE"]);
		Assert.Equal(7, StatsTracker.TakenThisFight[0]);
		Assert.Equal(4, StatsTracker.BlockAbsorbedThisFight[0]);
	}

	[Fact]
	public void A_fully_blocked_hit_is_still_logged()
	{
		var run = NewRun();
		var worm = Enemy("JAW_WORM", 30);
		Fight(run, worm);
		CreatureCmd.GainBlock(run.Players[1].Creature, 10);
		// Block 10 against an 8 hit absorbs all 8. The event is still written with unblocked 0,
		// and the absorbed 8 is credited to player 1's index.
		CreatureCmd.Damage(worm, run.Players[1].Creature, 8);
		var taken = Events("damage_taken").Single();
		Assert.Equal(0, taken.GetProperty("unblocked").GetInt32());
		Assert.Equal(8, taken.GetProperty("blocked").GetInt32());
		Assert.Equal(8, StatsTracker.BlockAbsorbedThisFight[1]);
	}

	// Vulnerable, Flanking and Knockdown each credit their bonus to the player who applied them.
	[Fact]
	public void Each_amplifying_power_credits_its_applier()
	{
		var run = NewRun();
		var (ana, ben) = (run.Players[0].Creature, run.Players[1].Creature);
		var worm = Enemy("JAW_WORM", 200);
		Fight(run, worm);
		// Vulnerable from ana makes a 10 hit deal 5 more, which is booked under index 0.
		PowerCmd.Apply(new VulnerablePower(), worm, 2, ana);
		CreatureCmd.Damage(ana, worm, 10);
		Assert.Equal(5, StatsTracker.AmplifiedThisFight[0]);
		// Powers are cleared between cases so that each bonus is measured on its own.
		worm.Powers.Clear();
		PowerCmd.Apply(new FlankingPower(), worm, 1, ben);
		CreatureCmd.Damage(ana, worm, 10);
		// Flanking doubles the hit: a 10 hit from ana gains 10, which is booked under ben's index
		// 1 rather than the attacker's.
		Assert.Equal(10, StatsTracker.AmplifiedThisFight[1]);
		worm.Powers.Clear();
		PowerCmd.Apply(new KnockdownPower(), worm, 1, ana);
		CreatureCmd.Damage(ben, worm, 4);
		// Knockdown from ana adds 4 to ben's 4 hit. Index 0 grows from 5 to 9 because the figure
		// adds up over the whole fight.
		Assert.Equal(9, StatsTracker.AmplifiedThisFight[0]);
	}

	[Fact]
	public void Pet_damage_is_credited_to_its_owner()
	{
		var run = NewRun();
		var worm = Enemy("JAW_WORM", 30);
		Fight(run, worm);
		// The pet is a separate creature, but PetOwner ties it to player 1, so its 7 damage is
		// logged and counted under index 1.
		var pet = new Creature("OSTY", 10, CombatSide.Player) { PetOwner = run.Players[1] };
		CreatureCmd.Damage(pet, worm, 7);
		Assert.Equal(1, Events("damage_dealt").Single().GetProperty("player_index").GetInt32());
		Assert.Equal(7, StatsTracker.DealtThisFight[1]);
	}

	// An enemy killed by a hit, and a player killed with the cause of death.
	[Fact]
	public void Deaths_are_logged()
	{
		var run = NewRun();
		var louse = Enemy("LOUSE", 5);
		Fight(run, louse);
		// A 9 hit on a 5-HP louse kills it, which sets WasTargetKilled and the killed flag and
		// writes one enemy_death event.
		var hit = CreatureCmd.Damage(run.Players[0].Creature, louse, 9);
		// A GREMLIN made after Fight was called deals 100 to player 1, and its id is what becomes
		// the cause_of_death.
		CreatureCmd.Damage(Enemy("GREMLIN", 5), run.Players[1].Creature, 100);

		Assert.True(hit.WasTargetKilled);
		Assert.True(Events("damage_dealt").Single().GetProperty("killed").GetBoolean());
		Assert.Equal("LOUSE", Events("enemy_death").Single().GetProperty("enemy_id").GetString());
		var death = Events("player_death").Single();
		Assert.Equal(1, death.GetProperty("player_index").GetInt32());
		Assert.Equal("GREMLIN", death.GetProperty("cause_of_death").GetString());
	}
}
