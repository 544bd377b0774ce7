// Stand-in for the game's run, combat, hook and command layer: plain bodies that change the
// state the host set up and call the hooks at the moments the game would. Not the game.
using System.Runtime.CompilerServices;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Entities.Gold;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.GameActions.Multiplayer;
using MegaCrit.Sts2.Core.Hooks;
using MegaCrit.Sts2.Core.Map;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Models.Powers;
using MegaCrit.Sts2.Core.Nodes.CommonUi;
using MegaCrit.Sts2.Core.Runs;

namespace MegaCrit.Sts2.Core.GameActions.Multiplayer
{
	public class PlayerChoiceContext { }
}

namespace MegaCrit.Sts2.Core.Runs
{
	using MegaCrit.Sts2.Core.Commands;

	public interface IRunState
	{
		IReadOnlyList<Player> Players { get; }
	}

	public class RunState : IRunState
	{
		public RunState(string seed, ActModel act, ActMap map) { Seed = seed; Act = act; Map = map; }
		public string Seed { get; }
		public List<Player> Players { get; } = new();
		IReadOnlyList<Player> IRunState.Players => Players;
		public int TotalFloor { get; set; }
		public int CurrentActIndex { get; set; }
		public ActModel Act { get; set; }
		public ActMap Map { get; set; }
		public MapPoint CurrentMapPoint { get; set; }
		public List<MapCoord> VisitedMapCoords { get; } = new();
	}

	public class RunManager
	{
		public static RunManager Instance { get; } = new();
		RunState _state;
		// Seconds from run start to the win; 0 until the run is won.
		public long WinTime { get; set; }
		public RunState DebugOnlyGetState() => _state;

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void SetUpNewRun(RunState state) { _state = state; WinTime = 0; }

		// A saved run continues where it stopped.
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void SetUpSavedRun(RunState state) { _state = state; WinTime = 0; }

		// Giving up kills every player, then ends the run as a loss.
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Abandon()
		{
			foreach (var player in _state.Players) CreatureCmd.Kill(player.Creature);
			OnEnded(false);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void OnEnded(bool isVictory) { if (isVictory) WinTime = Math.Max(1, WinTime); }
	}
}

namespace MegaCrit.Sts2.Core.Combat
{
	public enum CombatSide { Player, Enemy }

	public interface ICombatState
	{
		IReadOnlyList<Creature> Creatures { get; }
	}

	public class CombatState : ICombatState
	{
		public List<Player> Players { get; } = new();
		public List<Creature> Enemies { get; } = new();
		public IReadOnlyList<Creature> Creatures => Players.Select(p => p.Creature).Concat(Enemies).ToList();
	}

	public class CombatManager
	{
		public static CombatManager Instance { get; } = new();
		public CombatState State { get; private set; }

		// Each player gets fresh combat piles, the deck shuffled into the draw pile in order.
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void SetUpCombat(CombatState state)
		{
			State = state;
			foreach (var player in state.Players)
			{
				var pcs = player.PlayerCombatState = new PlayerCombatState();
				foreach (var card in player.Deck.Cards) { card.Owner = player; card.Pile = pcs.DrawPile; pcs.DrawPile.Cards.Add(card); }
			}
		}

		public void StartPlayerTurn(Player player, int draw)
		{
			player.PlayerCombatState.Energy = player.MaxEnergy;
			player.Creature.Block = 0;
			Hook.AfterPlayerTurnStart(State, player);
			CardPileCmd.Draw(player, draw);
		}

		public void EndPlayerTurn(Player player)
		{
			// Every card in hand is discarded here, while the game keeps cards that have Retain.
			foreach (var card in player.PlayerCombatState.Hand.Cards.ToList())
				CardPileCmd.Add(card, PileType.Discard);
			EndPlayerTurnPhaseOneInternal();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		void EndPlayerTurnPhaseOneInternal() { }

		// The side's creatures hear the side turn end; then Doom at or above its owner's HP kills
		// it, and Poison deals its amount with no dealer and goes down by one.
		public void EndSideTurn(CombatSide side)
		{
			var participants = State.Creatures.Where(c => c.Side == side && !c.IsDead).ToList();
			Hook.BeforeSideTurnEnd(State, side, participants);
			foreach (var creature in participants)
			{
				var doom = creature.Powers.OfType<DoomPower>().FirstOrDefault();
				if (doom != null && doom.Amount >= creature.CurrentHp) CreatureCmd.Kill(creature);
				var poison = creature.Powers.OfType<PoisonPower>().FirstOrDefault();
				if (poison != null && poison.Amount > 0 && !creature.IsDead) { CreatureCmd.Damage(null, creature, poison.Amount); poison.Amount--; }
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void EndCombatInternal()
		{
			foreach (var player in State.Players)
			{
				foreach (var card in player.Deck.Cards) card.Pile = player.Deck;
				player.PlayerCombatState = null;
				player.Creature.Block = 0;
				player.Creature.Powers.Clear();
			}
			State = null;
		}
	}
}

namespace MegaCrit.Sts2.Core.Hooks
{
	// The game's notifications, called by the commands at each moment.
	public static class Hook
	{
		// Every power of the side's creatures hears the side turn end.
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void BeforeSideTurnEnd(ICombatState combatState, CombatSide side, IEnumerable<Creature> participants)
		{
			foreach (var creature in participants)
				foreach (var power in creature.Powers.ToList())
					power.BeforeSideTurnEnd(combatState, side, participants);
		}

		/// <summary>
		/// These hooks have empty bodies in this stub. In the game, they pass each moment on to the
		/// models that listen, such as relics and powers.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void AfterPlayerTurnStart(CombatState combatState, Player player) { }
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void AfterCardPlayed(CombatState combatState, CardPlay cardPlay) { }
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void AfterCardChangedPiles(IRunState runState, CombatState combatState, CardModel card, PileType oldPile, AbstractModel clonedBy) { }
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void AfterCardExhausted(CombatState combatState, PlayerChoiceContext choiceContext, CardModel card, bool causedByEthereal) { }
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void BeforeCardRemoved(IRunState runState, CardModel card) { }
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void AfterDamageGiven(Creature dealer, DamageResult results, Creature target, CardModel cardSource) { }
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void AfterDamageReceived(Creature target, DamageResult result, Creature dealer, CardModel cardSource) { }
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void AfterDeath(CombatState combatState, Creature creature) { }
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void AfterPotionProcured(IRunState runState, CombatState combatState, PotionModel potion) { }
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void AfterPotionDiscarded(IRunState runState, CombatState combatState, PotionModel potion) { }
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void AfterPotionUsed(IRunState runState, PotionModel potion, Creature target) { }
	}
}

namespace MegaCrit.Sts2.Core.Commands
{
	public static class CardPileCmd
	{
		static RunState Run => RunManager.Instance.DebugOnlyGetState();
		static CombatState Combat => CombatManager.Instance.State;

		// Moves a card to its owner's pile of that type (the deck out of combat), as a new card
		// when it had no pile.
		public static void Add(CardModel card, PileType type, AbstractModel clonedBy = null)
		{
			var owner = card.Owner;
			var pile = type == PileType.Deck ? owner.Deck : owner.PlayerCombatState.Pile(type);
			var oldPile = card.Pile?.Type ?? PileType.None;
			if (card.Pile != null && card.Pile.Type != PileType.Deck) card.Pile.Cards.Remove(card);
			if (!pile.Cards.Contains(card)) pile.Cards.Add(card);
			card.Pile = pile;
			Hook.AfterCardChangedPiles(Run, Combat, card, oldPile, clonedBy);
		}

		public static void Draw(Player player, int count)
		{
			var draw = player.PlayerCombatState.DrawPile.Cards;
			// Drawing stops when the draw pile is empty, unlike the game, which shuffles the
			// discard pile into the draw pile and goes on drawing.
			for (int i = 0; i < count && draw.Count > 0; i++) Add(draw[0], PileType.Hand);
		}
	}

	public static class CardCmd
	{
		// Spends the card's cost, moves it through the play pile and then to discard.
		public static void Play(CardModel card, Creature target)
		{
			// The card's own effect is not resolved here, unlike the game. A played Power card
			// also goes to discard in this stub, where the game removes it from combat.
			var pcs = card.Owner.PlayerCombatState;
			pcs.Energy -= card.EnergyCost.CostsX ? pcs.Energy : card.EnergyCost.Cost;
			CardPileCmd.Add(card, PileType.Play);
			Hook.AfterCardPlayed(CombatManager.Instance.State, new CardPlay { Card = card, Target = target });
			CardPileCmd.Add(card, PileType.Discard);
		}

		public static void Exhaust(CardModel card, bool causedByEthereal = false)
		{
			CardPileCmd.Add(card, PileType.Exhaust);
			Hook.AfterCardExhausted(CombatManager.Instance.State, new PlayerChoiceContext(), card, causedByEthereal);
		}

		public static void RemoveFromDeck(CardModel card)
		{
			Hook.BeforeCardRemoved(RunManager.Instance.DebugOnlyGetState(), card);
			card.Owner.Deck.Cards.Remove(card);
			card.Pile = null;
		}

		/// <summary>
		/// This stub only sets the flag. In the game, an upgrade also changes the card's numbers,
		/// such as its damage or cost.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void Upgrade(CardModel card, CardPreviewStyle style) { card.IsUpgraded = true; }

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void Enchant(EnchantmentModel enchantment, CardModel card, decimal amount)
		{
			card.Enchantment = enchantment;
			if (amount > 0) enchantment.ReplayCount = (int)amount;
		}
	}

	public static class CreatureCmd
	{
		// Multiplies the amount by the target's powers, takes it from block first, then HP.
		public static DamageResult Damage(Creature dealer, Creature target, int amount, CardModel cardSource = null)
		{
			// Only the target's powers scale the hit here. The game also applies the dealer's
			// powers, such as Strength and Weak.
			decimal total = amount;
			foreach (var power in target.Powers.ToList())
				total *= power.ModifyDamageMultiplicative(target, amount, dealer, cardSource);
			int damage = (int)total;
			int blocked = Math.Min(target.Block, damage);
			target.Block -= blocked;
			int unblocked = Math.Min(damage - blocked, target.CurrentHp);
			target.CurrentHp -= unblocked;
			var result = new DamageResult { UnblockedDamage = unblocked, BlockedDamage = blocked, WasTargetKilled = target.IsDead };
			Hook.AfterDamageReceived(target, result, dealer, cardSource);
			Hook.AfterDamageGiven(dealer, result, target, cardSource);
			if (result.WasTargetKilled) Hook.AfterDeath(CombatManager.Instance.State, target);
			return result;
		}

		public static void Kill(Creature creature)
		{
			creature.CurrentHp = 0;
			Hook.AfterDeath(CombatManager.Instance.State, creature);
		}

		public static void GainBlock(Creature creature, int amount) => creature.Block += amount;
	}

	public static class RelicCmd
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void Obtain(RelicModel relic, Player player) { player.Relics.Add(relic); }
	}

	public static class PowerCmd
	{
		// Adds the amount to the target's power of that type, or puts this one on it.
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static PowerModel Apply(PowerModel power, Creature target, int amount, Creature applier)
		{
			var existing = target.Powers.FirstOrDefault(p => p.GetType() == power.GetType());
			if (existing == null) { existing = power; power.Owner = target; target.Powers.Add(power); }
			existing.Amount += amount;
			existing.Applier = applier;
			return existing;
		}
	}

	public static class PlayerCmd
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void GainGold(decimal amount, Player player) { player.Gold += (int)amount; }

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void LoseGold(decimal amount, Player player, GoldLossType goldLossType) { player.Gold = Math.Max(0, player.Gold - (int)amount); }
	}

	public static class PotionCmd
	{
		public static void Procure(Player player, PotionModel potion)
		{
			player.Potions.Add(potion);
			Hook.AfterPotionProcured(RunManager.Instance.DebugOnlyGetState(), CombatManager.Instance.State, potion);
		}

		public static void Discard(Player player, PotionModel potion)
		{
			player.Potions.Remove(potion);
			Hook.AfterPotionDiscarded(RunManager.Instance.DebugOnlyGetState(), CombatManager.Instance.State, potion);
		}

		// Heals the target by the amount given (0 for a potion that does something else).
		public static void Use(Player player, PotionModel potion, Creature target, int heal = 0)
		{
			player.Potions.Remove(potion);
			if (target != null) target.CurrentHp = Math.Min(target.MaxHp, target.CurrentHp + heal);
			Hook.AfterPotionUsed(RunManager.Instance.DebugOnlyGetState(), potion, target);
		}
	}
}
