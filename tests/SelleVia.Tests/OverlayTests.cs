/*
 * Drives the mod's stats overlay through the host loop. It presses buttons by emitting their
 * Pressed signal, sends synthetic mouse events to drag and resize the panel, and toggles the
 * overlay with F10. Results are checked against the text dump of the game tree. The overlay keeps
 * its visibility, tab and hands window between tests. Fresh therefore returns it to the summary
 * tab, and tests that open the hands window press HANDS again before they end.
 */
using Godot;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Models;
using Xunit;
using static SelleVia.Tests.Host;

namespace SelleVia.Tests;

public class OverlayTests
{
	/// <summary>
	/// One frame after the signal gives the overlay time to apply the press.
	/// </summary>
	static void Press(string text) { Button(text).EmitSignal(Godot.Button.SignalName.Pressed); HostLoop.Frame(); }

	static void Mouse(Control control, bool pressed, float x, float y) => control.EmitSignal(Control.SignalName.GuiInput,
		new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = pressed, GlobalPosition = new Vector2(x, y) });

	static void Move(Control control, float x, float y) => control.EmitSignal(Control.SignalName.GuiInput,
		new InputEventMouseMotion { GlobalPosition = new Vector2(x, y) });

	/// <summary>
	/// The key is held for four frames and released for four, giving a full press and release
	/// across frames.
	/// </summary>
	static void F10() { HostLoop.PressKey(Key.F10); HostLoop.Frames(4); HostLoop.ReleaseKey(Key.F10); HostLoop.Frames(4); }

	// A fresh overlay showing the main panel, on the summary tab with the hands window closed.
	static void Fresh()
	{
		Game();
		StatsHud.Init();
		HostLoop.Frame();
		// F10 toggles, so it is pressed only when the main panel is hidden.
		if (!Shown().Contains("[SUMMARY]")) F10();
		Press("SUMMARY");
	}

	// Summary in and out of combat, detail with player tabs, drag, resize, footer.
	[Fact]
	public void Stats_overlay_shows_the_run_and_moves()
	{
		var run = NewRun((0, "STRIKE", CardType.Attack));
		Fresh();
		var worm = Enemy("JAW_WORM", 50);
		Fight(run, worm);
		CombatManager.Instance.StartPlayerTurn(run.Players[0], 1);
		// Ana's 6 with a card and Ben's 2 with none make 8, which gives the 75% and 25% shares.
		CreatureCmd.Damage(run.Players[0].Creature, worm, 6, Card(run, "STRIKE"));
		CreatureCmd.Damage(run.Players[1].Creature, worm, 2);
		var text = Shown();
		Assert.Contains("⚔  COMBAT  ·  Turn 1", text);
		Assert.Contains("Ana  6  75%", text);
		Assert.Contains("Ben  2  25%", text);
		Assert.Contains(EventLogger.CurrentRunPath + "  " + EventLogger.EventCount + " events", text);

		Press("DETAIL");
		// The Ben tab limits the detail view to his figures: his 2 shows and Ana's 6 does not.
		Press("Ben");
		text = Shown();
		Assert.Contains("[Ana]  [Ben]", text);
		Assert.Contains("Damage dealt  2", text);
		Assert.DoesNotContain("Damage dealt  6", text);

		CombatManager.Instance.EndCombatInternal();
		Press("SUMMARY");
		text = Shown();
		Assert.Contains("  RUN SUMMARY", text);
		// Damage from the fight remains in the run totals after combat ends.
		Assert.Contains("Dealt / Taken  6 / 0", text);
		// Ben's HP bar is found by its maximum of 75 and is full.
		var hp = Find<ProgressBar>(Game(), b => b.MaxValue == 75);
		Assert.Equal(75, hp.Value);

		var title = Find<Label>(Game(), l => l.Text == "  RUN SUMMARY");
		// The title label sits two levels under the drag handle, and the handle two levels under
		// the panel.
		var handle = (Control)title.GetParent().GetParent();
		var panel = (Control)handle.GetParent().GetParent();
		float left = panel.OffsetLeft, top = panel.OffsetTop;
		// Pressing at (left+20, top+5) and releasing at (left-480, top+105) moves the panel by
		// (-500, +100). The motion after the release must not move it any further.
		Mouse(handle, true, left + 20, top + 5);
		Move(handle, left - 480, top + 105);
		Mouse(handle, false, left - 480, top + 105);
		Move(handle, 0, 0);
		Assert.Equal((left - 500, top + 100), (panel.OffsetLeft, panel.OffsetTop));

		var grip = Find<Label>(Game(), l => l.Text == "◢");
		Mouse(grip, true, 0, 0);
		// Dragging far right and then far left shows the width is clamped between 180 and 600. The
		// final move leaves a middle width before release.
		Move(grip, panel.OffsetLeft + 1000, 0);
		Assert.Equal(600, panel.CustomMinimumSize.X);
		Move(grip, panel.OffsetLeft + 10, 0);
		Assert.Equal(180, panel.CustomMinimumSize.X);
		Move(grip, panel.OffsetLeft + 295, 0);
		Mouse(grip, false, 0, 0);
	}

	[Fact]
	public void F10_hides_and_shows_and_two_players_show_it_once()
	{
		Load();
		// One player is registered directly with StatsTracker before any run starts.
		StatsTracker.OnRunStart(new[] { new StatsTracker.PlayerInfo(0, "1", "Ana", "IRONCLAD") });
		Fresh();
		F10();
		Assert.DoesNotContain("[SUMMARY]", Shown());
		F10();
		Assert.Contains("[SUMMARY]", Shown());
		// The panel is hidden before a new run starts, and starting the run brings it back.
		F10();
		NewRun();
		Assert.Contains("[SUMMARY]", Shown());
		F10();
		// Thirty frames with two players loaded show that the panel stays hidden and is not
		// reopened for each player.
		Assert.DoesNotContain("[SUMMARY]", Shown(30));
		// Left visible for the next test.
		F10();
	}

	// Each player's hand, energy and orbs; filters dim the rest; the tooltip on hover.
	[Fact]
	public void Hands_window_shows_and_filters_each_hand()
	{
		var run = NewRun((0, "STRIKE", CardType.Attack), (0, "DEFEND", CardType.Skill), (1, "ZAP", CardType.Skill));
		Fresh();
		Fight(run, Enemy("JAW_WORM", 50));
		CombatManager.Instance.StartPlayerTurn(run.Players[0], 2);
		CombatManager.Instance.StartPlayerTurn(run.Players[1], 1);
		run.Players[1].PlayerCombatState.OrbQueue.Orbs.Add(new OrbModel("FROST"));
		// Playing ZAP empties Ben's hand, hence the "(empty)" line.
		CardCmd.Play(Card(run, "ZAP"), null);
		Press("HANDS");
		var text = Shown();
		// Ana shows three full energy pips. Ben's play leaves two of three, and his one frost orb
		// fills one of three orb slots.
		Assert.Contains("Ana  Ironclad  ●●●  2 cards", text);
		Assert.Contains("Strike  Defend", text);
		Assert.Contains("Ben  Defect  ●●○  ●□□  0 cards", text);
		Assert.Contains("(empty)", text);

		// ATK keeps attacks and marks the other cards with ~, counting 1 of 2. PWR then finds no
		// cards at all.
		Press("ATK");
		text = Shown();
		Assert.Contains("Strike  ~Defend", text);
		Assert.Contains("1/2", text);
		Press("PWR");
		Assert.Contains("(no Power cards)", Shown());
		Press("ALL");

		var thumb = (Control)Find<Label>(Game(), l => l.Text == "Strike").GetParent();
		// Hovering a card thumbnail shows its cost, type, rarity and text. Leaving it hides them.
		thumb.EmitSignal(Control.SignalName.MouseEntered);
		text = Shown();
		Assert.Contains("Cost: 1 · Attack · Common", text);
		Assert.Contains("STRIKE text", text);
		thumb.EmitSignal(Control.SignalName.MouseExited);
		Assert.DoesNotContain("Cost: 1", Shown());
		// After combat the hand counts drop to zero and the pips are no longer shown.
		CombatManager.Instance.EndCombatInternal();
		text = Shown();
		Assert.Contains("Ana  Ironclad  0 cards", text);
		// Closes the hands window again.
		Press("HANDS");
	}

	[Fact]
	public void Tooltip_hides_after_eight_seconds()
	{
		var run = NewRun((0, "STRIKE", CardType.Attack));
		Fresh();
		Fight(run, Enemy("JAW_WORM", 50));
		CombatManager.Instance.StartPlayerTurn(run.Players[0], 1);
		Press("HANDS");
		Shown();
		var thumb = (Control)Find<Label>(Game(), l => l.Text == "Strike").GetParent();
		thumb.EmitSignal(Control.SignalName.MouseEntered);
		// Frame counts come from HostLoop.FrameTime. The tooltip is still shown at 7.5 seconds and
		// gone one second later.
		Assert.Contains("Cost: 1", Shown((int)(7.5 / HostLoop.FrameTime)));
		Assert.DoesNotContain("Cost: 1", Shown((int)(1 / HostLoop.FrameTime)));
		Press("HANDS");
	}

	// START TEST times each hands rebuild until STOP TEST shows the figures.
	[Fact]
	public void Debug_tab_times_hand_rebuilds()
	{
		var run = NewRun((0, "STRIKE", CardType.Attack), (0, "DEFEND", CardType.Skill));
		Fresh();
		Fight(run, Enemy("JAW_WORM", 50));
		Press("DEBUG");
		// Timing starts before the hands window opens, so opening it and starting the turn each
		// cause a rebuild. The results need at least two entries.
		Press("▶ START TEST");
		Assert.Contains("TEST RUNNING...", Shown());
		Press("HANDS");
		CombatManager.Instance.StartPlayerTurn(run.Players[0], 2);
		Shown();
		Press("■ STOP TEST");
		var text = Shown();
		Assert.Matches(@"LAST RESULTS \([2-9]\d* entries\):", text);
		Assert.Matches(@"avg=[\d.]+ms  p50=[\d.]+ms  p95=[\d.]+ms  p99=[\d.]+ms  max=[\d.]+ms", text);
		Press("HANDS");
	}
}
