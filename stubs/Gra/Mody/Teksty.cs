// Stand-ins for four plugins whose texts PolskieJezykiModow replaces: InputUtils, Biodiversity,
// Coroner and FacilityMeltdown. Each reads its English texts from the game folder's Mody folder
// (same shape as the Polish resource files) and gives a key back where it has no text for it.
using BepInEx;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;

namespace LethalCompanyInputUtils
{
    [BepInPlugin("com.rune580.LethalCompanyInputUtils", "InputUtils", "1.0.0")]
    public sealed class InputUtilsPlugin : BaseUnityPlugin
    {
        private void Awake() => Localization.LocaleManager.LoadLocaleData();
    }
}

namespace LethalCompanyInputUtils.Localization
{
    public static class LocaleManager
    {
        internal static Dictionary<string, string> LocaleEntries = new Dictionary<string, string>();

        /// <summary>Reads Mody/InputUtils.en_US.json ({"entries":{...}}).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadLocaleData()
        {
            LocaleEntries.Clear();
            string json = Gra.ReadModFile("InputUtils.en_US.json");
            if (json == null) return;
            foreach (var entry in JObject.Parse(json)["entries"].ToObject<Dictionary<string, string>>())
                LocaleEntries[entry.Key] = entry.Value;
        }
    }
}

namespace Biodiversity
{
    [BepInPlugin("com.github.biodiversitylc.Biodiversity", "Biodiversity", "1.0.0")]
    public sealed class BiodiversityPlugin : BaseUnityPlugin
    {
        private void Awake() => Core.Lang.LangParser.Load();
    }
}

namespace Biodiversity.Core.Lang
{
    public static class LangParser
    {
        private static Dictionary<string, string> texts = new Dictionary<string, string>();

        /// <summary>Reads Mody/Biodiversity.en.json, a flat object.</summary>
        internal static void Load()
        {
            string json = Gra.ReadModFile("Biodiversity.en.json");
            texts = json == null ? new Dictionary<string, string>() : JObject.Parse(json).ToObject<Dictionary<string, string>>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTranslation(string key) => texts.TryGetValue(key, out string text) ? text : key;
    }
}

namespace Coroner
{
    [BepInPlugin("com.elitemastereric.coroner", "Coroner", "1.0.0")]
    public sealed class CoronerPlugin : BaseUnityPlugin
    {
        private void Awake() => LanguageHandler.Load();
    }

    public static class LanguageHandler
    {
        private static ILookup<string, string> values = new string[0].ToLookup(tag => tag);

        /// <summary>Reads Mody/Coroner.en-us.xml: root, strings, one element a variant named by its tag.</summary>
        internal static void Load()
        {
            string xml = Gra.ReadModFile("Coroner.en-us.xml");
            values = (xml == null ? Enumerable.Empty<XElement>() : XDocument.Parse(xml).Root.Element("strings").Elements())
                .ToLookup(element => element.Name.LocalName, element => (string)element.Attribute("text"));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetFirstValueByTag(string tag) => values[tag].DefaultIfEmpty(tag).First();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string[] GetValuesByTag(string tag) => values[tag].DefaultIfEmpty(tag).ToArray();
    }
}

namespace FacilityMeltdown
{
    [BepInPlugin("me.loaforc.facilitymeltdown", "FacilityMeltdown", "1.0.0")]
    public sealed class MeltdownPlugin : BaseUnityPlugin
    {
        private void Awake() => Lang.LangParser.Load();
    }
}

namespace FacilityMeltdown.Lang
{
    public static class LangParser
    {
        private static JObject texts = new JObject();

        /// <summary>Reads Mody/FacilityMeltdown.en.json: strings and arrays of strings.</summary>
        internal static void Load()
        {
            string json = Gra.ReadModFile("FacilityMeltdown.en.json");
            texts = json == null ? new JObject() : JObject.Parse(json);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTranslation(string key) => texts[key] is JValue text ? (string)text : key;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static JArray GetTranslationSet(string key) => texts[key] is JArray set ? set : new JArray(key);
    }
}
