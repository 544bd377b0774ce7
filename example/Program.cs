// The example host: loads the mod as the game would, then plays one short two-player run
// through the game stand-in and prints what the overlay shows and where the log went.
using System.Diagnostics;
using System.Reflection;
using Godot;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Entities.Gold;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Events;
using MegaCrit.Sts2.Core.Helpers;
using MegaCrit.Sts2.Core.Map;
using MegaCrit.Sts2.Core.Modding;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Models.Powers;
using MegaCrit.Sts2.Core.Nodes;
using MegaCrit.Sts2.Core.Nodes.CommonUi;
using MegaCrit.Sts2.Core.Nodes.Rooms;
using MegaCrit.Sts2.Core.Nodes.Screens;
using MegaCrit.Sts2.Core.Nodes.Screens.CardSelection;
using MegaCrit.Sts2.Core.Nodes.Screens.Map;
using MegaCrit.Sts2.Core.Runs;

// Load the mod: find its [ModInitializer] type and call the method it names.
var mod = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "SelleVia.dll"));
ModManager.LoadedMods.Add(new ModManager.LoadedMod("SelleVia", false));
// Each type in the DLL that carries [ModInitializer] has the static method it names called with no
// arguments. Because GetMethod is null-forgiving, a name that matches no method throws here
// instead of being skipped.
foreach (var type in mod.GetTypes())
	if (type.GetCustomAttribute<ModInitializerAttribute>() is { } init)
		type.GetMethod(init.MethodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null);
OneTimeInitialization.Execute();
HostLoop.Root.AddChild(new NGame());
HostLoop.Frame();

// Two players, their decks, and a four-room map.
var ana = new Player(new CharacterModel("IRONCLAD"), "Ana", 76561190000000001, 80) { Gold = 99 };
var ben = new Player(new CharacterModel("DEFECT"), "Ben", 76561190000000002, 75) { Gold = 99 };
// Cards go into the owner's deck in the order they are made, and SetUpCombat moves them to the
// draw pile in that order. So each three-card draw takes the whole deck: BASH, STRIKE_IRONCLAD and
// DEFEND_IRONCLAD for ana, and STRIKE_DEFECT, ZAP and DEFEND_DEFECT for ben.
CardModel Card(Player owner, string id, CardType type, int cost, string text)
{
	var card = new CardModel(id, type, cost, text) { Owner = owner, Pile = owner.Deck };
	owner.Deck.Cards.Add(card);
	return card;
}
var bash = Card(ana, "BASH", CardType.Attack, 2, "Deal 8 damage. Apply 2 [gold]Vulnerable[/gold].");
var strikeA = Card(ana, "STRIKE_IRONCLAD", CardType.Attack, 1, "Deal 6 damage.");
var defendA = Card(ana, "DEFEND_IRONCLAD", CardType.Skill, 1, "Gain 5 Block.");
var strikeB = Card(ben, "STRIKE_DEFECT", CardType.Attack, 1, "Deal 6 damage.");
var zap = Card(ben, "ZAP", CardType.Skill, 1, "Channel 1 Lightning.");
var defendB = Card(ben, "DEFEND_DEFECT", CardType.Skill, 1, "Gain 5 Block.");

var start = new MapPoint(0, 0, MapPointType.Monster);
var elite = new MapPoint(1, 1, MapPointType.Elite);
var rest = new MapPoint(1, 0, MapPointType.RestSite);
var boss = new MapPoint(2, 0, MapPointType.Boss);
start.Children.AddRange(new[] { rest, elite });
rest.Children.Add(boss); elite.Children.Add(boss);
// The seed also names the log file printed at the end, EXAMPLE1.jsonl.
var run = new RunState("EXAMPLE1", new ActModel("OVERGROWTH", new EncounterModel("VANTOM", "[red]Vantom[/red]")),
	new ActMap(start, new[] { start, elite, rest, boss }));
run.Players.AddRange(new[] { ana, ben });
// RunStartPatch runs after this call: it starts the seed's log, writes run_start with both players
// and gives StatsTracker the roster. The players must therefore be added to the run first.
RunManager.Instance.SetUpNewRun(run);

new NMapScreen().Open();
new NMapPoint(start).OnSelected();

// One combat of two turns each: cards, damage both ways, a kill.
var worm = new MegaCrit.Sts2.Core.Entities.Creatures.Creature("JAW_WORM", 36, CombatSide.Enemy);
var combat = new CombatState();
combat.Players.AddRange(run.Players);
combat.Enemies.Add(worm);
var cm = CombatManager.Instance;
cm.SetUpCombat(combat);

cm.StartPlayerTurn(ana, 3);
// Playing a card only pays its cost and moves it through the piles, so each effect follows as its
// own command.
CardCmd.Play(bash, worm);
// Vulnerable goes on before the hit so that it scales it. 8 × 1.5 = 12 takes the worm from 36 to
// 24, and the Strike below does 6 × 1.5 = 9, leaving 15.
PowerCmd.Apply(new VulnerablePower(), worm, 2, ana.Creature);
CreatureCmd.Damage(ana.Creature, worm, 8, bash);
CardCmd.Play(strikeA, worm);
CreatureCmd.Damage(ana.Creature, worm, 6, strikeA);
cm.EndPlayerTurn(ana);
cm.StartPlayerTurn(ben, 3);

// A player opens the hands window mid-combat, as a click on HANDS would.
static Button Find(Node node, string text) => node is Button b && b.Text == text ? b
	: node.GetChildren().Select(c => Find(c, text)).FirstOrDefault(f => f != null);
// Find searches the tree depth first for a button whose text is HANDS. If there is none it returns
// null, and this line throws.
Find(NGame.Instance, "HANDS").EmitSignal(Button.SignalName.Pressed);
HostLoop.Frames(30);
Console.WriteLine("---- overlay in combat ----");
Console.Write(HostLoop.Dump(NGame.Instance));
Find(NGame.Instance, "HANDS").EmitSignal(Button.SignalName.Pressed);

CardCmd.Play(defendB, null);
CreatureCmd.GainBlock(ben.Creature, 5);
CardCmd.Play(zap, null);
ben.PlayerCombatState.OrbQueue.Orbs.Add(new OrbModel("LIGHTNING"));
cm.EndPlayerTurn(ben);
cm.EndSideTurn(CombatSide.Player);
HostLoop.Frames(30);
// ana has no block, so 11 takes her from 80 to 69. ben's 5 block absorbs 5 of the 7, so he drops
// from 75 to 73.
CreatureCmd.Damage(worm, ana.Creature, 11);
CreatureCmd.Damage(worm, ben.Creature, 7);
cm.EndSideTurn(CombatSide.Enemy);

// The first draw took ana's whole draw pile and nothing reshuffles, so she draws nothing. Strike
// is played again from the discard pile for 9, since Vulnerable is never reduced, leaving 6.
cm.StartPlayerTurn(ana, 3);
CardCmd.Play(strikeA, worm);
CreatureCmd.Damage(ana.Creature, worm, 6, strikeA);
cm.EndPlayerTurn(ana);
cm.StartPlayerTurn(ben, 3);
CardCmd.Play(strikeB, worm);
// The 9-damage hit is cut to the worm's last 6 HP. This sets WasTargetKilled and fires the death
// hook.
CreatureCmd.Damage(ben.Creature, worm, 6, strikeB);
cm.EndPlayerTurn(ben);
cm.EndCombatInternal();

// The reward: gold for both, a card for Ana; then a boss relic, a potion, an event and a rest.
PlayerCmd.GainGold(25, ana);
PlayerCmd.GainGold(25, ben);
// The reward card has an owner but no pile, so the Add below treats it as a new card and puts it
// in ana's deck. CLOTHESLINE is only shown on the screen.
var reward = new CardModel("ANGER", CardType.Attack, 0, "Deal 6 damage. Add a copy of this card into your discard pile.") { Owner = ana };
NCardRewardSelectionScreen.ShowScreen(new[] { new CardCreationResult(reward), new CardCreationResult(new CardModel("CLOTHESLINE", CardType.Attack, 2, "Deal 12 damage. Apply 2 Weak.")) });
CardPileCmd.Add(reward, PileType.Deck);
var key = new RelicModel("CURSED_KEY", "Gain [gold]1[/gold] energy at the start of each turn.");
// The screen comes before Obtain because relic_obtained logs the source that was set ahead of it.
// That source resets to unknown after one relic.
NChooseARelicSelection.ShowScreen(new[] { key });
RelicCmd.Obtain(key, ana);
var blood = new PotionModel("BLOOD_POTION", "Heal 20% of your Max HP.");
PotionCmd.Procure(ben, blood);
// The heal is capped at max HP: 73 + 15 would be 88, so ben ends at 75.
PotionCmd.Use(ben, blood, ben.Creature, heal: 15);

new NMapPoint(rest).OnSelected();
var fish = new EventModel("BIG_FISH", "Big Fish");
// Choosing this option takes 20 of ben's gold: 99 + 25 − 20 = 104.
fish.CurrentOptions.Add(new EventOption("Banana", "Heal 1/3 of your Max HP.", "BIG_FISH.BANANA", onChosen: () => PlayerCmd.LoseGold(20, ben, GoldLossType.Spent)));
fish.SetInitialEventState(false);
fish.CurrentOptions[0].Chosen();
var campfire = new NRestSiteRoom();
campfire.Options.Add(new RestSiteOption("SMITH", "Upgrade a card in your deck."));
HostLoop.Root.AddChild(campfire);
CardCmd.Upgrade(strikeA, CardPreviewStyle.None);
campfire.QueueFree();

// The run ends: the log is uploaded; frames go on until the overlay shows the link (or 10 s).
RunManager.Instance.OnEnded(true);
// A victory sets WinTime to 1, and RunEndPatch then starts the upload. Frames run every 20 ms
// until the overlay shows VIEW AT: or 10 seconds pass.
for (var waited = Stopwatch.StartNew(); waited.Elapsed.TotalSeconds < 10 && !HostLoop.Dump(NGame.Instance).Contains("VIEW AT:"); Thread.Sleep(20))
	HostLoop.Frame();
HostLoop.Frames(30);
Console.WriteLine("---- overlay ----");
Console.Write(HostLoop.Dump(NGame.Instance));
Console.WriteLine("---- log: " + Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "SelleVia", run.Seed + ".jsonl"));
