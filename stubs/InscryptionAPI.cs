// Small working replacement of the community modding API (guid cyantist.inscryption.api), written from the
// plug-in's calls alone: only the members it calls, each doing its work on the stand-in game. Like the real
// API it is a plug-in of its own, loaded before the plug-ins that depend on it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using DiskCardGame;
using HarmonyLib;
using InscryptionAPI.Card;
using InscryptionAPI.Guid;
using InscryptionAPI.Helpers;
using InscryptionAPI.Triggers;
using UnityEngine;

namespace InscryptionAPI
{
    [BepInPlugin("cyantist.inscryption.api", "InscryptionAPI", "2.0.0")]
    public class InscryptionAPIPlugin : BaseUnityPlugin
    {
        private void Awake() => new Harmony("cyantist.inscryption.api").CreateClassProcessor(typeof(PassiveHealthPatch)).Patch();

        private void Start()
        {
            AbilityManager.SyncAbilityList();
            CardManager.SyncCardList();
        }
    }

    /// <summary>Each IPassiveHealthBuff on the board adds what it gives a creature to that creature's Health.</summary>
    [HarmonyPatch(typeof(PlayableCard), nameof(PlayableCard.Health), MethodType.Getter)]
    internal static class PassiveHealthPatch
    {
        private static void Postfix(PlayableCard __instance, ref int __result)
        {
            if (!__instance.OnBoard) return;
            foreach (var card in Singleton<BoardManager>.Instance.AllCards())
                foreach (var buff in card.GetComponents<IPassiveHealthBuff>())
                    __result += buff.GetPassiveHealthBuff(__instance);
        }
    }
}

namespace InscryptionAPI.Guid
{
    public static class GuidManager
    {
        // Values start well past the game's own, and each (guid, name) keeps the one it was first given.
        private static readonly Dictionary<string, int> Values = new();

        public static T GetEnumValue<T>(string guid, string value) where T : Enum
        {
            string key = typeof(T).Name + "_" + guid + "_" + value;
            if (!Values.TryGetValue(key, out int number)) Values[key] = number = 5000 + Values.Count;
            return (T)Enum.ToObject(typeof(T), number);
        }
    }
}

namespace InscryptionAPI.Helpers
{
    public static class TextureHelper
    {
        public static Texture2D GetImageAsTexture(string pathCardArt, FilterMode filterMode = FilterMode.Point) =>
            Load(File.ReadAllBytes(pathCardArt), filterMode);

        /// <summary>Reads a PNG embedded in the assembly under a resource name that ends with the file name.</summary>
        public static Texture2D GetImageAsTexture(string pathCardArt, Assembly target, FilterMode filterMode = FilterMode.Point)
        {
            var resource = target.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(pathCardArt));
            if (resource == null) return null;
            using var stream = target.GetManifestResourceStream(resource);
            using var bytes = new MemoryStream();
            stream.CopyTo(bytes);
            return Load(bytes.ToArray(), filterMode);
        }

        private static Texture2D Load(byte[] png, FilterMode filterMode)
        {
            var texture = Texture2D.FromPng(png);
            texture.filterMode = filterMode;
            return texture;
        }
    }
}

namespace InscryptionAPI.Triggers
{
    public interface IPassiveHealthBuff
    {
        int GetPassiveHealthBuff(PlayableCard target);
    }
}

namespace InscryptionAPI.Card
{
    public static class AbilityManager
    {
        public class FullAbility
        {
            public AbilityInfo Info;
        }

        public static event Func<List<FullAbility>, List<FullAbility>> ModifyAbilityList;

        public static AbilityInfo New(string guid, string rulebookName, string rulebookDescription, Type behavior, string pathToArt)
        {
            var info = new AbilityInfo
            {
                ability = GuidManager.GetEnumValue<Ability>(guid, rulebookName),
                rulebookName = rulebookName,
                rulebookDescription = rulebookDescription,
                icon = TextureHelper.GetImageAsTexture(pathToArt)
            };
            AbilitiesUtil.AllData.Add(info);
            AbilitiesUtil.Behaviours[info.ability] = behavior;
            return info;
        }

        /// <summary>The game's abilities pass through every handler, and what they return becomes the game's list.</summary>
        public static void SyncAbilityList()
        {
            var list = AbilitiesUtil.AllData.Select(i => new FullAbility { Info = i }).ToList();
            foreach (Func<List<FullAbility>, List<FullAbility>> handler in ModifyAbilityList?.GetInvocationList() ?? Array.Empty<Delegate>())
                list = handler(list);
            AbilitiesUtil.AllData = list.Select(a => a.Info).ToList();
        }

        public static void AddMetaCategories(this AbilityInfo info, params AbilityMetaCategory[] categories)
        {
            foreach (var category in categories)
                if (!info.metaCategories.Contains(category)) info.metaCategories.Add(category);
        }

        public static void SetPixelAbilityIcon(this AbilityInfo info, Texture2D icon) =>
            info.pixelIcon = new Sprite { texture = icon, name = icon.name };
    }

    public static class CardManager
    {
        public static event Func<List<CardInfo>, List<CardInfo>> ModifyCardList;

        /// <summary>The game's cards pass through every handler, and what they return becomes the game's card data.</summary>
        public static void SyncCardList()
        {
            var cards = new List<CardInfo>(CardLoader.AllData);
            foreach (Func<List<CardInfo>, List<CardInfo>> handler in ModifyCardList?.GetInvocationList() ?? Array.Empty<Delegate>())
                cards = handler(cards);
            CardLoader.AllData = cards;
        }

        public static void AddAbilities(this CardInfo info, params Ability[] abilities) => info.abilities.AddRange(abilities);
    }

    public static class TribeManager
    {
        public class TribeInfo
        {
            public Tribe tribe;
            public string name;
            public Texture2D icon, cardback;
            public bool tribeChoice;
        }

        public static readonly List<TribeInfo> NewTribes = new();

        public static Tribe Add(string guid, string name, Texture2D tribeIcon = null, bool appearInTribeChoices = false, Texture2D choiceCardbackTexture = null)
        {
            var tribe = GuidManager.GetEnumValue<Tribe>(guid, name);
            NewTribes.Add(new TribeInfo { tribe = tribe, name = name, icon = tribeIcon, cardback = choiceCardbackTexture, tribeChoice = appearInTribeChoices });
            return tribe;
        }
    }
}

namespace InscryptionAPI.Totems
{
    public class CustomIconTotemTopPiece : MonoBehaviour { }

    public class CustomTotemTop
    {
        public string Name, GUID;
        public Tribe TribeType;
        public GameObject Prefab;
        public Type Type;
    }

    public static class TotemManager
    {
        public static CustomTotemTop DefaultTotemTop;
        public static readonly List<CustomTotemTop> NewTotemTops = new();

        /// <summary>The default top: one 1 x 2 x 1 box, standing on its base.</summary>
        private static void InitializeDefaultTotemTop()
        {
            var mesh = new Mesh { name = "DefaultTotemTop" };
            var corners = new List<Vector3>();
            for (int corner = 0; corner < 8; corner++)
                corners.Add(new Vector3((corner & 1) - 0.5f, (corner & 2), ((corner & 4) >> 2) - 0.5f));
            mesh.SetVertices(corners);
            mesh.RecalculateBounds();
            var prefab = new GameObject("CustomTotemTop");
            prefab.AddComponent<MeshFilter>().sharedMesh = mesh;
            prefab.AddComponent<MeshRenderer>();
            DefaultTotemTop = new CustomTotemTop { Name = "DefaultTotemTop", Prefab = prefab };
        }

        public static CustomTotemTop NewTopPiece<T>(string name, string guid, Tribe tribe, GameObject prefab) where T : MonoBehaviour
        {
            if (prefab == null) return null;
            var top = new CustomTotemTop { Name = name, GUID = guid, TribeType = tribe, Prefab = prefab, Type = typeof(T) };
            NewTotemTops.Add(top);
            return top;
        }
    }
}

namespace InscryptionAPI.Saves
{
    public class ModdedSaveData
    {
        private readonly Dictionary<string, Dictionary<string, object>> values = new();

        public int GetValueAsInt(string guid, string key) =>
            values.TryGetValue(guid, out var data) && data.TryGetValue(key, out var value) ? Convert.ToInt32(value) : 0;

        public void SetValue(string guid, string key, object value)
        {
            if (!values.ContainsKey(guid)) values[guid] = new Dictionary<string, object>();
            values[guid][key] = value;
        }
    }

    public static class ModdedSaveManager
    {
        /// <summary>The modded data of the run in progress; a new run starts a new one.</summary>
        public static ModdedSaveData RunState = new();
    }
}

namespace InscryptionAPI.Localizing
{
    public static class LocalizationManager
    {
        /// <summary>The game's text lookup gives the translation of the English text when its language is set.</summary>
        public static void Translate(string pluginGuid, string id, string englishText, string translatedText, Language language) =>
            Localization.Translations[(language, englishText)] = translatedText;
    }
}

namespace InscryptionAPI.Ascension
{
    public static class StarterDeckManager
    {
        /// <summary>No starter decks are registered through this replacement, so a sync has nothing to add.</summary>
        public static void SyncDeckList() { }
    }
}
