// Plain stand-in of the game: the types and members the plug-in calls, and the game methods its patches target,
// with plain bodies. Coroutines are plain iterators; whoever drives the game runs them to the end. Methods that a
// patch targets are kept out of inlining, since Harmony cannot patch a method inlined into its caller.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace DiskCardGame
{
    public enum Ability { None, Flying, Submerge }
    public enum Tribe { None }
    public enum Trait { None }
    public enum AbilityMetaCategory { Part1Rulebook }
    public enum Language { English, Spanish }
    public enum MechanicsConcept { CardStatBoost }

    public class Singleton<T> : MonoBehaviour where T : MonoBehaviour
    {
        private static T instance;
        public static T Instance => instance ??= new GameObject(typeof(T).Name).AddComponent<T>();
    }

    public class SaveFile { public static bool IsAscension { get; set; } }
    public static class SaveManager { public static SaveFile SaveFile; }

    public class RunState
    {
        public static RunState Run = new();
        public bool survivorsDead;
        public int currentRandomSeed;
        public DeckInfo playerDeck = new();
    }

    public class CardCollectionInfo
    {
        public List<CardInfo> Cards = new();
        public void AddCard(CardInfo card) => Cards.Add(card);
        public void RemoveCard(CardInfo card) => Cards.Remove(card);
    }

    public class DeckInfo : CardCollectionInfo { }

    public class CardModificationInfo
    {
        public List<Ability> abilities = new();
        public int attackAdjustment;
        public CardModificationInfo() { }
        public CardModificationInfo(Ability ability) { abilities.Add(ability); }
    }

    public class CardInfo
    {
        public string name;
        public int baseAttack, baseHealth;
        public List<Tribe> tribes = new();
        public List<Trait> traits = new();
        public List<Ability> abilities = new();
        public List<CardModificationInfo> mods = new();
        public Sprite pixelPortrait;

        public List<Ability> Abilities => abilities.Concat(mods.SelectMany(m => m.abilities)).ToList();
        public int Attack => baseAttack + mods.Sum(m => m.attackAdjustment);
        public bool HasAbility(Ability ability) => Abilities.Contains(ability);
        public bool HasTrait(Trait trait) => traits.Contains(trait);

        public CardInfo Clone()
        {
            var copy = (CardInfo)MemberwiseClone();
            copy.tribes = new(tribes);
            copy.traits = new(traits);
            copy.abilities = new(abilities);
            copy.mods = new(mods);
            return copy;
        }
    }

    /// <summary>The game's card data, where the game and other plug-ins put their cards.</summary>
    public static class CardLoader { public static List<CardInfo> AllData = new(); }

    public class AbilityInfo
    {
        public Ability ability;
        public string rulebookName, rulebookDescription;
        public int powerLevel;
        public bool opponentUsable, canStack;
        public List<AbilityMetaCategory> metaCategories = new();
        public Texture2D icon;
        public Sprite pixelIcon;
    }

    public static class AbilitiesUtil
    {
        public static List<AbilityInfo> AllData = new();
        /// <summary>The behaviour the game attaches to a card for each ability that has one.</summary>
        public static Dictionary<Ability, Type> Behaviours = new();
        public static AbilityInfo GetInfo(Ability ability) => AllData.Find(i => i.ability == ability);
    }

    public abstract class TriggerReceiver : MonoBehaviour
    {
        public virtual bool RespondsToResolveOnBoard() => false;
        public virtual IEnumerator OnResolveOnBoard() { yield break; }
        public virtual bool RespondsToSlotTargetedForAttack(CardSlot slot, PlayableCard attacker) => false;
        public virtual IEnumerator OnSlotTargetedForAttack(CardSlot slot, PlayableCard attacker) { yield break; }
        public virtual bool RespondsToOtherCardDie(PlayableCard card, CardSlot deathSlot, bool fromCombat, PlayableCard killer) => false;
        public virtual IEnumerator OnOtherCardDie(PlayableCard card, CardSlot deathSlot, bool fromCombat, PlayableCard killer) { yield break; }
    }

    public abstract class AbilityBehaviour : TriggerReceiver
    {
        public abstract Ability Ability { get; }
        public PlayableCard Card => GetComponent<PlayableCard>();
        public IEnumerator PreSuccessfulTriggerSequence() { yield break; }
    }

    public class CardSlot
    {
        public PlayableCard Card;
        public CardSlot opposingSlot;
        public bool IsPlayerSlot;
    }

    public class PlayableCard : MonoBehaviour
    {
        public CardInfo Info { get; private set; }
        public List<CardModificationInfo> TemporaryMods = new();
        public CardSlot Slot, QueuedSlot;
        public bool Dead, FaceDown;
        public int damageTaken;
        public bool OpponentCard { get; private set; }
        public bool OnBoard => Slot != null && !Dead;
        /// <summary>
        /// Neither Attack nor Health counts the temporary mods here, and Health ignores the card's
        /// mods too; the game counts both kinds of mods toward these stats.
        /// </summary>
        public int Attack => Info.Attack;
        public int Health { [MethodImpl(MethodImplOptions.NoInlining)] get => Info.baseHealth - damageTaken; }

        public bool HasAbility(Ability ability) => Info.HasAbility(ability) || TemporaryMods.Any(m => m.abilities.Contains(ability));

        public void SetInfo(CardInfo info)
        {
            Info = info;
            AttachBehaviours(info.Abilities);
        }

        public void AddTemporaryMod(CardModificationInfo mod)
        {
            TemporaryMods.Add(mod);
            AttachBehaviours(mod.abilities);
        }

        private void AttachBehaviours(IEnumerable<Ability> abilities)
        {
            foreach (var ability in abilities)
                if (AbilitiesUtil.Behaviours.TryGetValue(ability, out var type) && gameObject.GetComponent(type) == null)
                    gameObject.AddComponent(type);
        }

        /// <summary>The card becomes the evolved card: its behaviours and battle mods are those of the new card.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TransformIntoCard(CardInfo evolvedInfo)
        {
            foreach (var behaviour in GetComponents<AbilityBehaviour>()) Destroy(behaviour);
            TemporaryMods.Clear();
            SetInfo(evolvedInfo.Clone());
        }

        public void SetIsOpponentCard(bool opponent = true) => OpponentCard = opponent;
        public void SetFaceDown(bool faceDown, bool immediate = false) => FaceDown = faceDown;
        public void UpdateFaceUpOnBoardEffects() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerator TakeDamage(int damage, PlayableCard attacker)
        {
            damageTaken += damage;
            if (Health <= 0) yield return Die(false, attacker);
        }

        /// <summary>A card killed by another card died in combat; the other cards on the board are told of it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerator Die(bool wasSacrifice, PlayableCard killer = null, bool playSound = true)
        {
            // Only the other cards' death triggers run here. The game also runs the dying card's
            // own death triggers and plays its death animation.
            if (Dead) yield break;
            Dead = true;
            var slot = Slot;
            if (slot != null) slot.Card = null;
            Slot = null;
            foreach (var other in Singleton<BoardManager>.Instance.AllCards())
                foreach (var receiver in other.GetComponents<TriggerReceiver>())
                    if (receiver.RespondsToOtherCardDie(this, slot, killer != null, killer))
                        yield return receiver.OnOtherCardDie(this, slot, killer != null, killer);
        }
    }

    public static class CardSpawner
    {
        /// <summary>The creature gets its own copy of the card, so what happens in battle leaves the card itself alone.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static PlayableCard SpawnPlayableCard(CardInfo info)
        {
            var card = new GameObject(info.name).AddComponent<PlayableCard>();
            card.SetInfo(info.Clone());
            return card;
        }
    }

    public class PlayerHand : Singleton<PlayerHand>
    {
        public List<PlayableCard> CardsInHand = new();
        public IEnumerator AddCardToHand(PlayableCard card) { CardsInHand.Add(card); yield break; }
    }

    public class CardDrawPiles : Singleton<CardDrawPiles>
    {
        public List<CardInfo> Deck = new();

        public IEnumerator DrawCardFromDeck()
        {
            var info = Deck[0];
            Deck.RemoveAt(0);
            yield return Singleton<PlayerHand>.Instance.AddCardToHand(CardSpawner.SpawnPlayableCard(info));
        }
    }

    public class BoardManager : Singleton<BoardManager>
    {
        private readonly List<CardSlot> playerSlots = new(), opponentSlots = new();

        private void Awake()
        {
            for (int i = 0; i < 4; i++)
            {
                var player = new CardSlot { IsPlayerSlot = true };
                var opponent = new CardSlot { opposingSlot = player };
                player.opposingSlot = opponent;
                playerSlots.Add(player);
                opponentSlots.Add(opponent);
            }
        }

        public List<CardSlot> GetSlots(bool getPlayerSlots) => getPlayerSlots ? playerSlots : opponentSlots;
        public List<PlayableCard> AllCards() => playerSlots.Concat(opponentSlots).Where(s => s.Card != null).Select(s => s.Card).ToList();

        public void ClearBoard()
        {
            foreach (var card in AllCards()) { card.Slot.Card = null; card.Slot = null; }
        }

        public IEnumerator AssignCardToSlot(PlayableCard card, CardSlot slot, float transitionDuration = 0.1f, Action tweenCompleteCallback = null, bool resolveTriggers = true)
        {
            if (card.Slot != null) card.Slot.Card = null;
            card.Slot = slot;
            slot.Card = card;
            yield break;
        }

        /// <summary>A card played or moved in from the queue: it takes the slot and its own triggers resolve.</summary>
        public IEnumerator ResolveCardOnBoard(PlayableCard card, CardSlot slot)
        {
            Singleton<PlayerHand>.Instance.CardsInHand.Remove(card);
            card.SetIsOpponentCard(!slot.IsPlayerSlot);
            yield return AssignCardToSlot(card, slot);
            foreach (var receiver in card.GetComponents<TriggerReceiver>())
                if (receiver.RespondsToResolveOnBoard()) yield return receiver.OnResolveOnBoard();
        }
    }

    public class Opponent
    {
        public List<PlayableCard> Queue = new();

        public IEnumerator QueueCard(CardInfo info, CardSlot slot)
        {
            var card = CardSpawner.SpawnPlayableCard(info);
            card.SetIsOpponentCard();
            card.QueuedSlot = slot;
            Queue.Add(card);
            yield break;
        }

        /// <summary>Each queued creature whose slot is empty moves into it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerator PlayCardsInQueue()
        {
            foreach (var card in Queue.Where(c => c.QueuedSlot.Card == null).ToList())
            {
                Queue.Remove(card);
                yield return Singleton<BoardManager>.Instance.ResolveCardOnBoard(card, card.QueuedSlot);
            }
        }
    }

    /// <summary>Damage that reaches a side's owner; positive toward the opponent.</summary>
    public class LifeManager : Singleton<LifeManager> { public int Balance; }

    public class CombatPhaseManager : Singleton<CombatPhaseManager>
    {
        public IEnumerator DoCombatPhase(bool playerIsAttacker)
        {
            foreach (var slot in Singleton<BoardManager>.Instance.GetSlots(playerIsAttacker))
                if (slot.Card != null && slot.Card.Attack > 0)
                    yield return SlotAttackSlot(slot, slot.opposingSlot);
        }

        /// <summary>An attack passes over a flying attacker's target and over a submerged (face-down) one, and hits the owner.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerator SlotAttackSlot(CardSlot attackingSlot, CardSlot opposingSlot, float waitAfter = 0f)
        {
            var attacker = attackingSlot.Card;
            if (attacker == null || attacker.Dead) yield break;
            foreach (var receiver in attacker.GetComponents<TriggerReceiver>())
                if (receiver.RespondsToSlotTargetedForAttack(opposingSlot, attacker))
                    yield return receiver.OnSlotTargetedForAttack(opposingSlot, attacker);
            var target = opposingSlot.Card;
            // Flying always passes over the target here. In the game, a target with Reach still
            // blocks a flying attack.
            if (target == null || target.FaceDown || attacker.HasAbility(Ability.Flying))
                Singleton<LifeManager>.Instance.Balance += attacker.OpponentCard ? -attacker.Attack : attacker.Attack;
            else yield return target.TakeDamage(attacker.Attack, attacker);
        }
    }

    public class TurnManager : Singleton<TurnManager>
    {
        public int TurnNumber;
        public bool IsPlayerTurn, IsSetupPhase, GameEnding;
        public Opponent Opponent;

        /// <summary>Battle start: an empty board, a new opponent and the run's deck shuffled into the draw pile.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerator SetupPhase()
        {
            IsSetupPhase = true;
            GameEnding = false;
            TurnNumber = 0;
            Opponent = new Opponent();
            Singleton<BoardManager>.Instance.ClearBoard();
            Singleton<PlayerHand>.Instance.CardsInHand.Clear();
            // No opening hand is drawn here, unlike the game's setup phase.
            Singleton<CardDrawPiles>.Instance.Deck = new List<CardInfo>(RunState.Run.playerDeck.Cards);
            IsSetupPhase = false;
            yield break;
        }

        /// <summary>The player's turn: the player's cards are already played, and the player's creatures attack.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerator PlayerTurn()
        {
            // No card is drawn at the start of this turn, unlike the game's player turn.
            IsPlayerTurn = true;
            TurnNumber++;
            yield return Singleton<CombatPhaseManager>.Instance.DoCombatPhase(true);
        }

        public IEnumerator OpponentTurn()
        {
            IsPlayerTurn = false;
            yield return Opponent.PlayCardsInQueue();
            yield return Singleton<CombatPhaseManager>.Instance.DoCombatPhase(false);
        }

        /// <summary>Battle end: the creatures leave the board.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerator CleanupPhase()
        {
            GameEnding = true;
            Singleton<BoardManager>.Instance.ClearBoard();
            yield break;
        }
    }

    public class DialogueEvent
    {
        public string id;
        public List<string> mainLines = new();
    }

    public static class DialogueDataUtil { public static List<DialogueEvent> Events = new(); }

    public class TextDisplayer : Singleton<TextDisplayer>
    {
        public List<string> PlayedEvents = new();

        public IEnumerator PlayDialogueEvent(string eventId)
        {
            PlayedEvents.Add(eventId);
            foreach (var line in DialogueDataUtil.Events.Find(e => e.id == eventId)?.mainLines ?? new List<string>())
                Console.WriteLine(Localization.Translate(line));
            yield break;
        }
    }

    public static class Localization
    {
        public static Language CurrentLanguage;
        public static Dictionary<(Language, string), string> Translations = new();
        public static string Translate(string english) =>
            Translations.TryGetValue((CurrentLanguage, english), out var text) ? text : english;
    }

    public static class SeededRandom
    {
        public static float Value(int seed) => (float)new System.Random(seed).NextDouble();
    }

    public static class ProgressionData
    {
        public static List<MechanicsConcept> LearnedMechanics = new();
        public static void SetMechanicLearned(MechanicsConcept mechanic) { if (!LearnedMechanics.Contains(mechanic)) LearnedMechanics.Add(mechanic); }
    }

    /// <summary>The campfire: the survivors boost the chosen card once; while they live, a second boost risks their
    /// eating it.</summary>
    public class CardStatBoostSequencer : Singleton<CardStatBoostSequencer>
    {
        public CardInfo selectedCard;
        public float eatChance = 0.5f;

        public IEnumerator StatBoostSequence()
        {
            var text = Singleton<TextDisplayer>.Instance;
            yield return text.PlayDialogueEvent(RunState.Run.survivorsDead ? "StatBoostSurvivorsDead" : "StatBoostIntro");
            int boosts = RunState.Run.survivorsDead ? 1 : 2;
            for (int i = 0; i < boosts && selectedCard != null; i++)
            {
                selectedCard.mods.Add(new CardModificationInfo { attackAdjustment = 1 });
                if (i > 0 && !RunState.Run.survivorsDead && SeededRandom.Value(RunState.Run.currentRandomSeed++) < eatChance)
                {
                    RunState.Run.playerDeck.RemoveCard(selectedCard);
                    selectedCard = null;
                    yield return text.PlayDialogueEvent(RunState.Run.survivorsDead ? "StatBoostSurvivorsDied" : "StatBoostCardEaten");
                }
            }
            if (!RunState.Run.survivorsDead) yield return text.PlayDialogueEvent("StatBoostOutro");
            ProgressionData.SetMechanicLearned(MechanicsConcept.CardStatBoost);
        }
    }
}
