/*
 * Checks what the plugin registers at load: its rulebook sigils, the Aquatic tribe and its
 * composed card back, the tentacle totem top, the card and ability list patches, and Spanish
 * texts. Two tests point the registration methods at a temporary folder with a broken asset. They
 * expect the failure to be logged and nothing half-built to be registered. The sync tests call
 * each sync twice to show that a repeat adds nothing.
 */
using System.IO;
using System.Linq;
using BepInEx.Logging;
using DiskCardGame;
using InscryptionAPI.Card;
using InscryptionAPI.Guid;
using InscryptionAPI.Helpers;
using InscryptionAPI.Totems;
using NeedMoreWater.Compat;
using UnityEngine;
using Xunit;

namespace Tests;

public class RegistrationTests : GameTest
{
    /// <summary>
    /// Finds the Aquatic tribe among the API's new tribes; First throws if it was never registered.
    /// </summary>
    private static Tribe Aquatic => TribeManager.NewTribes.First(t => t.name == "Aquatic").tribe;

    [Fact]
    public void PluginLoadsAndRegistersItsSigils()
    {
        // The load log must hold both startup lines and no warning or error entries.
        Assert.Contains("NeedMoreWater compatibility/localisation layer loaded.", LoadLog);
        Assert.Contains("NeedMoreWater 1.1.0 loaded.", LoadLog);
        Assert.DoesNotContain("[Warning", LoadLog);
        Assert.DoesNotContain("[Error", LoadLog);
        var sigils = new[] { "Communion", "Lure", "Stalk", "Ambush", "Breakwater", "Omen", "Poisoned", "Venomous", "Stinging", "Shoal" };
        Assert.All(sigils, name => Assert.Contains(AbilitiesUtil.AllData,
            i => i.rulebookName == name && i.metaCategories.Contains(AbilityMetaCategory.Part1Rulebook)));
        // Single also proves that only one ability is registered under the rulebook name Shoal,
        // and it must be the one Shoal.Id names.
        Assert.Equal(Shoal.Id, AbilitiesUtil.AllData.Single(i => i.rulebookName == "Shoal").ability);
    }

    [Fact]
    public void AquaticCardBackCarriesTheIconInk()
    {
        var blank = TextureHelper.GetImageAsTexture("empty_rewardCardBack.png", typeof(TribeManager).Assembly).GetPixels();
        var back = TribeManager.NewTribes.First(t => t.name == "Aquatic").cardback.GetPixels();
        // One pixel must differ from the blank reward back, showing the icon ink was drawn in,
        // while pixel 0 must stay as in the blank.
        Assert.NotEqual(blank[95 * 125 + 62], back[95 * 125 + 62]);
        Assert.Equal(blank[0], back[0]);
    }

    [Fact]
    public void IconWithoutInkLeavesNoCardBack()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(root, "Tribes"));
        // A sigil image stands in as the tribe icon. Composition must then fail with a warning,
        // and the tribe registered last must have a null card back.
        File.Copy(Path.Combine(Folder, "Sigils", "omen_sig.png"), Path.Combine(root, "Tribes", "aquatic_tribe.png"));
        var log = Capture(() => AquaticTribalChoice.Register(root, new ManualLogSource("Test")));
        Assert.Contains("[Warning : Test] NMW tribal cardback composition failed", log);
        Assert.Null(TribeManager.NewTribes.Last().cardback);
    }

    [Fact]
    public void TotemTopIsTheTentacleOnTheDefaultTop()
    {
        var top = TotemManager.NewTotemTops.Single(t => t.Name == "AquaticTentacle");
        Assert.Equal(Aquatic, top.TribeType);
        // The prefab's own renderer is hidden. Exactly one child renderer is left enabled, the
        // tentacle, scaled to 2.6 on y to three places and carrying two materials.
        Assert.False(top.Prefab.GetComponent<MeshRenderer>().enabled);
        var tentacle = top.Prefab.GetComponentsInChildren<MeshRenderer>(true).Single(r => r.enabled);
        Assert.Equal(2.6f, tentacle.transform.localScale.y, 3);
        Assert.Equal(2, tentacle.sharedMaterials.Length);
    }

    [Fact]
    public void ModelWithoutColourRegistersNothing()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(root, "Totems"));
        File.Copy(Path.Combine(Folder, "Totems", "Totem_Tentaculo.obj"), Path.Combine(root, "Totems", "Totem_Tentaculo.obj"));
        // The material file gives Tip no Kd colour line, so registration must log an error and
        // leave the totem top count unchanged.
        File.WriteAllText(Path.Combine(root, "Totems", "Totem_Tentaculo.mtl"), "newmtl Body\nKd 1 1 1\nnewmtl Tip\n");
        int tops = TotemManager.NewTotemTops.Count;
        var log = Capture(() => AquaticTotem.Register(Aquatic, root, new ManualLogSource("Test")));
        Assert.Contains("[Error : Test] NMW totem registration failed", log);
        Assert.Equal(tops, TotemManager.NewTotemTops.Count);
    }

    [Fact]
    public void CardListGetsTheTribeAndSigilsOnce()
    {
        var shark = Info("Shark");
        shark.tribes.Add(GuidManager.GetEnumValue<Tribe>("NMW", "Aquatic"));
        var piranha = Info("NMW_Piranha");
        var salmon = Info("Salmon");
        salmon.pixelPortrait = new Sprite();
        var nmwSalmon = Info("NMW_Salmon");
        CardLoader.AllData.AddRange(new[] { shark, piranha, salmon, nmwSalmon });
        // After two syncs, the shark already tagged Aquatic and NMW_Piranha each hold one Aquatic
        // tribe. The piranha holds Shoal then Stalk once, and NMW_Salmon shares the Salmon card's
        // pixel portrait object.
        CardManager.SyncCardList();
        CardManager.SyncCardList();
        Assert.Equal(new[] { Aquatic }, shark.tribes);
        Assert.Equal(new[] { Aquatic }, piranha.tribes);
        Assert.Equal(new[] { Shoal.Id, Stalk.Id }, piranha.abilities);
        Assert.Same(salmon.pixelPortrait, nmwSalmon.pixelPortrait);
    }

    [Fact]
    public void Ability53JoinsTheRulebookOnce()
    {
        var shark = new AbilityInfo { ability = (Ability)53 };
        AbilitiesUtil.AllData.Add(shark);
        // Two syncs must leave ability 53 with Part1Rulebook exactly once.
        AbilityManager.SyncAbilityList();
        AbilityManager.SyncAbilityList();
        Assert.Equal(new[] { AbilityMetaCategory.Part1Rulebook }, shark.metaCategories);
    }

    [Fact]
    public void TextsReadInSpanish()
    {
        var shoal = AbilitiesUtil.GetInfo(Shoal.Id);
        try
        {
            // The language is switched inside try/finally so that English comes back even if an
            // assertion fails; the last check confirms it did.
            Localization.CurrentLanguage = Language.Spanish;
            Assert.Equal("Cardumen", Localization.Translate(shoal.rulebookName));
            Assert.StartsWith("Cuando [creature] mata", Localization.Translate(shoal.rulebookDescription));
            Assert.Equal("Las Profundidades", Localization.Translate("The Depths"));
            Assert.Equal("Acuática", Localization.Translate("Aquatic"));
        }
        finally { Localization.CurrentLanguage = Language.English; }
        Assert.Equal("Shoal", Localization.Translate(shoal.rulebookName));
    }
}
