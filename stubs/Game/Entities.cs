// Stand-in for the game's entities (cards, piles, creatures, players, orbs, gold): plain state.
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Entities.Orbs;
using MegaCrit.Sts2.Core.Models;

namespace MegaCrit.Sts2.Core.Entities.Cards
{
	public enum PileType { None, Draw, Hand, Discard, Exhaust, Play, Deck }
	public enum CostModifiers { None, Local, All }
	public enum CardType { Attack, Skill, Power, Status, Curse }
	public enum CardRarity { Basic, Common, Uncommon, Rare, Special }

	public class CardPile
	{
		public CardPile(PileType type) { Type = type; }
		public PileType Type { get; }
		public List<CardModel> Cards { get; } = new();
	}

	public class CardPlay
	{
		public CardModel Card { get; set; }
		public Creature Target { get; set; }
	}

	public class CardCreationResult
	{
		public CardCreationResult(CardModel card) { Card = card; }
		public CardModel Card { get; }
	}
}

namespace MegaCrit.Sts2.Core.Entities.Creatures
{
	public class Creature
	{
		public Creature(string id, int maxHp, CombatSide side) { ModelId = new ModelId(id); MaxHp = CurrentHp = maxHp; Side = side; }
		public ModelId ModelId { get; set; }
		public int CurrentHp { get; set; }
		public int MaxHp { get; set; }
		public int Block { get; set; }
		public CombatSide Side { get; set; }
		// The player this creature is, or the player that owns it as a pet.
		public Players.Player Player { get; set; }
		public Players.Player PetOwner { get; set; }
		public List<PowerModel> Powers { get; } = new();
		public bool IsPlayer => Player != null;
		public bool IsMonster => Player == null && PetOwner == null && Side == CombatSide.Enemy;
		public bool IsDead => CurrentHp <= 0;
	}

	public class DamageResult
	{
		public int UnblockedDamage { get; set; }
		public int BlockedDamage { get; set; }
		public bool WasTargetKilled { get; set; }
	}
}

namespace MegaCrit.Sts2.Core.Entities.Orbs
{
	public class OrbQueue
	{
		public List<OrbModel> Orbs { get; } = new();
		public int Capacity { get; set; } = 3;
	}
}

namespace MegaCrit.Sts2.Core.Entities.Gold
{
	public enum GoldLossType { Spent, Stolen, Lost }
}

namespace MegaCrit.Sts2.Core.Entities.Players
{
	public class Player
	{
		public Player(CharacterModel character, string name, ulong steamId, int maxHp)
		{
			Character = character; Name = name; SteamId = steamId;
			Creature = new Creature(character.Id.Entry, maxHp, CombatSide.Player) { Player = this };
		}
		public CharacterModel Character { get; }
		public string Name { get; set; }
		public ulong SteamId { get; set; }
		public Creature Creature { get; }
		public CardPile Deck { get; } = new(PileType.Deck);
		public int Gold { get; set; }
		public int MaxEnergy { get; set; } = 3;
		public List<RelicModel> Relics { get; } = new();
		public List<PotionModel> Potions { get; } = new();
		// Set between combat start and end.
		public PlayerCombatState PlayerCombatState { get; set; }
	}

	public class PlayerCombatState
	{
		public CardPile Hand { get; } = new(PileType.Hand);
		public CardPile DrawPile { get; } = new(PileType.Draw);
		public CardPile DiscardPile { get; } = new(PileType.Discard);
		public CardPile ExhaustPile { get; } = new(PileType.Exhaust);
		public CardPile PlayPile { get; } = new(PileType.Play);
		public int Energy { get; set; }
		public int Stars { get; set; }
		public OrbQueue OrbQueue { get; } = new();
		public List<Creature> Pets { get; } = new();

		public CardPile Pile(PileType type) => type switch
		{
			PileType.Hand => Hand, PileType.Draw => DrawPile, PileType.Discard => DiscardPile,
			PileType.Exhaust => ExhaustPile, PileType.Play => PlayPile, _ => null,
		};
	}
}
