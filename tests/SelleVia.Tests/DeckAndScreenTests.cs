/*
 * Drives the game's deck commands and selection screens against a fresh two-player run, then reads
 * back the JSON lines the mod wrote and checks each event's name and fields. Each test starts from
 * Host.NewRun, which ends any open fight and restarts the run's log. It then calls game APIs
 * directly and filters the log with Host.Events. The assertions therefore see only what the test
 * itself triggered.
 */
using MegaCrit.Sts2.Core.CardSelection;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Events.Custom.CrystalSphereEvent;
using MegaCrit.Sts2.Core.Helpers;
using MegaCrit.Sts2.Core.Modding;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Nodes.CommonUi;
using MegaCrit.Sts2.Core.Nodes.Events.Custom.CrystalSphere;
using MegaCrit.Sts2.Core.Nodes.Screens.CardSelection;
using MegaCrit.Sts2.Core.Saves;
using Xunit;
using static SelleVia.Tests.Host;

namespace SelleVia.Tests;

public class DeckAndScreenTests
{
	// Saves stay in the plain folder unless a loaded mod changes gameplay.
	[Fact]
	public void Saves_leave_the_modded_folder_only_without_gameplay_mods()
	{
		// Load runs ModInit.Initialize once per process. The mod list is cleared after it so that
		// only the entries this test adds are present.
		Load();
		ModManager.LoadedMods.Clear();
		ModManager.LoadedMods.Add(new ModManager.LoadedMod("SelleVia", false));
		// Execute is called after each change to the list, so the flag reflects the list as it
		// stands at that moment.
		OneTimeInitialization.Execute();
		Assert.False(UserDataPathProvider.IsRunningModded);
		// The first mod, with false as its second argument, left the flag off. Adding one with
		// true turns it on.
		ModManager.LoadedMods.Add(new ModManager.LoadedMod("MoreCards", true));
		OneTimeInitialization.Execute();
		Assert.True(UserDataPathProvider.IsRunningModded);
		// Cleared again because the mod list is static and tests run one after another in the same
		// process.
		ModManager.LoadedMods.Clear();
	}

	// Cards obtained, removed, upgraded and enchanted out of combat.
	[Fact]
	public void Deck_changes_are_logged()
	{
		// Both cards go to Ben, player 1, and Ana's deck stays empty.
		var run = NewRun((1, "ZAP", CardType.Skill), (1, "STRIKE", CardType.Attack));
		var ben = run.Players[1];
		var zap = Card(run, "ZAP");
		// A second ZAP is built by hand and added through the deck pile with a relic as the
		// cloner. The log reports that cloner by its type name in source.
		var copy = new CardModel("ZAP", CardType.Skill, 1, "Channel 1 Lightning.") { Owner = ben };
		CardPileCmd.Add(copy, PileType.Deck, clonedBy: new RelicModel("DOLLYS_MIRROR", "Duplicate a card."));
		// zap was looked up before the copy was added, so the upgrade and the enchantment land on
		// the original card.
		CardCmd.Upgrade(zap, CardPreviewStyle.None);
		CardCmd.Enchant(new EnchantmentModel("ECHO", "Echo", "Played twice.", 1), zap, 1);
		CardCmd.RemoveFromDeck(Card(run, "STRIKE"));

		// Single also shows that upgrading, enchanting and removing emit no card_obtained of their
		// own.
		var obtained = Events("card_obtained").Single();
		Assert.Equal(1, obtained.GetProperty("player_index").GetInt32());
		Assert.Equal("RelicModel", obtained.GetProperty("source").GetString());
		Assert.True(Events("card_upgraded").Single().GetProperty("upgraded").GetBoolean());
		var enchanted = Events("card_enchanted").Single();
		Assert.Equal("ECHO", enchanted.GetProperty("enchantment").GetString());
		Assert.Equal(1, enchanted.GetProperty("replay_count").GetInt32());
		Assert.Equal("STRIKE", Events("card_removed").Single().GetProperty("card_id").GetString());
	}

	// Every choice screen logs what it offers.
	[Fact]
	public void Choice_screens_log_their_options()
	{
		// Both cards belong to Ana, so every deck screen below is offered two cards.
		var run = NewRun((0, "STRIKE", CardType.Attack), (0, "BASH", CardType.Attack));
		var deck = run.Players[0].Deck.Cards;
		var bash = Card(run, "BASH");
		// Setting the upgraded text is what gives the reward entry its
		// upgrade_preview_description.
		bash.UpgradedDescription = "Deal 10 damage.";
		NCardRewardSelectionScreen.ShowScreen(new[] { new CardCreationResult(bash) });
		// The removal screen is recognised by the TO_REMOVE key in its prompt. The last test shows
		// that a different key logs nothing.
		NDeckCardSelectScreen.Create(deck, new CardSelectorPrefs(new("Choose a card to remove.", "TO_REMOVE")));
		// The [b] tags in this prompt are stripped from the logged prompt.
		NDeckUpgradeSelectScreen.ShowScreen(deck, new CardSelectorPrefs("Choose a card to [b]upgrade[/b]."));
		NDeckTransformSelectScreen.ShowScreen(deck, new CardSelectorPrefs("Choose a card to transform."));
		NDeckEnchantSelectScreen.ShowScreen(deck, new EnchantmentModel("SHARP", "Sharp", "+2 damage."), 1, new CardSelectorPrefs("Enchant"));
		// One potion and one curse. The curse must come out with is_good false.
		var sphere = new CrystalSphereMinigame { DivinationCount = 3 };
		sphere.Items.Add(new CrystalSpherePotion(new PotionModel("FIRE_POTION", "Deal 20 damage."), "Rare"));
		sphere.Items.Add(new CrystalSphereCurse());
		NCrystalSphereScreen.ShowScreen(sphere);

		var reward = Events("card_reward_shown").Single().GetProperty("options")[0];
		Assert.Equal("Deal 10 damage.", reward.GetProperty("upgrade_preview_description").GetString());
		Assert.Equal(2, Events("card_remove_shown").Single().GetProperty("options").GetArrayLength());
		var selects = Events("deck_select_shown");
		// The reward, remove and enchant screens log under their own names, so only the upgrade
		// and transform screens reach deck_select_shown, in call order.
		Assert.Equal(new[] { "card_upgrade", "card_transform" }, selects.Select(s => s.GetProperty("kind").GetString()));
		Assert.Equal("Choose a card to upgrade.", selects[0].GetProperty("prompt").GetString());
		// The logged description is the enchantment's name and text joined by a colon and a space.
		Assert.Equal("Sharp: +2 damage.", Events("deck_enchant_select_shown").Single().GetProperty("enchantment_description").GetString());
		var items = Events("crystal_sphere_shown").Single().GetProperty("items");
		Assert.Equal("Potion", items[0].GetProperty("type").GetString());
		Assert.Equal("Rare", items[0].GetProperty("rarity").GetString());
		Assert.Equal("FIRE_POTION", items[0].GetProperty("potion_id").GetString());
		Assert.False(items[1].GetProperty("is_good").GetBoolean());
	}

	/// <summary>
	/// The same deck select screen with a TO_COPY prompt key must not be taken for a removal.
	/// </summary>
	[Fact]
	public void Only_the_remove_prompt_logs_card_remove_shown()
	{
		var run = NewRun((0, "STRIKE", CardType.Attack));
		NDeckCardSelectScreen.Create(run.Players[0].Deck.Cards, new CardSelectorPrefs(new("Choose a card to copy.", "TO_COPY")));
		Assert.Empty(Events("card_remove_shown"));
	}
}
