/*
 * Registers an aquatic tribe, a totem and nine sigils, and stores each sigil's assigned Ability
 * value in a static Id that its behaviour, the Harmony patches and the card-list hook all read.
 * The card-list hook retags the listed marine cards with the new tribe, dropping the tribe value
 * found under the older "NMW"/"Aquatic" pair, and attaches sigils by card name. In battle,
 * Venomous damage and Stinging attacks add Poisoned as a temporary mod, and each Poisoned creature
 * takes 1 damage after the player's turn. Creatures spawned from the run's deck are bound to their
 * deck card, and at cleanup a bound Poisoned creature gives that deck card a lasting Poisoned mod.
 * A transpiler on the campfire stat-boost sequence routes its reads and calls through
 * PoisonCampfire, which keeps sickness and recovery flags in the run's modded save, but only on an
 * Ascension save.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using DiskCardGame;
using HarmonyLib;
using InscryptionAPI.Card;
using InscryptionAPI.Saves;

namespace NeedMoreWater.Compat {
/// <summary>
/// BepInDependency makes BepInEx load the API plugin first, so AbilityManager, CardManager and
/// GuidManager can be used in Awake.
/// </summary>
[BepInPlugin(PluginGuid,PluginName,PluginVersion)][BepInDependency(ApiGuid)]
public sealed class Plugin:BaseUnityPlugin {
 /// <summary>
 /// PluginGuid also names the save-data namespace for the campfire flags and owns the Spanish
 /// translations.
 /// </summary>
 public const string PluginGuid="Torvanix.NeedMoreWater.Compat",PluginName="NeedMoreWater Compat",PluginVersion="1.1.0",ApiGuid="cyantist.inscryption.api";
 /// <summary>
 /// Aquatic is set in Awake. PreviousAquatic is the tribe value GuidManager returns for the
 /// "NMW"/"Aquatic" pair, fixed when the class initialises, and ModifyCards strips it from cards.
 /// </summary>
 static Tribe Aquatic; static readonly Tribe PreviousAquatic=InscryptionAPI.Guid.GuidManager.GetEnumValue<Tribe>("NMW","Aquatic");
 void Awake(){
  string folder=Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
  // The tribe must exist before the totem, which is registered with it on the next line.
  Aquatic=AquaticTribalChoice.Register(folder, Logger);
  AquaticTotem.Register(Aquatic, folder, Logger);
  // Each sigil follows one pattern: AbilityManager.New returns the info, and its ability value is
  // copied into the behaviour's static Id. Every Ability property, patch and card check reads that
  // Id.
  AbilityInfo communion=AbilityManager.New("NMW","Communion",Communion.Description,typeof(Communion),Path.Combine(folder,"Sigils","communion_sig.png"));
  communion.powerLevel=2;communion.opponentUsable=true;communion.canStack=false;
  communion.AddMetaCategories(AbilityMetaCategory.Part1Rulebook);
  Communion.Id=communion.ability;
  AbilityInfo lure=AbilityManager.New("NMW","Lure",Lure.Description,typeof(Lure),Path.Combine(folder,"Sigils","lure_sig.png"));
  lure.powerLevel=4;lure.opponentUsable=false;lure.canStack=false;
  lure.AddMetaCategories(AbilityMetaCategory.Part1Rulebook);
  // Lure is the only sigil here that gets a pixel icon.
  lure.SetPixelAbilityIcon(InscryptionAPI.Helpers.TextureHelper.GetImageAsTexture(Path.Combine(folder,"Sigils","lure_px_sig.png")));
  Lure.Id=lure.ability;
  AbilityInfo stalk=AbilityManager.New("NMW","Stalk",Stalk.Description,typeof(Stalk),Path.Combine(folder,"Sigils","stalk_sig.png"));
  stalk.powerLevel=1;stalk.opponentUsable=true;stalk.canStack=false;
  stalk.AddMetaCategories(AbilityMetaCategory.Part1Rulebook);
  Stalk.Id=stalk.ability;
  AbilityInfo ambush=AbilityManager.New("NMW","Ambush",Ambush.Description,typeof(Ambush),Path.Combine(folder,"Sigils","ambush_sig.png"));
  ambush.powerLevel=2;ambush.opponentUsable=true;ambush.canStack=false;
  ambush.AddMetaCategories(AbilityMetaCategory.Part1Rulebook);
  Ambush.Id=ambush.ability;
  AbilityInfo breakwater=AbilityManager.New("NMW","Breakwater",Breakwater.Description,typeof(Breakwater),Path.Combine(folder,"Sigils","breakwater_sig.png"));
  breakwater.powerLevel=2;breakwater.opponentUsable=true;breakwater.canStack=false;
  breakwater.AddMetaCategories(AbilityMetaCategory.Part1Rulebook);Breakwater.Id=breakwater.ability;
  AbilityInfo omen=AbilityManager.New("NMW","Omen",Omen.Description,typeof(Omen),Path.Combine(folder,"Sigils","omen_sig.png"));
  omen.powerLevel=3;omen.opponentUsable=false;omen.canStack=false;
  omen.AddMetaCategories(AbilityMetaCategory.Part1Rulebook);Omen.Id=omen.ability;
  // Poisoned is the only sigil with a negative power level, and, like Lure and Omen, it is not
  // opponent-usable.
  AbilityInfo poisoned=AbilityManager.New("NMW","Poisoned",Poisoned.Description,typeof(Poisoned),Path.Combine(folder,"Sigils","poisoned_sig.png"));
  poisoned.powerLevel=-2;poisoned.opponentUsable=false;poisoned.canStack=false;
  poisoned.AddMetaCategories(AbilityMetaCategory.Part1Rulebook);Poisoned.Id=poisoned.ability;
  AbilityInfo venomous=AbilityManager.New("NMW","Venomous",Venomous.Description,typeof(Venomous),Path.Combine(folder,"Sigils","venomous_sig.png"));
  venomous.powerLevel=2;venomous.opponentUsable=true;venomous.canStack=false;
  venomous.AddMetaCategories(AbilityMetaCategory.Part1Rulebook);Venomous.Id=venomous.ability;
  AbilityInfo stinging=AbilityManager.New("NMW","Stinging",Stinging.Description,typeof(Stinging),Path.Combine(folder,"Sigils","stinging_sig.png"));
  stinging.powerLevel=3;stinging.opponentUsable=true;stinging.canStack=false;
  stinging.AddMetaCategories(AbilityMetaCategory.Part1Rulebook);Stinging.Id=stinging.ability;
  // Shoal is registered under the name "Cardumen" but is shown in the rulebook as "Shoal".
  AbilityInfo shoal=AbilityManager.New("NMW","Cardumen",Shoal.Description,typeof(Shoal),Path.Combine(folder,"Sigils","cardumen_sig.png"));
  Shoal.Id=shoal.ability;shoal.rulebookName="Shoal";shoal.powerLevel=1;
  // The priority field is set through reflection, and only when it exists and is an int. Otherwise
  // Shoal keeps its default priority and nothing fails.
  FieldInfo abilityPriority=AccessTools.Field(typeof(AbilityInfo),"priority");
  if(abilityPriority!=null&&abilityPriority.FieldType==typeof(int))abilityPriority.SetValue(shoal,5);
  shoal.opponentUsable=true;shoal.canStack=false;
  shoal.AddMetaCategories(AbilityMetaCategory.Part1Rulebook);
  RefinementDialogue.Register();
  // Each group gets its own Harmony id, and each CreateClassProcessor applies the target named by
  // that class's own attributes.
  new Harmony("Torvanix.NeedMoreWater.Compat.poison.turn").CreateClassProcessor(typeof(PoisonTurnPatch)).Patch();
  new Harmony("Torvanix.NeedMoreWater.Compat.poison.damage").CreateClassProcessor(typeof(VenomousDamagePatch)).Patch();
  var persistence=new Harmony("Torvanix.NeedMoreWater.Compat.poison.persistence");
  // This group is the persistence chain in battle order: reset at setup, bind on spawn, re-poison
  // on transform, keep on death, commit at cleanup, plus the campfire transpiler.
  foreach(var type in new[]{typeof(PoisonBattleStartPatch),typeof(PoisonBindPatch),typeof(PoisonTransformPatch),typeof(PoisonDeathPatch),typeof(PoisonCommitPatch),typeof(PoisonCampfireSafetyPatch)})persistence.CreateClassProcessor(type).Patch();
  new Harmony("Torvanix.NeedMoreWater.Compat.omen").CreateClassProcessor(typeof(OmenQueuePatch)).Patch();
  new Harmony("Torvanix.NeedMoreWater.Compat.combat").CreateClassProcessor(typeof(SubmergedCombatPatch)).Patch();
  AbilityManager.ModifyAbilityList+=ModifyAbilities;
  CardManager.ModifyCardList+=ModifyCards;RegisterSpanishTranslations();Logger.LogInfo("NeedMoreWater compatibility/localisation layer loaded.");
 }
 /// <summary>
 /// Syncing here runs the ModifyCardList and ModifyAbilityList handlers after Awake has filled
 /// every sigil Id that ModifyCards reads.
 /// </summary>
 void Start(){CardManager.SyncCardList();InscryptionAPI.Ascension.StarterDeckManager.SyncDeckList();Logger.LogInfo("NeedMoreWater "+PluginVersion+" loaded.");}
 /// <summary>
 /// Adds the Part1Rulebook category to ability (Ability)53, but only when it is in the list and
 /// lacks that category. Otherwise the list is returned untouched.
 /// </summary>
 static List<AbilityManager.FullAbility> ModifyAbilities(List<AbilityManager.FullAbility> abilities){
  var shark=abilities.FirstOrDefault(a=>a.Info.ability==(Ability)53);
  if(shark!=null&&!shark.Info.metaCategories.Contains(AbilityMetaCategory.Part1Rulebook)){shark.Info.AddMetaCategories(AbilityMetaCategory.Part1Rulebook);}
  return abilities;
 }
 /// <summary>
 /// Cards are matched by exact name. Each addition first checks whether the card already has it, so
 /// running this hook again adds no duplicate tribe or sigil. For example, NMW_Piranha ends up with
 /// Shoal and Stalk, and NMW_Regalecusglesne with Omen and Communion.
 /// </summary>
 List<CardInfo> ModifyCards(List<CardInfo> cards){
  string[] marine={"Kraken","GreatKraken","SquidBell","SquidCards","SquidMirror","Shark"};
  string[] identities={
   "NMW_Anglerfish","NMW_Archerfish","NMW_Betafish","NMW_Catfish","NMW_Crocodile",
   "NMW_Lionfish","NMW_Piranha","NMW_Pufferfish","NMW_Regalecusglesne","NMW_Rhyzostoma",
   "NMW_Salmon","NMW_Sturgeon","NMW_Moray"
  };
  foreach(var card in cards){
   if(card==null)continue;
   if(marine.Contains(card.name)||identities.Contains(card.name)){
    // The old tribe value is removed before the new one is added. A card that carried the old
    // value therefore ends with a single Aquatic entry.
    if(card.tribes==null)card.tribes=new List<Tribe>();
    card.tribes.RemoveAll(t=>t==PreviousAquatic);
    if(!card.tribes.Contains(Aquatic))card.tribes.Add(Aquatic);
   }
   if((card.name=="NMW_Lionfish"||card.name=="NMW_Pufferfish")&&!card.Abilities.Contains(Venomous.Id))card.AddAbilities(Venomous.Id);
   if(card.name=="NMW_Rhyzostoma"&&!card.Abilities.Contains(Stinging.Id))card.AddAbilities(Stinging.Id);
   if(card.name=="NMW_Piranha"&&!card.Abilities.Contains(Shoal.Id))card.AddAbilities(Shoal.Id);
   if((card.name=="NMW_Piranha"||card.name=="NMW_Crocodile")&&!card.Abilities.Contains(Stalk.Id))card.AddAbilities(Stalk.Id);
   if(card.name=="NMW_Regalecusglesne"&&!card.Abilities.Contains(Omen.Id))card.AddAbilities(Omen.Id);
   if(card.name=="NMW_Sturgeon"&&!card.Abilities.Contains(Breakwater.Id))card.AddAbilities(Breakwater.Id);
   if(card.name=="NMW_Moray"&&!card.Abilities.Contains(Ambush.Id))card.AddAbilities(Ambush.Id);
   if(card.name=="NMW_Anglerfish"&&!card.Abilities.Contains(Lure.Id))card.AddAbilities(Lure.Id);
   if((card.name=="NMW_Betafish"||card.name=="NMW_Regalecusglesne")&&!card.Abilities.Contains(Communion.Id))card.AddAbilities(Communion.Id);
  }
  // The pixel portrait of "Salmon" is shared with "NMW_Salmon" only when both cards are in the
  // list. If either is missing, nothing changes.
  CardInfo originalSalmon=cards.FirstOrDefault(c=>c!=null&&c.name=="Salmon");
  CardInfo nmwSalmon=cards.FirstOrDefault(c=>c!=null&&c.name=="NMW_Salmon");
  if(originalSalmon!=null&&nmwSalmon!=null)nmwSalmon.pixelPortrait=originalSalmon.pixelPortrait;
  return cards;
 }
 /// <summary>
 /// Each English source text is the sigil's Description constant, so the Spanish line replaces
 /// exactly the text the sigil was registered with.
 /// </summary>
 static void RegisterSpanishTranslations(){
  T("poisoned_name","Poisoned","Envenenado");
  T("poisoned_desc",Poisoned.Description,"Al finalizar el turno del jugador, esta criatura recibe 1 punto de daño.");
  T("venomous_name","Venomous","Venenoso");
  T("venomous_desc",Venomous.Description,"Las criaturas dañadas por esta criatura adquieren Envenenado.");
  T("stinging_name","Stinging","Urticante");
  T("stinging_desc",Stinging.Description,"Cuando esta criatura ataca, su objetivo y las criaturas adyacentes a este adquieren Envenenado.");
  T("omen_name","Omen","Presagio");
  T("omen_desc",Omen.Description,"Cuando se juega [creature], las criaturas enemigas en espera no avanzan durante el siguiente turno del oponente.");
  T("breakwater_name","Breakwater","Rompeolas");
  T("breakwater_desc",Breakwater.Description,"Una vez por turno, esta criatura intercepta el primer ataque no volador que atravesaría a una criatura sumergida aliada.");
  T("stalk_name","Stalk","Acecho");
  T("stalk_desc",Stalk.Description,"Una carta con este sello puede atacar a criaturas sumergidas.");
  T("ambush_name","Ambush","Emboscada");
  T("ambush_desc",Ambush.Description,"Mientras está sumergida, esta criatura inflige 1 punto de daño a las criaturas no voladoras que ataquen por encima de ella.");
  T("lure_name","Lure","Señuelo");
  T("lure_desc",Lure.Description,"Cuando se juega [creature], muere y atrae a la criatura enfrentada a su posición.");
  T("communion_name","Communion","Comunión");
  T("communion_desc",Communion.Description,"Las demás criaturas aliadas que compartan tribu con [creature] obtienen 1 punto de salud adicional.");
  T("depths_deck","The Depths","Las Profundidades");
  T("shoal_name","Shoal","Cardumen");
  T("shoal_desc",Shoal.Description,"Cuando [creature] mata a otra criatura en combate, se crea una copia de sí misma en tu mano, o en una casilla libre de la fila de espera si pertenece a tu adversario.");
  T("aquatic_tribe","Aquatic","Acuática");
 }
 /// <summary>
 /// Every entry is stored for Spanish under PluginGuid, with "NMW_" put in front of the short id.
 /// </summary>
 static void T(string id,string original,string translation){
  InscryptionAPI.Localizing.LocalizationManager.Translate(PluginGuid,"NMW_"+id,original,translation,Language.Spanish);
 }
}

/// <summary>
/// Holds the campfire rules for eating poisoned cards. Two flags persist in the run save between
/// fires. Three static flags live for one fire only: BeginEffectiveDead sets them at the sequence's
/// first survivorsDead read, and FinishFire settles and clears them.
/// </summary>
internal static class PoisonCampfire{
 private const string SickKey="SurvivorsSickNextCampfire";
 private const string RecoveryKey="SurvivorsRecoveredNextCampfire";
 internal static bool InCampfire,SafeThisFire;private static bool RecoveryThisFire;
 private static readonly BepInEx.Logging.ManualLogSource Log=BepInEx.Logging.Logger.CreateLogSource("NMW Campfire");
 /// <summary>
 /// The flag is stored as 1 or 0 in the run's modded save under PluginGuid, so it survives until
 /// the next campfire of the same run.
 /// </summary>
 private static bool PendingSickness{get{return ModdedSaveManager.RunState.GetValueAsInt(
  Plugin.PluginGuid,SickKey)!=0;}set{ModdedSaveManager.RunState.SetValue(
  Plugin.PluginGuid,SickKey,value?1:0);}}
 private static bool PendingRecovery{get{return ModdedSaveManager.RunState.GetValueAsInt(
  Plugin.PluginGuid,RecoveryKey)!=0;}set{ModdedSaveManager.RunState.SetValue(
  Plugin.PluginGuid,RecoveryKey,value?1:0);}}
 /// <summary>
 /// Takes the dialogue id the sequence just loaded. On a sick fire the sequence is steered into its
 /// survivors-dead branch, and that intro is swapped for the SickFire line. On a recovery fire, the
 /// normal intro becomes RecoveredFire.
 /// </summary>
 internal static string SelectIntro(string vanilla){
  if(!PoisonCombat.Active||!InCampfire)return vanilla;
  if(vanilla=="StatBoostSurvivorsDead"&&SafeThisFire)return RefinementDialogue.LocalId("SickFire");
  if(vanilla=="StatBoostIntro"&&RecoveryThisFire)return RefinementDialogue.LocalId("RecoveredFire");
  return vanilla;
 }
 /// <summary>
 /// dead is the real survivorsDead value. Alive with sickness pending: SafeThisFire is true and the
 /// method returns true, so the fire plays as if the survivors were dead. Alive with only recovery
 /// pending: RecoveryThisFire is true and it returns false. Really dead: both pending flags are
 /// cleared. Sickness wins over recovery.
 /// </summary>
 internal static bool BeginEffectiveDead(bool dead){
  InCampfire=PoisonCombat.Active;
  SafeThisFire=InCampfire&&!dead&&PendingSickness;
  RecoveryThisFire=InCampfire&&!dead&&!SafeThisFire&&PendingRecovery;
  if(InCampfire&&dead){PendingSickness=false;PendingRecovery=false;}
  return EffectiveDead(dead);
 }
 /// <summary>
 /// Real death, which includes a death caused during this fire by RemoveEatenCard, clears both
 /// pending flags. A sick fire turns into a pending recovery, and a recovery fire clears the
 /// recovery. The per-fire flags are reset either way.
 /// </summary>
 internal static void FinishFire(){
  if(InCampfire&&PoisonCombat.Active){
   if(RunState.Run.survivorsDead){PendingSickness=false;PendingRecovery=false;}
   else if(SafeThisFire){PendingSickness=false;PendingRecovery=true;}
   else if(RecoveryThisFire)PendingRecovery=false;
  }
  InCampfire=SafeThisFire=RecoveryThisFire=false;
 }
 /// <summary>
 /// Used for every survivorsDead read after the first one, so later branches of the sequence agree
 /// with the first.
 /// </summary>
 internal static bool EffectiveDead(bool dead)
  {return dead||(PoisonCombat.Active&&InCampfire&&SafeThisFire);}
 /// <summary>
 /// Returns 2 for a card with (Trait)19, (Ability)4, Venomous or Stinging. It returns 1 for a card
 /// that only has Poisoned, and 0 otherwise, including for null.
 /// </summary>
 internal static int Effect(CardInfo card){
  if(card==null)return 0;
  if(card.HasTrait((Trait)19)||card.HasAbility((Ability)4)
   ||card.HasAbility(Venomous.Id)||card.HasAbility(Stinging.Id))return 2;
  return card.HasAbility(Poisoned.Id)?1:0;
 }
 /// <summary>
 /// Takes the place of the sequence's deck.RemoveCard(card) call. The rule is worked out before the
 /// card is removed. Rule 2 kills the survivors and clears both pending flags. Rule 1 schedules
 /// sickness only if the survivors are still alive. Outside Ascension it only removes the card.
 /// </summary>
 internal static void RemoveEatenCard(CardCollectionInfo deck,CardInfo card){
  bool active=PoisonCombat.Active;int rule=active?Effect(card):0;deck.RemoveCard(card);
  if(!active)return;
  if(rule==2){RunState.Run.survivorsDead=true;PendingSickness=false;PendingRecovery=false;}
  else if(rule==1&&!RunState.Run.survivorsDead)PendingSickness=true;
 }
 /// <summary>
 /// Each SeededRandom.Value result in the sequence passes through here and comes back unchanged.
 /// </summary>
 internal static float ForceTestRoll(float value){return value;}
 /// <summary>
 /// The expected counts are five survivorsDead reads, one RemoveCard, one roll and one
 /// SetMechanicLearned. A mismatch only logs a warning, and the rewritten code is still used.
 /// </summary>
 internal static void ReportPatch(int safety,int eaten,int roll,int finish){
  if(safety!=5||eaten!=1||roll!=1||finish!=1)Log.LogWarning("NMW campfire patch: unexpected instruction counts; check before testing");
 }
}

[HarmonyPatch]
internal static class PoisonCampfireSafetyPatch{
 /// <summary>
 /// StatBoostSequence is an iterator whose body runs in its enumerator's MoveNext, so that method
 /// is the one patched.
 /// </summary>
 static MethodBase TargetMethod(){
  return AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(CardStatBoostSequencer),"StatBoostSequence"));
 }
 /// <summary>
 /// A single pass over the code. Each matched instruction is yielded, then followed by a static
 /// call that consumes the value it pushed and pushes a replacement of the same type. This leaves
 /// the stack shape unchanged.
 /// </summary>
 static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions){
  var intro=AccessTools.Method(typeof(PoisonCampfire),nameof(PoisonCampfire.SelectIntro));
  var begin=AccessTools.Method(typeof(PoisonCampfire),nameof(PoisonCampfire.BeginEffectiveDead));
  var finish=AccessTools.Method(typeof(PoisonCampfire),nameof(PoisonCampfire.FinishFire));
  var safe=AccessTools.Method(typeof(PoisonCampfire),nameof(PoisonCampfire.EffectiveDead));
  var eaten=AccessTools.Method(typeof(PoisonCampfire),nameof(PoisonCampfire.RemoveEatenCard));
  var roll=AccessTools.Method(typeof(PoisonCampfire),nameof(PoisonCampfire.ForceTestRoll));
  var safetyCount=0;var eatenCount=0;var rollCount=0;var finishCount=0;
  foreach(var ins in instructions){
   // Any void RemoveCard(CardInfo) call on CardCollectionInfo or a subclass is redirected. The
   // stack already holds the collection and the card, which match RemoveEatenCard's two
   // parameters, so only the opcode and target change.
   if((ins.opcode==OpCodes.Call||ins.opcode==OpCodes.Callvirt)&&ins.operand is MethodInfo entryEatMethod
    &&entryEatMethod.Name==nameof(CardCollectionInfo.RemoveCard)&&entryEatMethod.DeclaringType!=null
    &&typeof(CardCollectionInfo).IsAssignableFrom(entryEatMethod.DeclaringType)
    &&entryEatMethod.ReturnType==typeof(void)){var eatParams=entryEatMethod.GetParameters();
     if(eatParams.Length==1&&eatParams[0].ParameterType==typeof(CardInfo)){ins.opcode=OpCodes.Call;ins.operand=eaten;++eatenCount;}}
   yield return ins;
   if(ins.opcode==OpCodes.Ldstr&&ins.operand is string stat&&(stat=="StatBoostSurvivorsDead"||stat=="StatBoostIntro"))
    yield return new CodeInstruction(OpCodes.Call,intro);
   // The first survivorsDead read in instruction order goes to BeginEffectiveDead, and every later
   // read goes to EffectiveDead. This relies on that first read being the one that runs first.
   if(ins.opcode==OpCodes.Ldfld&&ins.operand is FieldInfo field&&field.Name==nameof(RunState.survivorsDead)
    &&field.FieldType==typeof(bool)){++safetyCount;yield return new CodeInstruction(OpCodes.Call,safetyCount==1?begin:safe);}
   if((ins.opcode==OpCodes.Call||ins.opcode==OpCodes.Callvirt)&&ins.operand is MethodInfo rng
    &&rng.Name=="Value"&&rng.DeclaringType!=null&&rng.DeclaringType.Name=="SeededRandom"
    &&rng.ReturnType==typeof(float)){++rollCount;yield return new CodeInstruction(OpCodes.Call,roll);}
   // SetMechanicLearned leaves nothing on the stack, so FinishFire is called right after it with
   // no arguments.
   if((ins.opcode==OpCodes.Call||ins.opcode==OpCodes.Callvirt)&&ins.operand is MethodInfo learned
    &&learned.DeclaringType==typeof(ProgressionData)&&learned.Name=="SetMechanicLearned"
    &&learned.ReturnType==typeof(void)){++finishCount;yield return new CodeInstruction(OpCodes.Call,finish);}
  }
  // This runs only once the whole instruction sequence has been read, so the counts are final.
  PoisonCampfire.ReportPatch(safetyCount,eatenCount,rollCount,finishCount);
 }
}
/// <summary>
/// Poisoned has no triggers of its own. Its damage comes from PoisonTurnPatch, and Venomous is
/// likewise applied by VenomousDamagePatch.
/// </summary>
public sealed class Poisoned:AbilityBehaviour{
 public const string Description="At the end of the player's turn, this creature takes 1 damage.";
 public static Ability Id;public override Ability Ability=>Id;
}
public sealed class Venomous:AbilityBehaviour{
 public const string Description="Creatures damaged by this creature become Poisoned.";
 public static Ability Id;public override Ability Ability=>Id;
}
public sealed class Stinging:AbilityBehaviour{
 public const string Description="When this creature attacks, its target and adjacent creatures become Poisoned.";
 public static Ability Id;public override Ability Ability=>Id;
 /// <summary>
 /// The sigil reacts only when its own card is the attacker.
 /// </summary>
 public override bool RespondsToSlotTargetedForAttack(CardSlot slot,PlayableCard attacker)=>attacker==Card;
 public override IEnumerator OnSlotTargetedForAttack(CardSlot slot,PlayableCard attacker){
  yield return PreSuccessfulTriggerSequence();
  // The targeted slot and the slots beside it, all on the target's side.
  var side=Singleton<BoardManager>.Instance.GetSlots(slot.IsPlayerSlot);int at=side.IndexOf(slot);
  // Indices outside the row are skipped, and Poison ignores empty slots. For example, a target in
  // slot 0 poisons slots 0 and 1.
  for(int i=at-1;i<=at+1;i++)if(i>=0&&i<side.Count)PoisonCombat.Poison(side[i].Card);
 }
}

/// <summary>
/// Poison in battle, and the deck cards it sticks to. Each creature drawn from the run's deck is bound
/// to its deck card; a bound creature that is Poisoned when it dies or when the battle ends makes its
/// deck card carry Poisoned after the battle.
/// </summary>
internal static class PoisonCombat{
 /// <summary>
 /// True only on an Ascension save. In this code only the campfire rules check it, and the battle
 /// poison runs on any save.
 /// </summary>
 internal static bool Active=>SaveManager.SaveFile!=null&&SaveFile.IsAscension;
 /// <summary>
 /// Bound maps each live creature to its deck card. Pending is a set, so a deck card is queued once
 /// however many of its creatures were poisoned.
 /// </summary>
 private static readonly Dictionary<PlayableCard,CardInfo> Bound=new();private static readonly HashSet<CardInfo> Pending=new();
 /// <summary>Poisoned is a battle mod, given once however often the creature is poisoned.</summary>
 internal static void Poison(PlayableCard card){
  if(card!=null&&!card.Dead&&!card.HasAbility(Poisoned.Id))card.AddTemporaryMod(new CardModificationInfo(Poisoned.Id));
 }
 /// <summary>
 /// Called at battle setup and after each commit, so no binding carries over from one battle to the
 /// next.
 /// </summary>
 internal static void Reset(){Bound.Clear();Pending.Clear();}
 internal static void Bind(PlayableCard card,CardInfo deckCard){Bound[card]=deckCard;}
 /// <summary>
 /// Unbound or unpoisoned creatures are ignored.
 /// </summary>
 internal static void Keep(PlayableCard card){if(card.HasAbility(Poisoned.Id)&&Bound.TryGetValue(card,out var deckCard))Pending.Add(deckCard);}
 /// <summary>
 /// Creatures still on the board are queued first, then each queued deck card without Poisoned
 /// gains a permanent mod, and finally both maps are cleared.
 /// </summary>
 internal static void Commit(){
  foreach(var card in Singleton<BoardManager>.Instance.AllCards())Keep(card);
  foreach(var deckCard in Pending)if(!deckCard.HasAbility(Poisoned.Id))deckCard.mods.Add(new CardModificationInfo(Poisoned.Id));
  Reset();
 }
}

/// <summary>
/// When the player's turn is over, each Poisoned creature on the board takes 1 damage. The turn is a
/// coroutine, so the damage is chained after it.
/// </summary>
[HarmonyPatch(typeof(TurnManager),nameof(TurnManager.PlayerTurn))]
internal static class PoisonTurnPatch{
 /// <summary>
 /// The returned coroutine is replaced with one that runs the original turn first.
 /// </summary>
 static void Postfix(ref IEnumerator __result){__result=Turn(__result);}
 static IEnumerator Turn(IEnumerator turn){
  yield return turn;
  // The board is read only after the turn finishes, and creatures take their damage one after
  // another. The null attacker means a poison tick never spreads Venomous.
  foreach(var card in Singleton<BoardManager>.Instance.AllCards())if(!card.Dead&&card.HasAbility(Poisoned.Id))yield return card.TakeDamage(1,null);
 }
}
[HarmonyPatch(typeof(PlayableCard),nameof(PlayableCard.TakeDamage))]
internal static class VenomousDamagePatch{
 /// <summary>
 /// The original damage coroutine is wrapped, so poison is applied after the damage has finished.
 /// </summary>
 static void Postfix(PlayableCard __instance,PlayableCard attacker,ref IEnumerator __result){__result=Damage(__result,__instance,attacker);}
 // Poison skips a creature that the damage killed.
 static IEnumerator Damage(IEnumerator damage,PlayableCard card,PlayableCard attacker){
  yield return damage;
  if(attacker!=null&&attacker.HasAbility(Venomous.Id))PoisonCombat.Poison(card);
 }
}
[HarmonyPatch(typeof(TurnManager),nameof(TurnManager.SetupPhase))]
internal static class PoisonBattleStartPatch{static void Prefix(){PoisonCombat.Reset();}}
/// <summary>
/// Only a card of the run's deck is bound: a copy or an opponent's creature comes from no deck card.
/// </summary>
[HarmonyPatch(typeof(CardSpawner),nameof(CardSpawner.SpawnPlayableCard))]
internal static class PoisonBindPatch{
 /// <summary>
 /// Only a spawn whose CardInfo is one of the deck's own entries is bound.
 /// </summary>
 static void Postfix(CardInfo info,PlayableCard __result){if(RunState.Run.playerDeck.Cards.Contains(info))PoisonCombat.Bind(__result,info);}
}
/// <summary>
/// A transform drops the creature's battle mods, so a Poisoned creature is poisoned again as its new
/// self, and stays bound to its deck card.
/// </summary>
[HarmonyPatch(typeof(PlayableCard),nameof(PlayableCard.TransformIntoCard))]
internal static class PoisonTransformPatch{
 /// <summary>
 /// Records whether the creature was Poisoned before the transform, so the postfix can re-apply it
 /// to the creature's new self.
 /// </summary>
 static void Prefix(PlayableCard __instance,out bool __state){__state=__instance.HasAbility(Poisoned.Id);}
 static void Postfix(PlayableCard __instance,bool __state){if(__state)PoisonCombat.Poison(__instance);}
}
[HarmonyPatch(typeof(PlayableCard),nameof(PlayableCard.Die))]
internal static class PoisonDeathPatch{
 // Kept before the creature leaves the board, since the battle's end only sees creatures still on it.
 static void Prefix(PlayableCard __instance){if(!__instance.Dead)PoisonCombat.Keep(__instance);}
}
[HarmonyPatch(typeof(TurnManager),nameof(TurnManager.CleanupPhase))]
internal static class PoisonCommitPatch{static void Prefix(){PoisonCombat.Commit();}}
}
