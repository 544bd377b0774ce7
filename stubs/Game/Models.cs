// Stand-in for the game's models (cards, relics, potions, powers, events, characters): plain
// state that the host sets up and the patches read. Not the game.
using System.Runtime.CompilerServices;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Events;
using MegaCrit.Sts2.Core.Localization;

namespace MegaCrit.Sts2.Core.Localization
{
	public class LocString
	{
		public LocString(string text, string locEntryKey = "") { Text = text; LocEntryKey = locEntryKey; }
		public string Text { get; set; }
		public string LocEntryKey { get; set; }
		/// <summary>
		/// This returns the raw text, while the game fills in the string's variables.
		/// </summary>
		public string GetFormattedText() => Text;
		public static implicit operator LocString(string text) => new(text);
	}
}

namespace MegaCrit.Sts2.Core.Models
{
	public class ModelId
	{
		public ModelId(string entry) { Entry = entry; }
		public string Entry { get; }
	}

	public abstract class AbstractModel
	{
		protected AbstractModel(string id) { Id = new ModelId(id); }
		public ModelId Id { get; set; }

		[MethodImpl(MethodImplOptions.NoInlining)]
		public virtual void BeforeSideTurnEnd(ICombatState combatState, CombatSide side, IEnumerable<Creature> participants) { }
	}

	public class CharacterModel : AbstractModel { public CharacterModel(string id) : base(id) { } }
	public class OrbModel : AbstractModel { public OrbModel(string id) : base(id) { } }

	public class EnergyCost
	{
		public EnergyCost(int cost) { Cost = cost; }
		public int Cost { get; set; }
		public bool CostsX { get; set; }
		/// <summary>
		/// Modifiers are ignored here, unlike the game, where cost changes apply.
		/// </summary>
		public int GetWithModifiers(CostModifiers modifiers) => Cost;
	}

	public class CardModel : AbstractModel
	{
		public CardModel(string id, CardType type, int cost, string description, CardRarity rarity = CardRarity.Common) : base(id)
		{
			Type = type; EnergyCost = new EnergyCost(cost); Description = description; Rarity = rarity;
		}
		public CardType Type { get; set; }
		public CardRarity Rarity { get; set; }
		public EnergyCost EnergyCost { get; set; }
		public string Description { get; set; }
		public string UpgradedDescription { get; set; } = "";
		public bool IsUpgraded { get; set; }
		public bool IsUpgradable => !IsUpgraded;
		public CardPile Pile { get; set; }
		public Player Owner { get; set; }
		public EnchantmentModel Enchantment { get; set; }
		public Godot.Texture2D Portrait { get; set; }
		public int GetEnchantedReplayCount() => Enchantment?.ReplayCount ?? 0;
		public string GetDescriptionForPile(PileType pileType, Creature target) => IsUpgraded && UpgradedDescription != "" ? UpgradedDescription : Description;
		public string GetDescriptionForUpgradePreview() => UpgradedDescription;
	}

	public class EnchantmentModel : AbstractModel
	{
		public EnchantmentModel(string id, string title, string description, int replayCount = 0) : base(id)
		{
			Title = title; DynamicDescription = description; ReplayCount = replayCount;
		}
		public LocString Title { get; set; }
		public LocString DynamicDescription { get; set; }
		public int ReplayCount { get; set; }
	}

	public class RelicModel : AbstractModel
	{
		public RelicModel(string id, string description) : base(id) { DynamicDescription = description; }
		public LocString DynamicDescription { get; set; }
	}

	public class PotionModel : AbstractModel
	{
		public PotionModel(string id, string description) : base(id) { DynamicDescription = description; }
		public LocString DynamicDescription { get; set; }
	}

	public class EncounterModel : AbstractModel
	{
		public EncounterModel(string id, string title) : base(id) { Title = title; }
		public LocString Title { get; set; }
	}

	public class ActModel : AbstractModel
	{
		public ActModel(string id, EncounterModel boss) : base(id) { BossEncounter = boss; }
		public EncounterModel BossEncounter { get; set; }
	}

	public class PowerModel : AbstractModel
	{
		public PowerModel(string id) : base(id) { }
		public Creature Owner { get; set; }
		public Creature Applier { get; set; }
		public int Amount { get; set; }

		// The factor this power puts on damage that a hit of the amount would do to the target.
		public virtual decimal ModifyDamageMultiplicative(Creature target, decimal amount, Creature dealer, CardModel cardSource) => 1m;
	}

	public class EventModel : AbstractModel
	{
		public EventModel(string id, string title) : base(id) { Title = title; }
		public LocString Title { get; set; }
		public List<EventOption> CurrentOptions { get; set; } = new();
		public bool IsFinished { get; private set; }

		[MethodImpl(MethodImplOptions.NoInlining)]
		public virtual void SetInitialEventState(bool isPreFinished) { IsFinished = isPreFinished; }
	}

	public class AncientEventModel : EventModel
	{
		public AncientEventModel(string id, string title) : base(id, title) { }

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void SetInitialEventState(bool isPreFinished) { }
	}
}

namespace MegaCrit.Sts2.Core.Models.Powers
{
	using MegaCrit.Sts2.Core.Models;

	public class VulnerablePower : PowerModel
	{
		public VulnerablePower() : base("VULNERABLE") { }
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override decimal ModifyDamageMultiplicative(Creature target, decimal amount, Creature dealer, CardModel cardSource)
			=> target == Owner && Amount > 0 ? 1.5m : 1m;
	}

	// Hits on the owner from anyone but the applier do double damage.
	public class FlankingPower : PowerModel
	{
		public FlankingPower() : base("FLANKING") { }
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override decimal ModifyDamageMultiplicative(Creature target, decimal amount, Creature dealer, CardModel cardSource)
			=> target == Owner && Amount > 0 && dealer != Applier ? 2m : 1m;
	}

	public class KnockdownPower : PowerModel
	{
		public KnockdownPower() : base("KNOCKDOWN") { }
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override decimal ModifyDamageMultiplicative(Creature target, decimal amount, Creature dealer, CardModel cardSource)
			=> target == Owner && Amount > 0 ? 2m : 1m;
	}

	// At the end of its owner's side turn, kills the owner when the amount reaches its HP.
	public class DoomPower : PowerModel { public DoomPower() : base("DOOM") { } }

	// At the end of its owner's side turn, deals its amount to the owner, then goes down by one.
	public class PoisonPower : PowerModel { public PoisonPower() : base("POISON") { } }
}
