/*
 * Adds aquatic-tribe content to Inscryption through InscryptionAPI and Harmony: several card
 * sigils, a totem top built from OBJ/MTL model files, and a tribe whose reward card back has the
 * tribe icon drawn onto it. Combat goes through SubmergedCombatPatch, whose prefix lets
 * Breakwater.TryRedirect swap the defending slot and whose postfix wraps the attack coroutine to
 * apply Stalk and Ambush. Omen marks the opponent with OmenQueuePatch.Arm, and the next
 * opponent-turn PlayCardsInQueue consumes that mark. Lure and Omen play their intro lines through
 * RefinementDialogue.Discover, which needs RefinementDialogue.Register to have added those events
 * first.
 */
using DiskCardGame;
using HarmonyLib;
using InscryptionAPI.Card;
using InscryptionAPI.Totems;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using InscryptionAPI.Helpers;
using InscryptionAPI.Saves;
using InscryptionAPI.Triggers;
using UnityEngine;

namespace NeedMoreWater.Compat;

/// <summary>
/// Carries no behaviour of its own: SubmergedCombatPatch.Attack checks HasAbility(Ambush.Id) on a
/// submerged target and deals the 1 damage.
/// </summary>
public sealed class Ambush : AbilityBehaviour
{
    public const string Description = "While submerged, this creature deals 1 damage to non-Airborne creatures that strike over it.";
    /// <summary>
    /// The value that Ability reports and that other code tests with HasAbility(Id).
    /// </summary>
    public static Ability Id;
    public override Ability Ability => Id;
}

/// <summary>
/// Gives a passive health bonus that the health-buff interface asks for one target card at a time.
/// </summary>
public sealed class Communion : AbilityBehaviour, IPassiveHealthBuff
{
    public const string Description = "Other friendly creatures that share a tribe with [creature] gain 1 Health.";
    public static Ability Id;
    public override Ability Ability => Id;

    public int GetPassiveHealthBuff(PlayableCard target)
    {
        // Yields no bonus unless both cards are alive, on the board and on the same side, and the
        // target is not this card itself.
        if (Card == null || target == null || target == Card || Card.Dead || target.Dead ||
            !Card.OnBoard || !target.OnBoard || Card.OpponentCard != target.OpponentCard)
            return 0;
        var a = Card.Info.tribes;
        var b = target.Info.tribes;
        if (a == null || b == null) return 0;
        // One shared tribe is enough, and more shared tribes still give only 1. For example,
        // tribes [Reptile, Aquatic] against [Aquatic] gives 1.
        foreach (var tribe in a)
            if (b.Contains(tribe)) return 1;
        return 0;
    }
}

/// <summary>
/// Builds a totem top by cloning the API's default top, hiding its own renderers and mounting the
/// loaded tentacle mesh, sized to the template's measured height.
/// </summary>
internal static class AquaticTotem
{
    /// <summary>
    /// An inactive parent kept across scene loads, so the cloned top survives as a template without
    /// being shown. It is destroyed if registration fails.
    /// </summary>
    private static GameObject storage;
    /// <summary>
    /// Tentacle height is 1.3 times the template height, and its base sits 5% of that height below
    /// the template's bottom. For a template 2 units tall, that gives scale 2.6 and the base at
    /// min.y - 0.1.
    /// </summary>
    private const float SizeMultiplier = 1.3f;
    private const float MountingInset = 0.05f;

    public static void Register(Tribe tribe, string root, ManualLogSource log)
    {
        try
        {
            // The default top may not be built yet, so its non-public initializer is found by
            // reflection and invoked as a static method.
            if (TotemManager.DefaultTotemTop is null)
            {
                var initialize = AccessTools.Method(typeof(TotemManager), "InitializeDefaultTotemTop");
                if (initialize == null)
                    throw new MissingMethodException("TotemManager.InitializeDefaultTotemTop");
                initialize.Invoke(null, null);
            }
            var template = TotemManager.DefaultTotemTop?.Prefab;
            if (template == null)
                throw new InvalidOperationException("API custom top template unavailable");

            LoadModel(Path.Combine(root, "Totems"), out var mesh, out var materials);
            storage = new GameObject("NMW_Totem_Template_Storage");
            // Deactivated first so the clone made under it stays inactive in the hierarchy, even
            // though the clone itself is set active.
            storage.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(storage);
            var top = UnityEngine.Object.Instantiate(template, storage.transform, false);
            top.name = "NMW_Aquatic_Tentacle_Top";
            top.transform.localPosition = Vector3.zero;
            top.SetActive(true);
            // Gathered before the tentacle is added, so only the template's own renderers are
            // disabled later and the tentacle's renderer stays on.
            var renderers = top.GetComponentsInChildren<Renderer>(true);

            // Bounds are measured in the top's local space from the eight transformed corners of
            // every child mesh. The first corner seeds the box, so the origin is not wrongly
            // included.
            var bounds = default(Bounds);
            bool measured = false;
            foreach (var filter in top.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null) continue;
                var local = filter.sharedMesh.bounds;
                for (int corner = 0; corner < 8; corner++)
                {
                    // The three low bits of corner pick the sign on each axis. For example, corner
                    // 5 (binary 101) gives (+1, -1, +1).
                    var offset = new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1);
                    var point = top.transform.InverseTransformPoint(filter.transform.TransformPoint(local.center + Vector3.Scale(local.extents, offset)));
                    if (!measured)
                    {
                        bounds = new Bounds(point, Vector3.zero);
                        measured = true;
                    }
                    else bounds.Encapsulate(point);
                }
            }
            if (!measured || bounds.size.y < 0.001f)
                throw new InvalidOperationException("Unable to measure API top template");

            var tentacle = new GameObject("NMW_Tentacle_V3");
            tentacle.transform.SetParent(top.transform, false);
            float scale = bounds.size.y * SizeMultiplier;
            // Centred on the template horizontally. Since LoadModel normalises the mesh to unit
            // height with its base at y 0, scaling by scale makes its height exactly 1.3 times the
            // template's.
            tentacle.transform.localPosition = new Vector3(bounds.center.x, bounds.min.y - bounds.size.y * MountingInset, bounds.center.z);
            tentacle.transform.localScale = Vector3.one * scale;
            tentacle.layer = top.layer;
            tentacle.AddComponent<MeshFilter>().sharedMesh = mesh;
            tentacle.AddComponent<MeshRenderer>().sharedMaterials = materials;
            foreach (var renderer in renderers) renderer.enabled = false;

            // A box collider is added only when the top has no collider anywhere. If the only
            // colliders sit on children, none is resized.
            var collider = top.GetComponent<BoxCollider>();
            if (collider == null && top.GetComponentsInChildren<Collider>(true).Length == 0)
                collider = top.AddComponent<BoxCollider>();
            if (collider != null)
            {
                // The mesh bounds are local to the tentacle, so they are scaled and offset by its
                // position. This holds because the tentacle has no rotation.
                collider.center = tentacle.transform.localPosition + mesh.bounds.center * scale;
                collider.size = mesh.bounds.size * scale;
            }

            // A null result from the API is treated as a failure, which goes through the same
            // cleanup as any other exception.
            if (TotemManager.NewTopPiece<CustomIconTotemTopPiece>("AquaticTentacle", Plugin.PluginGuid, tribe, top) is null)
                throw new InvalidOperationException("API declined to register AquaticTentacle");

            log.LogInfo("NMW totem registered: tribe=" + tribe +
                ", vertices=" + mesh.vertexCount +
                ", templateHeight=" + bounds.size.y +
                ", visualScale=" + scale +
                ", mountingInset=" + (bounds.size.y * MountingInset) +
                ", localPosition=" + tentacle.transform.localPosition.ToString("F4") +
                ", prefab=" + top.name);
        }
        catch (Exception exception)
        {
            // Exceptions are logged and not passed on to the caller; the partly built template is
            // removed.
            if (storage != null) UnityEngine.Object.Destroy(storage);
            log.LogError("NMW totem registration failed (stock API fallback remains): " + exception);
        }
    }

    /// <summary>
    /// Parses with the invariant culture so "0.5" reads as one half even under a locale that uses
    /// comma decimals.
    /// </summary>
    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>
    /// A minimal reader for the tentacle's MTL and OBJ files. It keeps only diffuse colours, vertex
    /// positions and faces grouped by material.
    /// </summary>
    private static void LoadModel(string folder, out Mesh mesh, out Material[] materials)
    {
        var colors = new Dictionary<string, Color>();
        string current = null;
        foreach (var line in File.ReadAllLines(Path.Combine(folder, "Totem_Tentaculo.mtl")))
        {
            // A null separator splits on any whitespace, and empty entries from repeated spaces
            // are dropped.
            var parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) continue;
            // Each Kd line sets the diffuse colour of the most recent newmtl, with alpha forced to
            // 1.
            if (parts[0] == "newmtl") current = parts[1];
            else if (parts[0] == "Kd" && current != null)
                colors[current] = new Color(F(parts[1]), F(parts[2]), F(parts[3]), 1f);
        }

        var positions = new List<Vector3>();
        // Every face corner gets its own vertex, with nothing shared between faces, so
        // RecalculateNormals produces flat per-face shading.
        var vertices = new List<Vector3>();
        var triangles = new Dictionary<string, List<int>>();
        // Materials are kept in first-use order, which fixes both the submesh index and the
        // material array index so the two line up.
        var order = new List<string>();
        foreach (var line in File.ReadAllLines(Path.Combine(folder, "Totem_Tentaculo.obj")))
        {
            var parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) continue;
            if (parts[0] == "v")
            {
                // The file's (x, y, z) becomes (x, z, -y), making the file's z axis the height.
                positions.Add(new Vector3(F(parts[1]), F(parts[3]), -F(parts[2])));
            }
            else if (parts[0] == "usemtl")
            {
                current = parts[1];
                if (!triangles.ContainsKey(current))
                {
                    triangles.Add(current, new List<int>());
                    order.Add(current);
                }
            }
            else if (parts[0] == "f")
            {
                int start = vertices.Count;
                for (int i = 1; i < parts.Length; i++)
                    vertices.Add(positions[int.Parse(parts[i].Split('/')[0]) - 1]);
                // Fan triangulation from the first corner. For "f 1 2 3 4" this gives triangles
                // (s, s+1, s+2) and (s, s+2, s+3).
                for (int i = 1; i < parts.Length - 2; i++)
                {
                    triangles[current].Add(start);
                    triangles[current].Add(start + i);
                    triangles[current].Add(start + i + 1);
                }
            }
        }

        // Normalises the model to unit height with its lowest point at y 0, dividing x and z too
        // to keep proportions. For y from 2 to 6, each vertex becomes (v - (0, 2, 0)) / 4.
        float min = vertices.Min(v => v.y);
        float max = vertices.Max(v => v.y);
        for (int i = 0; i < vertices.Count; i++)
            vertices[i] = (vertices[i] - new Vector3(0f, min, 0f)) / (max - min);

        mesh = new Mesh { name = "NMW Tentacle V3" };
        mesh.SetVertices(vertices);
        mesh.subMeshCount = order.Count;
        for (int i = 0; i < order.Count; i++)
            mesh.SetTriangles(triangles[order[i]], i);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();

        // Tries the built-in shaders in order and uses the first one found.
        var shader = Shader.Find("Standard") ?? Shader.Find("Diffuse") ?? Shader.Find("Legacy Shaders/Diffuse");
        if (shader == null)
            throw new InvalidOperationException("No lit shader available");
        materials = order.Select(name =>
        {
            var material = new Material(shader) { name = "NMW " + name };
            // A material named in the OBJ but missing from the MTL makes this lookup throw, and
            // Register's catch turns that into a failed registration.
            material.color = colors[name];
            // Gives a mostly matte, non-metallic look, but only on shaders that expose these
            // properties.
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0.08f);
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0f);
            return material;
        }).ToArray();
    }
}

/// <summary>
/// Registers the Aquatic tribe, using a reward card back made from the API's empty card back with
/// the tribe icon drawn into its centre.
/// </summary>
internal static class AquaticTribalChoice
{
    internal static Tribe Register(string root, ManualLogSource log)
    {
        // Loaded outside the try block, so a failure here reaches the caller instead of falling
        // back.
        var icon = TextureHelper.GetImageAsTexture(Path.Combine(root, "Tribes", "aquatic_tribe.png"), FilterMode.Point);
        Texture2D cardBack = null;
        try
        {
            var template = TextureHelper.GetImageAsTexture("empty_rewardCardBack.png", typeof(TribeManager).Assembly, FilterMode.Point);
            if (template == null)
                throw new InvalidOperationException("API reward cardback unavailable");

            var source = icon.GetPixels();
            // Finds the bounding box of pixels with alpha above 0.01. It starts inverted, so an
            // icon with no visible pixels stays inverted and is rejected below.
            int minX = icon.width, maxX = -1, minY = icon.height, maxY = -1;
            for (int y = 0; y < icon.height; y++)
            {
                for (int x = 0; x < icon.width; x++)
                {
                    if (source[y * icon.width + x].a > 0.01f)
                    {
                        minX = Math.Min(minX, x);
                        maxX = Math.Max(maxX, x);
                        minY = Math.Min(minY, y);
                        maxY = Math.Max(maxY, y);
                    }
                }
            }
            if (maxX < minX || maxY < minY)
                throw new InvalidOperationException("Empty tribal icon");

            int inkWidth = maxX - minX + 1;
            int inkHeight = maxY - minY + 1;
            int width = template.width;
            int height = template.height;
            // Scales the ink to fit 68% of the width and 64% of the height, keeping its aspect
            // ratio. For a 100x150 back and 40x20 ink, fit is min(1.7, 4.8) = 1.7, so the ink
            // draws at 68x34 with left 16 and bottom 58.
            float fit = Mathf.Min(width * 0.68f / inkWidth, height * 0.64f / inkHeight);
            int drawWidth = Math.Max(1, Mathf.RoundToInt(inkWidth * fit));
            int drawHeight = Math.Max(1, Mathf.RoundToInt(inkHeight * fit));
            int left = (width - drawWidth) / 2;
            int bottom = (height - drawHeight) / 2;
            var pixels = template.GetPixels();
            for (int y = 0; y < drawHeight; y++)
            {
                for (int x = 0; x < drawWidth; x++)
                {
                    // Nearest-neighbour sampling at pixel centres, clamped to the ink box. For
                    // example, with inkWidth 40 and drawWidth 68, x = 67 maps to 39.
                    int sourceX = minX + Math.Min(inkWidth - 1, (int)((x + 0.5f) * inkWidth / drawWidth));
                    int sourceY = minY + Math.Min(inkHeight - 1, (int)((y + 0.5f) * inkHeight / drawHeight));
                    var ink = source[sourceY * icon.width + sourceX];
                    int index = (bottom + y) * width + left + x;
                    // Blends by the ink's alpha scaled to 90%, so some of the card back still
                    // shows through even solid ink.
                    pixels[index] = Color.Lerp(pixels[index], ink, ink.a * 0.9f);
                }
            }

            cardBack = new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                name = "NMW Aquatic reward cardback",
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp
            };
            cardBack.SetPixels(pixels);
            cardBack.Apply();
            log.LogInfo("NMW tribal cardback: " + width + "x" + height + ", ink=" + drawWidth + "x" + drawHeight);
        }
        catch (Exception exception)
        {
            log.LogWarning("NMW tribal cardback composition failed; using API fallback: " + exception);
            // A null card back is passed on, so the tribe is still registered.
            cardBack = null;
        }
        return TribeManager.Add(Plugin.PluginGuid, "Aquatic", icon, true, cardBack);
    }
}

public sealed class Breakwater : AbilityBehaviour
{
    public const string Description = "Once per turn, this creature intercepts the first non-Airborne attack that would pass over a friendly submerged creature.";
    public static Ability Id;
    public override Ability Ability => Id;

    /// <summary>
    /// Records the turn each guard last intercepted. The table's weak keys let an entry go when its
    /// card does.
    /// </summary>
    private static readonly ConditionalWeakTable<PlayableCard, Usage> Used = new();

    private sealed class Usage
    {
        /// <summary>
        /// Starts at int.MinValue so it never matches a real turn before the first interception.
        /// </summary>
        public int Turn = int.MinValue;
    }

    /// <summary>
    /// Returns true and replaces destination with a guard's slot when the attack is taken over.
    /// </summary>
    internal static bool TryRedirect(CardSlot source, ref CardSlot destination)
    {
        if (source == null || destination == null) return false;
        var attacker = source.Card;
        var defender = destination.Card;
        // Only an attack from a living attacker with positive power, aimed at a face-down Submerge
        // card on the other side, can be taken over. Flying and Stalk attackers are excluded.
        if (attacker == null || attacker.Dead || attacker.Attack <= 0 || defender == null || defender.Dead ||
            !defender.FaceDown || !defender.HasAbility(Ability.Submerge) || attacker.OpponentCard == defender.OpponentCard ||
            attacker.HasAbility(Ability.Flying) || attacker.HasAbility(Stalk.Id))
            return false;

        var turns = Singleton<TurnManager>.Instance;
        var board = Singleton<BoardManager>.Instance;
        if (turns == null || board == null) return false;
        int turn = turns.TurnNumber;
        // Scans the defender's own side in slot order, and the first eligible guard wins. A
        // face-down guard is skipped, so a submerged Breakwater does not intercept.
        foreach (var slot in board.GetSlots(!defender.OpponentCard))
        {
            var guard = slot.Card;
            if (guard == null || guard == defender || guard.Dead || guard.FaceDown ||
                guard.OpponentCard != defender.OpponentCard || !guard.HasAbility(Id))
                continue;
            var usage = Used.GetValue(guard, _ => new Usage());
            // A guard that already intercepted on this turn number is passed over in favour of the
            // next one.
            if (usage.Turn == turn) continue;
            usage.Turn = turn;
            destination = slot;
            return true;
        }
        return false;
    }
}

public sealed class Lure : AbilityBehaviour
{
    public const string Description = "When [creature] is played, it dies and moves the opposing creature into its former slot.";
    public static Ability Id;
    public override Ability Ability => Id;

    /// <summary>
    /// Fires when the card is resolved onto the board.
    /// </summary>
    public override bool RespondsToResolveOnBoard() => Card != null && Card.OnBoard && !Card.Dead;

    public override IEnumerator OnResolveOnBoard()
    {
        // The slot and opposing card are captured before dying, because afterwards the card has no
        // slot to read from.
        var destination = Card.Slot;
        if (destination == null) yield break;
        var opposing = destination.opposingSlot;
        var target = opposing != null ? opposing.Card : null;
        bool opponentOwner = Card.OpponentCard;
        yield return PreSuccessfulTriggerSequence();
        // Checked again because the trigger sequence yields and the card may have died in the
        // meantime.
        if (Card == null || Card.Dead) yield break;
        yield return Card.Die(false, null, true);
        // Stops if the slot has been refilled, or if the target has died, moved or already belongs
        // to the Lure's side.
        if (destination == null || destination.Card != null || target == null || target.Dead ||
            opposing == null || opposing.Card != target || target.OpponentCard == opponentOwner)
            yield break;

        // Switches ownership and turns the card 180 degrees about z so it faces its new owner.
        target.SetIsOpponentCard(opponentOwner);
        target.transform.eulerAngles += new Vector3(0f, 0f, opponentOwner ? 180f : -180f);
        yield return Singleton<BoardManager>.Instance.AssignCardToSlot(target, destination, 0.15f, null, true);
        // A submerged target is turned face up once moved.
        if (target != null && !target.Dead && target.FaceDown)
        {
            target.SetFaceDown(false, false);
            target.UpdateFaceUpOnBoardEffects();
        }
        yield return RefinementDialogue.Discover("Lure");
    }
}

public sealed class Omen : AbilityBehaviour
{
    public const string Description = "When [creature] is played, opposing queued creatures do not advance during the next opponent turn.";
    public static Ability Id;
    public override Ability Ability => Id;

    /// <summary>
    /// Only the player's card, and only during an Ascension run, arms the skip.
    /// </summary>
    public override bool RespondsToResolveOnBoard()
    {
        var turns = Singleton<TurnManager>.Instance;
        return Card != null && Card.OnBoard && !Card.Dead && !Card.OpponentCard &&
            turns != null && turns.Opponent != null && !turns.GameEnding &&
            SaveManager.SaveFile != null && SaveFile.IsAscension;
    }

    public override IEnumerator OnResolveOnBoard()
    {
        var turns = Singleton<TurnManager>.Instance;
        if (turns == null || turns.Opponent == null || Card == null || Card.OpponentCard) yield break;
        OmenQueuePatch.Arm(turns.Opponent);
        yield return PreSuccessfulTriggerSequence();
        yield return RefinementDialogue.Discover("Omen");
    }
}

[HarmonyPatch(typeof(Opponent), "PlayCardsInQueue")]
internal static class OmenQueuePatch
{
    /// <summary>
    /// Having an entry is the flag, so Pending needs no fields. Arming twice still skips only one
    /// queue advance.
    /// </summary>
    private static readonly ConditionalWeakTable<Opponent, Pending> Armed = new();

    private sealed class Pending
    {
    }

    internal static void Arm(Opponent opponent)
    {
        Armed.GetValue(opponent, _ => new Pending());
    }

    /// <summary>
    /// Replaces the original only on the opponent's turn outside setup. Remove both checks for the
    /// mark and consumes it, so a mark set earlier waits for the first matching call.
    /// </summary>
    private static bool Prefix(Opponent __instance, ref IEnumerator __result)
    {
        var turns = Singleton<TurnManager>.Instance;
        if (turns == null || turns.Opponent != __instance || turns.IsPlayerTurn || turns.IsSetupPhase ||
            SaveManager.SaveFile == null || !SaveFile.IsAscension || !Armed.Remove(__instance))
            return true;
        // Returning false skips the original method, and the empty coroutine leaves queued cards
        // where they are.
        __result = Empty();
        return false;
    }

    private static IEnumerator Empty()
    {
        yield break;
    }
}

/// <summary>
/// Has no behaviour of its own: Breakwater ignores Stalk attackers, and SubmergedCombatPatch.Attack
/// lets them hit submerged cards.
/// </summary>
public sealed class Stalk : AbilityBehaviour
{
    public const string Description = "A card bearing this sigil can strike submerged creatures.";
    public static Ability Id;
    public override Ability Ability => Id;
}

public sealed class Shoal : AbilityBehaviour
{
    public const string Description = "When [creature] kills another creature in combat, a copy of itself is created in your hand, or in an empty queue slot if it belongs to your opponent.";
    public static Ability Id;
    public override Ability Ability => Id;

    /// <summary>
    /// Responds only when this card is the one that killed in combat.
    /// </summary>
    public override bool RespondsToOtherCardDie(PlayableCard card, CardSlot deathSlot, bool fromCombat, PlayableCard killer) =>
        fromCombat && killer == Card;

    public override IEnumerator OnOtherCardDie(PlayableCard card, CardSlot deathSlot, bool fromCombat, PlayableCard killer)
    {
        yield return PreSuccessfulTriggerSequence();
        if (!Card.OpponentCard)
        {
            // The copy is spawned from this card's CardInfo.
            yield return Singleton<PlayerHand>.Instance.AddCardToHand(CardSpawner.SpawnPlayableCard(Card.Info));
            yield break;
        }
        // The opponent's copy takes the first slot with nothing queued for it. With every queue slot
        // taken, no copy is made.
        var opponent = Singleton<TurnManager>.Instance.Opponent;
        var slot = Singleton<BoardManager>.Instance.GetSlots(false).FirstOrDefault(s => !opponent.Queue.Exists(q => q.QueuedSlot == s));
        if (slot != null) yield return opponent.QueueCard(Card.Info, slot);
    }
}

/// <summary>
/// The game's attack passes over a submerged creature and hits its owner. Breakwater may take the
/// attack first, a Stalk attacker strikes the submerged creature instead, and an Ambush creature
/// hits back at whatever passed over it.
/// </summary>
[HarmonyPatch(typeof(CombatPhaseManager), nameof(CombatPhaseManager.SlotAttackSlot))]
internal static class SubmergedCombatPatch
{
    private static void Prefix(CardSlot attackingSlot, ref CardSlot opposingSlot) => Breakwater.TryRedirect(attackingSlot, ref opposingSlot);

    /// <summary>
    /// The cards are read when the postfix runs, before the wrapped coroutine is enumerated.
    /// </summary>
    private static void Postfix(CardSlot attackingSlot, CardSlot opposingSlot, ref IEnumerator __result) =>
        __result = Attack(__result, attackingSlot.Card, opposingSlot.Card);

    private static IEnumerator Attack(IEnumerator attack, PlayableCard attacker, PlayableCard target)
    {
        // True only when a non-Flying attack goes over a face-down Submerge card. After a
        // Breakwater redirect the target is the face-up guard, so this is false.
        bool over = attacker != null && target != null && target.FaceDown && target.HasAbility(Ability.Submerge) &&
            !attacker.HasAbility(Ability.Flying);
        // Stalk replaces the whole attack with direct damage equal to its power, and the original
        // coroutine is never run.
        if (over && attacker.HasAbility(Stalk.Id))
        {
            yield return target.TakeDamage(attacker.Attack, attacker);
            yield break;
        }
        yield return attack;
        // Ambush hits back for 1, with the submerged card as the source, after the attack finishes
        // and only if the attacker survived.
        if (over && !attacker.Dead && target.HasAbility(Ambush.Id))
            yield return attacker.TakeDamage(1, target);
    }
}

/// <summary>
/// The plug-in's own dialogue events: the campfire's sick and recovered intros, and the first sight of
/// Lure and Omen.
/// </summary>
internal static class RefinementDialogue
{
    /// <summary>
    /// Keys are short names, and LocalId turns each into the registered event id.
    /// </summary>
    private static readonly Dictionary<string, string[]> Lines = new()
    {
        ["SickFire"] = new[] { "The survivors huddle by the fire, pale and shaking.", "Whatever they ate has not agreed with them." },
        ["RecoveredFire"] = new[] { "The survivors have recovered from their sickness.", "They look hungry again." },
        ["Lure"] = new[] { "A light sways in the dark water...", "and draws its prey close." },
        ["Omen"] = new[] { "An ill omen rises from the depths.", "The creatures waiting across the board hold still." }
    };

    internal static string LocalId(string name) => "NMW_" + name;

    /// <summary>
    /// Must run before Discover, which plays these events by id.
    /// </summary>
    internal static void Register()
    {
        foreach (var entry in Lines)
            DialogueDataUtil.Events.Add(new DialogueEvent { id = LocalId(entry.Key), mainLines = entry.Value.ToList() });
    }

    /// <summary>
    /// An event plays the first time in a run only. The run's modded save data remembers it, as it
    /// does the campfire's flags.
    /// </summary>
    internal static IEnumerator Discover(string name)
    {
        // For example, "Lure" is stored as "DiscoveredLure" under the plug-in's guid. The flag is
        // set before the dialogue plays.
        string key = "Discovered" + name;
        if (ModdedSaveManager.RunState.GetValueAsInt(Plugin.PluginGuid, key) != 0) yield break;
        ModdedSaveManager.RunState.SetValue(Plugin.PluginGuid, key, 1);
        yield return Singleton<TextDisplayer>.Instance.PlayDialogueEvent(LocalId(name));
    }
}
