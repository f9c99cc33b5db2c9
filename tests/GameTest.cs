using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DiskCardGame;
using InscryptionAPI.Saves;
using NeedMoreWater.Compat;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// The plug-in is loaded once, through the host's loader, for all tests. Each test starts a new battle in a
/// new Ascension run.
/// </summary>
public abstract class GameTest
{
    protected static readonly string LoadLog, Folder = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);

    static GameTest() =>
        LoadLog = Capture(() => Host.Load(typeof(InscryptionAPI.InscryptionAPIPlugin).Assembly, typeof(Plugin).Assembly));

    protected static BoardManager Board => Singleton<BoardManager>.Instance;
    protected static TurnManager Turns => Singleton<TurnManager>.Instance;
    protected static List<string> Played => Singleton<TextDisplayer>.Instance.PlayedEvents;
    protected static List<PlayableCard> Hand => Singleton<PlayerHand>.Instance.CardsInHand;
    protected static List<CardInfo> Deck => RunState.Run.playerDeck.Cards;

    protected GameTest()
    {
        RunState.Run = new RunState();
        ModdedSaveManager.RunState = new ModdedSaveData();
        SaveManager.SaveFile = new SaveFile();
        SaveFile.IsAscension = true;
        Played.Clear();
        Singleton<LifeManager>.Instance.Balance = 0;
        // Setup runs last, so it copies the new run's still empty deck into the draw pile and
        // clears the board and hand left by the previous test.
        Run(Turns.SetupPhase());
    }

    protected static string Capture(Action action)
    {
        var console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        // The console is restored even when the action throws; the exception then propagates and
        // nothing is returned.
        try { action(); }
        finally { Console.SetOut(console); }
        return log.ToString();
    }

    protected static void Run(IEnumerator routine)
    {
        // A yielded IEnumerator is run to its end before the outer routine goes on; other yielded
        // values are ignored.
        while (routine.MoveNext())
            if (routine.Current is IEnumerator nested) Run(nested);
    }

    protected static CardInfo Info(string name, int attack = 1, int health = 2, params Ability[] abilities) =>
        new() { name = name, baseAttack = attack, baseHealth = health, abilities = abilities.ToList() };

    protected static PlayableCard Play(CardInfo info, int slot, bool player = true)
    {
        var card = CardSpawner.SpawnPlayableCard(info);
        // Going through ResolveCardOnBoard marks a card in an opponent slot as the opponent's and
        // runs its resolve-on-board triggers, on its own clone of info.
        Run(Board.ResolveCardOnBoard(card, Board.GetSlots(player)[slot]));
        return card;
    }

    protected static PlayableCard Submerged(CardInfo info, int slot, bool player = true)
    {
        // Submerge is added to the caller's CardInfo itself, and the card turns face down only
        // after its resolve triggers have run.
        info.abilities.Add(Ability.Submerge);
        var card = Play(info, slot, player);
        card.SetFaceDown(true);
        return card;
    }

    /// <summary>
    /// The attacker must be in a slot; otherwise Slot is null and this throws.
    /// </summary>
    protected static void Attack(PlayableCard attacker) =>
        Run(Singleton<CombatPhaseManager>.Instance.SlotAttackSlot(attacker.Slot, attacker.Slot.opposingSlot));
}
