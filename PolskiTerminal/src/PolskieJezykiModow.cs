/*
 * Applies Polish translations to other installed BepInEx plugins by patching their text lookups at
 * runtime. Wlacz checks each supported plugin by GUID. When a plugin is loaded, it passes that
 * plugin's assembly to a setup method, which loads a bundled translation file from the zasoby
 * folder, stores it in a static table and patches the plugin's lookup methods with Harmony. The
 * static prefixes and postfixes read those tables later, when the game calls the patched methods,
 * so each table must be filled before its patch is applied. Each setup returns an entry count,
 * which is logged with its elapsed time; any exception is logged as a warning instead.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

internal sealed class PolskieJezykiModow
{
    /// <summary>
    /// Plugin GUIDs used as keys into Chainloader.PluginInfos; a GUID that is not present there
    /// means that plugin is skipped.
    /// </summary>
    internal const string InputUtils = "com.rune580.LethalCompanyInputUtils";
    internal const string Biodiversity = "com.github.biodiversitylc.Biodiversity";
    internal const string Coroner = "com.elitemastereric.coroner";
    internal const string BaconRpg = "baconrpg";
    internal const string CompanyItems = "galtavo.przedmiotykmp";
    internal const string CompanyGym = "galtavo.companygym";
    internal const string Meltdown = "me.loaforc.facilitymeltdown";
    /// <summary>
    /// The tables are static because Harmony patch methods are static. Each is filled by its setup
    /// method before the matching patch is applied, and it stays null when that plugin is absent.
    /// </summary>
    private static Dictionary<string, string> sterowanie;
    private static Dictionary<string, string> bestiariusz;
    private static Dictionary<string, string[]> raport;
    private static JObject reaktor;
    private readonly Harmony harmony;
    private readonly ManualLogSource logger;
    private readonly string zasoby;

    internal PolskieJezykiModow(Harmony harmony, ManualLogSource logger, string zasoby)
    {
        this.harmony = harmony;
        this.logger = logger;
        this.zasoby = zasoby;
    }

    /// <summary>
    /// Each plugin is handled on its own, so when one setup fails its error is logged and the
    /// remaining ones still run.
    /// </summary>
    internal void Wlacz()
    {
        WlaczJesliZainstalowany(InputUtils, "InputUtils",
            assembly => WlaczInputUtils(assembly));
        WlaczJesliZainstalowany(Biodiversity, "Biodiversity",
            assembly => WlaczBiodiversity(assembly));
        WlaczJesliZainstalowany(Coroner, "Coroner",
            assembly => WlaczCoroner(assembly));
        WlaczJesliZainstalowany(BaconRpg, "BaconRPG", assembly =>
            BaconRpgPanel.Wlacz(assembly, harmony, Path.Combine(zasoby, "BaconRPG.tsv")));
        WlaczJesliZainstalowany(CompanyItems, "Company Items",
            assembly => CompanyItemsPl.Wlacz(assembly, harmony));
        WlaczJesliZainstalowany(CompanyGym, "Company Gym",
            assembly => WlaczSilownie(assembly));
        WlaczJesliZainstalowany(Meltdown, "FacilityMeltdown",
            assembly => WlaczReaktor(assembly));
    }

    /// <summary>
    /// The type is taken from the loaded plugin instance. One entry is reported because a single
    /// getter is patched.
    /// </summary>
    private int WlaczSilownie(Assembly assembly)
    {
        var pluginType = Chainloader.PluginInfos[CompanyGym].Instance.GetType();
        harmony.Patch(AccessTools.PropertyGetter(pluginType, "Polish"),
            prefix: NowaLatka(nameof(PolskiSilowni)));
        return 1;
    }

    /// <summary>
    /// Setting __result and returning false makes Harmony skip the original getter, so the property
    /// always reads true.
    /// </summary>
    private static bool PolskiSilowni(ref bool __result)
    {
        __result = true;
        return false;
    }

    private int WlaczReaktor(Assembly assembly)
    {
        var langParser = assembly.GetType("FacilityMeltdown.Lang.LangParser", true);
        reaktor = JObject.Parse(File.ReadAllText(
            Path.Combine(zasoby, "FacilityMeltdown.pl.json")));
        harmony.Patch(AccessTools.DeclaredMethod(langParser, "GetTranslation"),
            prefix: NowaLatka(nameof(TekstReaktora)));
        harmony.Patch(AccessTools.DeclaredMethod(langParser, "GetTranslationSet"),
            prefix: NowaLatka(nameof(DialogReaktora)));
        return reaktor.Count;
    }

    /// <summary>
    /// Returns the Polish text when the key holds a string token; a missing key or any other token
    /// type returns true, so the original lookup runs.
    /// </summary>
    private static bool TekstReaktora(string __0, ref string __result)
    {
        if (!(reaktor[__0] is JValue wartosc) || wartosc.Type != JTokenType.String)
            return true;
        __result = (string)wartosc;
        return false;
    }

    private static bool DialogReaktora(string __0, ref JArray __result)
    {
        if (!(reaktor[__0] is JArray wartosc))
            return true;
        // Hands out a deep copy so that a caller changing the array cannot alter the stored
        // translation.
        __result = (JArray)wartosc.DeepClone();
        return false;
    }

    private void WlaczJesliZainstalowany(string guid, string nazwa,
        Func<Assembly, int> dodaj)
    {
        PluginInfo info;
        // Plugins that are not loaded, or that have no instance, are skipped without logging.
        if (!Chainloader.PluginInfos.TryGetValue(guid, out info)
            || info.Instance == null)
            return;

        try
        {
            var stoper = Stopwatch.StartNew();
            var liczbaWpisow = dodaj(info.Instance.GetType().Assembly);
            logger.LogInfo("Polski język: " + nazwa + " (" + liczbaWpisow
                + " wpisów, " + stoper.ElapsedMilliseconds + " ms).");
        }
        catch (Exception blad)
        {
            // GetBaseException unwraps nested exceptions, so the logged message names the
            // innermost cause.
            logger.LogWarning("Język moda " + nazwa + ": "
                + blad.GetBaseException().Message);
        }
    }

    private int WlaczInputUtils(Assembly assembly)
    {
        var localeManager = assembly.GetType(
            "LethalCompanyInputUtils.Localization.LocaleManager", true);
        var localeEntries = AccessTools.Field(localeManager, "LocaleEntries");
        var loadLocaleData = AccessTools.Method(localeManager, "LoadLocaleData",
            Type.EmptyTypes);
        if (localeEntries == null || loadLocaleData == null)
        {
            throw new MissingMemberException(
                "InputUtils używa innej struktury słownika.");
        }

        // Read before patching so that the already loaded entries can be overwritten straight away
        // by the call below.
        var entries = (Dictionary<string, string>)localeEntries.GetValue(null);
        var plik = JObject.Parse(File.ReadAllText(
            Path.Combine(zasoby, "InputUtils.pl_PL.json")));
        sterowanie = plik["entries"].ToObject<Dictionary<string, string>>();
        // The postfix reapplies the Polish entries each time LoadLocaleData runs again; Harmony
        // passes the private LocaleEntries field through the triple-underscore parameter.
        harmony.Patch(loadLocaleData,
            postfix: NowaLatka(nameof(PodmienSterowanie)));
        // Also applied now, because the locale may have been loaded before the patch existed.
        PodmienSterowanie(entries);
        return sterowanie.Count;
    }

    private static void PodmienSterowanie(
        Dictionary<string, string> ___LocaleEntries)
    {
        // Overwrites or adds each key, so entries with no Polish counterpart keep their original
        // text.
        foreach (var wpis in sterowanie)
            ___LocaleEntries[wpis.Key] = wpis.Value;
    }

    private int WlaczBiodiversity(Assembly assembly)
    {
        var langParser = assembly.GetType("Biodiversity.Core.Lang.LangParser", true);
        var getTranslation = AccessTools.Method(langParser, "GetTranslation",
            new[] { typeof(string) });
        if (getTranslation == null)
            throw new MissingMethodException(langParser.FullName, "GetTranslation");

        var json = File.ReadAllText(Path.Combine(zasoby, "Biodiversity.pl.json"));
        bestiariusz = JObject.Parse(json).ToObject<Dictionary<string, string>>();
        harmony.Patch(getTranslation,
            prefix: NowaLatka(nameof(PodmienBestiariusz)));
        return bestiariusz.Count;
    }

    /// <summary>
    /// Null keys, and keys absent from the table, fall through to the original GetTranslation.
    /// </summary>
    private static bool PodmienBestiariusz(string __0, ref string __result)
    {
        string polska;
        if (__0 == null || !bestiariusz.TryGetValue(__0, out polska))
            return true;
        __result = polska;
        return false;
    }

    private int WlaczCoroner(Assembly assembly)
    {
        var handler = assembly.GetType("Coroner.LanguageHandler", true);
        var pobierzKomunikat = AccessTools.Method(handler,
            "GetFirstValueByTag", new[] { typeof(string) });
        var pobierzWarianty = AccessTools.Method(handler,
            "GetValuesByTag", new[] { typeof(string) });
        if (pobierzKomunikat == null || pobierzWarianty == null)
        {
            throw new MissingMemberException(
                "Coroner używa innych metod odczytu raportów.");
        }

        var plik = XDocument.Load(Path.Combine(zasoby, "Coroner.pl-pl.xml"));
        var wpisy = plik.Root.Element("strings");
        // Each child element's name is a tag, and its text attribute is a variant. Repeated names
        // form one group in document order; for example, two X elements and one Y element give X
        // two variants and Y one.
        raport = wpisy.Elements().GroupBy(wpis => wpis.Name.LocalName,
                StringComparer.Ordinal)
            .ToDictionary(grupa => grupa.Key,
                grupa => grupa.Select(wpis => (string)wpis.Attribute("text"))
                    .ToArray(),
                StringComparer.Ordinal);
        harmony.Patch(pobierzKomunikat,
            prefix: NowaLatka(nameof(PodmienPierwszaLinieRaportu)));
        harmony.Patch(pobierzWarianty,
            prefix: NowaLatka(nameof(PodmienWariantyRaportu)));
        // Counts variants, not tags, so the example above reports 3.
        return raport.Values.Sum(warianty => warianty.Length);
    }

    private static bool PodmienPierwszaLinieRaportu(string __0, ref string __result)
    {
        string[] warianty;
        if (__0 == null || !raport.TryGetValue(__0, out warianty))
            return true;
        // Each group comes from GroupBy and holds at least one element, so index 0 always exists.
        __result = warianty[0];
        return false;
    }

    private static bool PodmienWariantyRaportu(string __0, ref string[] __result)
    {
        string[] warianty;
        if (__0 == null || !raport.TryGetValue(__0, out warianty))
            return true;
        // Returns a copy so that callers cannot modify the stored array.
        __result = (string[])warianty.Clone();
        return false;
    }

    /// <summary>
    /// Wraps one of this class's static patch methods, looked up by its name.
    /// </summary>
    private static HarmonyMethod NowaLatka(string metoda)
    {
        return new HarmonyMethod(typeof(PolskieJezykiModow), metoda);
    }
}
