/*
 * Exercises each aquatic sigil on a board built with GameTest's Info, Play, Submerged and Attack
 * helpers. The tests check health, damage taken, scale balance, slot contents, the opponent queue
 * and the Played dialogue. A Balance of -1 marks one point of damage that reached the player.
 * Ascension-only behaviour is tested by clearing SaveFile.IsAscension first.
 */
using System.Linq;
using DiskCardGame;
using NeedMoreWater.Compat;
using Xunit;

namespace Tests;

public class SigilTests : GameTest
{
    /// <summary>
    /// Breakwater and Ambush cases expect -1 after one unblocked point; the Stalk case expects 0
    /// because its hit lands on a creature.
    /// </summary>
    private static int Balance => Singleton<LifeManager>.Instance.Balance;

    [Fact]
    public void CommunionGivesFriendsOfItsTribeOneHealth()
    {
        var tribe = (Tribe)1;
        var communion = Info("NMW_Betafish", 0, 2, Communion.Id);
        var friend = Info("Friend");
        var foe = Info("Foe");
        communion.tribes.Add(tribe);
        friend.tribes.Add(tribe);
        foe.tribes.Add(tribe);
        // Only the friend of the Communion card's tribe gains one health, ending at 3. The
        // Communion card itself, the tribeless stranger and the same-tribe opponent card stay at
        // 2.
        var cards = new[] { Play(communion, 0), Play(friend, 1), Play(Info("Stranger"), 2), Play(foe, 0, false) };
        Assert.Equal(new[] { 2, 3, 2, 2 }, cards.Select(c => c.Health));
    }

    [Fact]
    public void LurePullsTheOpposingCreatureFaceUp()
    {
        var prey = Submerged(Info("Prey"), 1, false);
        var lure = Play(Info("NMW_Anglerfish", 0, 1, Lure.Id), 1);
        // The Anglerfish dies on play, and the submerged prey opposite it moves face up into the
        // player's slot 1 as a player card. One Lure dialogue plays, and it has lines.
        Assert.True(lure.Dead);
        Assert.Same(prey, Board.GetSlots(true)[1].Card);
        Assert.Null(Board.GetSlots(false)[1].Card);
        Assert.False(prey.OpponentCard);
        Assert.False(prey.FaceDown);
        Assert.Equal(new[] { RefinementDialogue.LocalId("Lure") }, Played);
        Assert.NotEmpty(DialogueDataUtil.Events.Single(e => e.id == Played[0]).mainLines);
        // A second Lure played opposite an empty slot still dies and pulls nothing.
        Assert.True(Play(Info("NMW_Anglerfish", 0, 1, Lure.Id), 2).Dead);
        Assert.Null(Board.GetSlots(true)[2].Card);
    }

    [Fact]
    public void TwoOmensStallTheQueueForOneOpponentTurn()
    {
        Run(Turns.Opponent.QueueCard(Info("Queued", 0), Board.GetSlots(false)[0]));
        Play(Info("NMW_Regalecusglesne", 0, 1, Omen.Id), 0);
        Play(Info("NMW_Regalecusglesne", 0, 1, Omen.Id), 1);
        // Two Omens keep the queued card out of slot 0 for the first opponent turn; it lands on
        // the second, and the Omen dialogue plays once.
        Run(Turns.OpponentTurn());
        Assert.Null(Board.GetSlots(false)[0].Card);
        Run(Turns.OpponentTurn());
        Assert.NotNull(Board.GetSlots(false)[0].Card);
        Assert.Equal(new[] { RefinementDialogue.LocalId("Omen") }, Played);
    }

    [Fact]
    public void OmenOutsideAscensionStallsNothing()
    {
        SaveFile.IsAscension = false;
        Run(Turns.Opponent.QueueCard(Info("Queued", 0), Board.GetSlots(false)[0]));
        Play(Info("NMW_Regalecusglesne", 0, 1, Omen.Id), 0);
        Run(Turns.OpponentTurn());
        Assert.NotNull(Board.GetSlots(false)[0].Card);
    }

    [Fact]
    public void BreakwaterTakesOneAttackATurnOverASubmergedFriend()
    {
        Submerged(Info("Diver", 0), 0);
        var guard = Play(Info("NMW_Sturgeon", 0, 9, Breakwater.Id), 1);
        var shark = Play(Info("Shark", 1, 9), 0, false);
        // The Sturgeon takes the shark's first hit over the submerged diver, and the second goes
        // to the player. After a new player turn, the Sturgeon takes a hit again.
        Attack(shark);
        Attack(shark);
        Assert.Equal(1, guard.damageTaken);
        Assert.Equal(-1, Balance);
        Run(Turns.PlayerTurn());
        Attack(shark);
        Assert.Equal(2, guard.damageTaken);
    }

    [Fact]
    public void AirborneAttackersPassOverBreakwaterAndAmbush()
    {
        Submerged(Info("NMW_Moray", 0, 2, Ambush.Id), 0);
        var guard = Play(Info("NMW_Sturgeon", 0, 9, Breakwater.Id), 1);
        var bird = Play(Info("Bird", 1, 2, Ability.Flying), 0, false);
        // The flying bird passes over both the Sturgeon and the submerged Moray: neither takes or
        // deals damage, and the player loses one.
        Attack(bird);
        Assert.Equal(0, guard.damageTaken);
        Assert.Equal(0, bird.damageTaken);
        Assert.Equal(-1, Balance);
    }

    [Fact]
    public void AmbushHitsWhatStrikesOverIt()
    {
        Submerged(Info("NMW_Moray", 0, 2, Ambush.Id), 0);
        var crab = Play(Info("Crab", 1, 3), 0, false);
        // The crab strikes over the submerged Moray and takes 1 back, while its own point still
        // reaches the player.
        Attack(crab);
        Assert.Equal(1, crab.damageTaken);
        Assert.Equal(-1, Balance);
    }

    [Fact]
    public void StalkStrikesTheSubmergedCreature()
    {
        var diver = Submerged(Info("Diver", 0, 3), 0);
        Play(Info("NMW_Sturgeon", 0, 9, Breakwater.Id), 1);
        // The Crocodile's 2 damage goes into the submerged diver rather than the Sturgeon or the
        // player, so Balance stays 0.
        Attack(Play(Info("NMW_Crocodile", 2, 3, Stalk.Id), 0, false));
        Assert.Equal(2, diver.damageTaken);
        Assert.Equal(0, Balance);
    }

    [Fact]
    public void ShoalCopiesItselfIntoTheHandOnACombatKill()
    {
        var piranha = Play(Info("NMW_Piranha", 2, 2, Shoal.Id), 0);
        Play(Info("Prey", 0, 1), 0, false);
        Attack(piranha);
        Assert.Equal("NMW_Piranha", Hand.Single().Info.name);
        // A prey that dies without being attacked by the Piranha adds no second copy to the hand.
        Run(Play(Info("Prey", 0, 1), 1, false).Die(false));
        Assert.Single(Hand);
    }

    [Fact]
    public void OpponentShoalQueuesItsCopyWhileAQueueSlotIsFree()
    {
        var queue = Turns.Opponent.Queue;
        var piranha = Play(Info("NMW_Piranha", 2, 2, Shoal.Id), 0, false);
        // Queue slots 1 to 3 are filled so only slot 0 is free. The first kill queues the copy
        // there; the second finds no free slot and leaves four queued cards.
        for (int i = 1; i < 4; i++) Run(Turns.Opponent.QueueCard(Info("Queued"), Board.GetSlots(false)[i]));
        Play(Info("Prey", 0, 1), 0);
        Attack(piranha);
        Assert.Same(Board.GetSlots(false)[0], queue.Single(c => c.Info.name == "NMW_Piranha").QueuedSlot);
        Play(Info("Prey", 0, 1), 0);
        Attack(piranha);
        Assert.Equal(4, queue.Count);
    }
}
