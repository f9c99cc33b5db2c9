/*
 * Exercises the poison mechanics on the shared GameTest harness. Venomous and Stinging attacks put
 * Poisoned on what they hit, and poisoned creatures lose health when a player turn ends. Poison is
 * carried back onto the deck cards at cleanup. At a campfire, eating a poisoned card sickens or
 * kills the survivors. Each test builds its cards with Info and Play, drives coroutines through
 * Run, and checks card state, run save values and the Played dialogue list.
 */
using System.Linq;
using DiskCardGame;
using InscryptionAPI.Saves;
using NeedMoreWater.Compat;
using Xunit;

namespace Tests;

public class PoisonTests : GameTest
{
    /// <summary>
    /// Builds a 1/2 card that already carries a Poisoned modification, so eating it at a campfire
    /// counts as a poisoned meal.
    /// </summary>
    private static CardInfo Poisonous(string name, params Ability[] abilities)
    {
        var card = Info(name, 1, 2, abilities);
        card.mods.Add(new CardModificationInfo(Poisoned.Id));
        return card;
    }

    /// <summary>
    /// Runs one campfire stat boost on the given card; the tests pass 1f where the card is meant to
    /// be eaten and 0f where it should stay in the deck.
    /// </summary>
    private static void Fire(CardInfo card, float eatChance)
    {
        var fire = Singleton<CardStatBoostSequencer>.Instance;
        fire.selectedCard = card;
        fire.eatChance = eatChance;
        Run(fire.StatBoostSequence());
    }

    [Fact]
    public void VenomousPoisonsWhatItDamagesOnce()
    {
        var lionfish = Play(Info("NMW_Lionfish", 1, 5, Venomous.Id), 0);
        var crab = Play(Info("Crab", 1, 5), 0, false);
        // The lionfish hits twice, yet the crab must end with exactly one temporary mod. The
        // crab's counterattack must not poison the lionfish.
        Attack(lionfish);
        Attack(lionfish);
        Attack(crab);
        Assert.Single(crab.TemporaryMods);
        Assert.True(crab.HasAbility(Poisoned.Id));
        Assert.False(lionfish.HasAbility(Poisoned.Id));
    }

    [Fact]
    public void PoisonedCreaturesTakeDamageWhenThePlayerTurnEnds()
    {
        var sick = Play(Info("Sick", 0, 2), 0);
        var foe = Play(Info("Foe", 0, 1), 1, false);
        PoisonCombat.Poison(sick);
        PoisonCombat.Poison(foe);
        // An opponent turn deals no poison damage. The next player turn deals one to each poisoned
        // creature, including the opponent's, which kills the 1-health foe.
        Run(Turns.OpponentTurn());
        Assert.Equal(0, sick.damageTaken);
        Run(Turns.PlayerTurn());
        Assert.Equal(1, sick.damageTaken);
        Assert.True(foe.Dead);
    }

    [Fact]
    public void StingingPoisonsTheTargetAndItsNeighbours()
    {
        var jellyfish = Play(Info("NMW_Rhyzostoma", 1, 2, Stinging.Id), 1);
        var foes = Enumerable.Range(0, 4).Select(i => Play(Info("Foe", 0, 5), i, false)).ToList();
        Attack(jellyfish);
        // The jellyfish in slot 1 poisons the foe it strikes and the foes in slots 0 and 2; the
        // foe in slot 3 stays clean.
        Assert.Equal(new[] { true, true, true, false }, foes.Select(f => f.HasAbility(Poisoned.Id)));
    }

    [Fact]
    public void PoisonStaysWithTheDeckCardsAfterTheBattle()
    {
        var cards = Enumerable.Range(0, 4).Select(i => Info("Card" + i, 0, 2)).ToList();
        Deck.AddRange(cards);
        Run(Turns.SetupPhase());
        foreach (var card in cards) Run(Singleton<CardDrawPiles>.Instance.DrawCardFromDeck());
        var creatures = Hand.ToList();
        // Resolves the four drawn cards into player slots 0 to 3, so each creature on the board
        // came from a deck card.
        for (int i = 0; i < 4; i++) Run(Board.ResolveCardOnBoard(creatures[i], Board.GetSlots(true)[i]));
        PoisonCombat.Poison(Play(Info("Foe", 0, 2), 0, false));
        // The first three are poisoned. One of them then dies and one transforms, yet all three
        // must still pass poison to their deck cards; the fourth stays clean.
        foreach (var creature in creatures.Take(3)) PoisonCombat.Poison(creature);
        Run(creatures[1].Die(false));
        creatures[2].TransformIntoCard(Info("Evolved", 0, 2));
        Assert.True(creatures[2].HasAbility(Poisoned.Id));
        Run(Turns.CleanupPhase());
        Assert.Equal(new[] { true, true, true, false }, cards.Select(c => c.HasAbility(Poisoned.Id)));
    }

    [Fact]
    public void NewBattleStartsWithNothingPending()
    {
        var card = Info("Card", 0, 2);
        Deck.Add(card);
        Run(Turns.SetupPhase());
        Run(Singleton<CardDrawPiles>.Instance.DrawCardFromDeck());
        // The card is poisoned and dies, but a second SetupPhase runs before cleanup, which must
        // drop the pending poison so the deck card stays clean.
        PoisonCombat.Poison(Hand[0]);
        Run(Hand[0].Die(false));
        Run(Turns.SetupPhase());
        Run(Turns.CleanupPhase());
        Assert.False(card.HasAbility(Poisoned.Id));
    }

    [Fact]
    public void PoisonedMealMakesASickFireThenARecoveryFire()
    {
        var meal = Poisonous("Meal");
        var pet = Info("Pet");
        Deck.AddRange(new[] { meal, pet });
        // Eating the meal stores 1 under SurvivorsSickNextCampfire. The next fire plays only
        // SickFire and eats nothing, even at 1f. The third plays RecoveredFire and an outro, and
        // the fourth is a plain intro and outro.
        Fire(meal, 1f);
        Assert.Equal(1, ModdedSaveManager.RunState.GetValueAsInt(Plugin.PluginGuid, "SurvivorsSickNextCampfire"));
        Fire(pet, 1f);
        Fire(pet, 0f);
        Fire(pet, 0f);
        Assert.Equal(new[] { pet }, Deck);
        Assert.False(RunState.Run.survivorsDead);
        Assert.Equal(new[]
        {
            "StatBoostIntro", "StatBoostCardEaten", "StatBoostOutro",
            RefinementDialogue.LocalId("SickFire"),
            RefinementDialogue.LocalId("RecoveredFire"), "StatBoostOutro",
            "StatBoostIntro", "StatBoostOutro"
        }, Played);
    }

    [Fact]
    public void FatalMealKillsTheSurvivorsBeforeItSickensThem()
    {
        var meal = Poisonous("NMW_Lionfish", Venomous.Id);
        Deck.Add(meal);
        // A meal with Venomous kills the survivors instead: the sick counter stays 0 and the next
        // fire ends on StatBoostSurvivorsDead.
        Fire(meal, 1f);
        Fire(Info("Pet"), 1f);
        Assert.True(RunState.Run.survivorsDead);
        Assert.Equal(0, ModdedSaveManager.RunState.GetValueAsInt(Plugin.PluginGuid, "SurvivorsSickNextCampfire"));
        Assert.Equal("StatBoostSurvivorsDead", Played[^1]);
    }

    [Fact]
    public void OutsideAscensionEveryFireIsVanilla()
    {
        // With ascension off, both cards are eaten at 1f and each fire opens with its normal
        // intro, so the poisoned meal sets up no sick fire.
        SaveFile.IsAscension = false;
        var meal = Poisonous("Meal");
        var pet = Info("Pet");
        Deck.AddRange(new[] { meal, pet });
        Fire(meal, 1f);
        Fire(pet, 1f);
        Assert.Empty(Deck);
        Assert.Equal(2, Played.Count(e => e == "StatBoostIntro"));
    }
}
