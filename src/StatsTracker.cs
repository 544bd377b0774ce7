using MegaCrit.Sts2.Core.Models;

/// <summary>
/// Central in-game stats store. Every UI (native stats panel, theater stats
/// dashboard, card-hover counters) reads from here. All hooks write here.
/// </summary>
public static class StatsTracker
{
    // ── Players (populated at run start) ────────────────────────────

    /// <summary>Ordered player roster for the current run. Index is the
    /// stable per-player key used by all the dictionaries below.</summary>
    public record PlayerInfo(int Index, string SteamId, string Name, string Character);
    public static readonly List<PlayerInfo> Players = new();

    /// <summary>Ordered list of enemy names for the current fight.</summary>
    public static readonly List<string> EnemiesThisFight = new();

    // ── Per-fight counters (cleared on fight start) ────────────────

    public static readonly Dictionary<int, int> DealtThisFight = new();
    public static readonly Dictionary<int, int> TakenThisFight = new();
    public static readonly Dictionary<int, int> BlockAbsorbedThisFight = new();
    public static readonly Dictionary<int, int> CardsPlayedThisFight = new();
    public static readonly Dictionary<int, int> CardsExhaustedThisFight = new();
    public static readonly Dictionary<int, int> AmplifiedThisFight = new();
    public static readonly Dictionary<int, int> PoisonDoomThisFight = new();
    public static readonly Dictionary<int, int> PeakDamageDealt = new();
    public static readonly Dictionary<int, int> PeakBlockAbsorbed = new();

    // ── Per-run totals (cleared on run start) ──────────────────────

    public static readonly Dictionary<int, int> DealtTotal = new();
    public static readonly Dictionary<int, int> TakenTotal = new();
    public static readonly Dictionary<int, int> BlockAbsorbedTotal = new();
    public static readonly Dictionary<int, int> AmplifiedTotal = new();
    public static readonly Dictionary<int, int> PoisonDoomTotal = new();
    public static readonly Dictionary<int, int> CardsPlayedTotal = new();
    public static readonly Dictionary<int, int> CardsExhaustedTotal = new();
    public static readonly Dictionary<int, Dictionary<string, int>> CardDamageDealt = new();
    public static readonly Dictionary<int, Dictionary<string, int>> DamageSources = new();
    public static readonly Dictionary<int, Dictionary<string, int>> CardPlayCounts = new();
    public static readonly Dictionary<int, int> GoldGained = new();
    public static readonly Dictionary<int, int> GoldSpent = new();

    // ── Per-player transient state ─────────────────────────────────

    /// <summary>Ordered list of cards currently in each player's hand (for draw-card overlays).</summary>
    public static readonly Dictionary<int, List<CardModel>> HandCards = new();

    /// <summary>Current combat state — true between fight start and fight end.</summary>
    public static bool InCombat = false;

    /// <summary>Current turn number (0 = no active fight).</summary>
    public static int TurnNumber = 0;

    /// <summary>Live in-combat energy per player, written through OnEnergyChanged.</summary>
    public static readonly Dictionary<int, int> CurrentEnergy = new();
    /// <summary>Max energy per player (EnergyCounts.MaxEnergy).</summary>
    public static readonly Dictionary<int, int> MaxEnergy = new();

    // ── Lifecycle hooks ────────────────────────────────────────────

    public static void OnRunStart(IEnumerable<PlayerInfo> players)
    {
        // Roster is replaced, not merged; every dictionary key below assumes indices from this
        // list, so totals are cleared alongside it.
        Players.Clear();
        Players.AddRange(players);
        DealtTotal.Clear();
        TakenTotal.Clear();
        BlockAbsorbedTotal.Clear();
        AmplifiedTotal.Clear();
        PoisonDoomTotal.Clear();
        CardsPlayedTotal.Clear();
        CardsExhaustedTotal.Clear();
        CardDamageDealt.Clear();
        DamageSources.Clear();
        CardPlayCounts.Clear();
        GoldGained.Clear();
        GoldSpent.Clear();
        EnemiesThisFight.Clear();
        // Also resets fight-scoped hand and energy state, so a run started mid-combat begins with
        // no hand or energy entries.
        ClearFightCounters();
        InCombat = false;
        TurnNumber = 0;
        // Run start never touches MaxEnergy, so max energy survives from the previous run until
        // OnEnergyChanged supplies a non-negative max.
        Dirty = true;
    }

    public static void OnCombatStart(IEnumerable<string> enemies)
    {
        // Enemy list is replaced per fight; OnCombatEnd leaves it in place so panels can still
        // show the last fight.
        EnemiesThisFight.Clear();
        EnemiesThisFight.AddRange(enemies);
        ClearFightCounters();
        // Turn 0 means no turn yet; OnTurnStart sets the real number.
        TurnNumber = 0;
        InCombat = true;
        Dirty = true;
    }

    /// <summary>
    /// Per-fight counters are kept after combat ends so panels can show the finished fight; they
    /// reset only at the next combat or run start.
    /// </summary>
    public static void OnCombatEnd()
    {
        InCombat = false;
        // Hand and energy are only meaningful during combat, so they are dropped here; MaxEnergy
        // is kept.
        HandCards.Clear();
        CurrentEnergy.Clear();
        Dirty = true;
        HandsDirty = true;
    }

    // ── Per-hook writes ────────────────────────────────────────────

    public static void OnDamageDealt(int playerIdx, int amount, string cardName = null)
    {
        // Amount is added as given with no sign check, so a negative amount lowers both totals;
        // the peak below only ever rises.
        DealtThisFight[playerIdx] = DealtThisFight.GetValueOrDefault(playerIdx) + amount;
        DealtTotal[playerIdx] = DealtTotal.GetValueOrDefault(playerIdx) + amount;
        // Peak tracks the largest single hit, not a running sum: hits of 6, 12, 4 leave a peak of
        // 12.
        if (amount > PeakDamageDealt.GetValueOrDefault(playerIdx))
            PeakDamageDealt[playerIdx] = amount;
        // Null or empty names still count toward totals but get no per-card entry.
        if (!string.IsNullOrEmpty(cardName))
        {
            // Inner per-player map is created lazily on first named hit.
            if (!CardDamageDealt.TryGetValue(playerIdx, out var card))
            {
                card = new();
                CardDamageDealt[playerIdx] = card;
            }
            card[cardName] = card.GetValueOrDefault(cardName) + amount;
        }
        Dirty = true;
    }

    public static void OnDamageTaken(int playerIdx, int amount, string sourceName = null)
    {
        TakenThisFight[playerIdx] = TakenThisFight.GetValueOrDefault(playerIdx) + amount;
        TakenTotal[playerIdx] = TakenTotal.GetValueOrDefault(playerIdx) + amount;
        // Unnamed damage counts in totals but is left out of the per-source breakdown, so source
        // sums can be less than TakenTotal.
        if (!string.IsNullOrEmpty(sourceName))
        {
            if (!DamageSources.TryGetValue(playerIdx, out var src))
            {
                src = new();
                DamageSources[playerIdx] = src;
            }
            src[sourceName] = src.GetValueOrDefault(sourceName) + amount;
        }
        Dirty = true;
    }

    public static void OnBlockAbsorbed(int playerIdx, int amount)
    {
        // Zero or negative block is ignored so it can't lower totals or count as a peak.
        if (amount <= 0) return;
        BlockAbsorbedThisFight[playerIdx] = BlockAbsorbedThisFight.GetValueOrDefault(playerIdx) + amount;
        BlockAbsorbedTotal[playerIdx] = BlockAbsorbedTotal.GetValueOrDefault(playerIdx) + amount;
        if (amount > PeakBlockAbsorbed.GetValueOrDefault(playerIdx))
            PeakBlockAbsorbed[playerIdx] = amount;
        Dirty = true;
    }

    /// <summary>
    /// Every call counts as one play even without a name; only named plays reach CardPlayCounts.
    /// </summary>
    public static void OnCardPlayed(int playerIdx, string cardName = null)
    {
        CardsPlayedThisFight[playerIdx] = CardsPlayedThisFight.GetValueOrDefault(playerIdx) + 1;
        CardsPlayedTotal[playerIdx] = CardsPlayedTotal.GetValueOrDefault(playerIdx) + 1;
        if (!string.IsNullOrEmpty(cardName))
        {
            if (!CardPlayCounts.TryGetValue(playerIdx, out var counts))
            {
                counts = new();
                CardPlayCounts[playerIdx] = counts;
            }
            counts[cardName] = counts.GetValueOrDefault(cardName) + 1;
        }
        Dirty = true;
    }

    public static void OnGoldGained(int playerIdx, int amount)
    {
        if (amount <= 0) return;
        GoldGained[playerIdx] = GoldGained.GetValueOrDefault(playerIdx) + amount;
        Dirty = true;
    }

    public static void OnGoldSpent(int playerIdx, int amount)
    {
        if (amount <= 0) return;
        GoldSpent[playerIdx] = GoldSpent.GetValueOrDefault(playerIdx) + amount;
        Dirty = true;
    }

    /// <summary>
    /// No per-card breakdown here; only counts.
    /// </summary>
    public static void OnCardExhausted(int playerIdx)
    {
        CardsExhaustedThisFight[playerIdx] = CardsExhaustedThisFight.GetValueOrDefault(playerIdx) + 1;
        CardsExhaustedTotal[playerIdx] = CardsExhaustedTotal.GetValueOrDefault(playerIdx) + 1;
        Dirty = true;
    }

    public static void OnTurnStart(int turn)
    {
        TurnNumber = turn;
        Dirty = true;
    }

    /// <summary>
    /// Default max of -1 means current energy only; MaxEnergy keeps its last value.
    /// </summary>
    public static void OnEnergyChanged(int playerIdx, int current, int max = -1)
    {
        CurrentEnergy[playerIdx] = current;
        if (max >= 0) MaxEnergy[playerIdx] = max;
        Dirty = true;
    }

    public static void OnCardEnteredHand(int playerIdx, CardModel card)
    {
        // Hand list is created on first card per player.
        if (!HandCards.TryGetValue(playerIdx, out var hand))
        {
            hand = new List<CardModel>();
            HandCards[playerIdx] = hand;
        }
        // Duplicate entry events for the same card instance are ignored, keeping order by first
        // entry.
        if (!hand.Contains(card)) hand.Add(card);
        Dirty = true;
        // Hand changes also raise the narrower flag read by the hand snapshot.
        HandsDirty = true;
    }

    public static void OnCardLeftHand(int playerIdx, CardModel card)
    {
        // Leaving an untracked hand or unknown card is a no-op, but still marks state dirty.
        if (HandCards.TryGetValue(playerIdx, out var hand))
            hand.Remove(card);
        Dirty = true;
        HandsDirty = true;
    }

    public static void OnDamageAmplified(int playerIdx, int amount)
    {
        if (amount <= 0) return;
        AmplifiedThisFight[playerIdx] = AmplifiedThisFight.GetValueOrDefault(playerIdx) + amount;
        AmplifiedTotal[playerIdx] = AmplifiedTotal.GetValueOrDefault(playerIdx) + amount;
        Dirty = true;
    }

    public static void OnPoisonDoomDamage(int playerIdx, int amount)
    {
        if (amount <= 0) return;
        PoisonDoomThisFight[playerIdx] = PoisonDoomThisFight.GetValueOrDefault(playerIdx) + amount;
        PoisonDoomTotal[playerIdx] = PoisonDoomTotal.GetValueOrDefault(playerIdx) + amount;
        Dirty = true;
    }

    /// <summary>
    /// Tells the overlay to push a fresh snapshot on its next UI tick.
    /// Closes the race where a hook fires after the snapshot was built
    /// but before the overlay's read — newly spawned nodes would otherwise
    /// sit invisible until the next event.
    /// </summary>
    public static volatile bool Dirty = false;

    /// <summary>
    /// Secondary dirty flag scoped to the per-card hand snapshot used by
    /// the player-data overlay. Hook fires that change hand contents
    /// flip this flag. Not part of broadcast wire format.
    /// </summary>
    public static volatile bool HandsDirty = false;

    private static void ClearFightCounters()
    {
        DealtThisFight.Clear();
        TakenThisFight.Clear();
        BlockAbsorbedThisFight.Clear();
        AmplifiedThisFight.Clear();
        PoisonDoomThisFight.Clear();
        CardsPlayedThisFight.Clear();
        CardsExhaustedThisFight.Clear();
        // Per-fight peaks reset at start of each fight.
        PeakDamageDealt.Clear();
        PeakBlockAbsorbed.Clear();
        // Hand cards are fight-scoped (cleared on combat end), reset at start
        // so a stale list from the previous fight can't leak in.
        HandCards.Clear();
        // Forces hand consumers to pick up the now-empty hand.
        HandsDirty = true;
        // MaxEnergy is not cleared here, so it persists across fights.
        CurrentEnergy.Clear();
    }
}
