/*
 * Adds Polish text to several other BepInEx plugins at runtime by patching them with Harmony, and
 * only for plugins that the chainloader has loaded with a live instance. Wlacz checks each plugin
 * by GUID. For each one found, a setup routine loads a translation resource from the zasoby folder
 * into a static field and patches the plugin's lookup methods so that they return the Polish
 * entries. CompanyItemsPl instead rewrites string literals inside chosen methods with a
 * transpiler. BaconRpgSlownik reads a tab-separated file of exact texts and regex rules,
 * translates strings piece by piece and caches short results. Each static dictionary is filled
 * before its patch is applied, because the static patch methods read it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json.Linq;

internal sealed class PolskieJezykiModow
{
    /// <summary>
    /// Each GUID is the key looked up in Chainloader.PluginInfos to find the plugin whose texts are
    /// replaced.
    /// </summary>
    internal const string InputUtils = "com.rune580.LethalCompanyInputUtils";
    internal const string Biodiversity = "com.github.biodiversitylc.Biodiversity";
    internal const string Coroner = "com.elitemastereric.coroner";
    internal const string BaconRpg = "baconrpg";
    internal const string CompanyItems = "galtavo.przedmiotykmp";

    /// <summary>
    /// These are static because Harmony calls the static patch methods below, which read them.
    /// raport maps a tag to all of its variant texts in file order.
    /// </summary>
    private static Dictionary<string, string> sterowanie;
    private static Dictionary<string, string> bestiariusz;
    private static Dictionary<string, string[]> raport;

    private readonly Harmony harmony;
    private readonly ManualLogSource logger;
    /// <summary>
    /// The folder holding the translation resources, combined with the fixed file names used below.
    /// </summary>
    private readonly string zasoby;

    internal PolskieJezykiModow(Harmony harmony, ManualLogSource logger, string zasoby)
    {
        this.harmony = harmony;
        this.logger = logger;
        this.zasoby = zasoby;
    }

    internal void Wlacz()
    {
        // The calls are independent: if one plugin's setup throws, the warning is logged and the
        // remaining plugins are still handled.
        WlaczJesliZainstalowany(InputUtils, "InputUtils", WlaczInputUtils);
        WlaczJesliZainstalowany(Biodiversity, "Biodiversity", WlaczBiodiversity);
        WlaczJesliZainstalowany(Coroner, "Coroner", WlaczCoroner);
        WlaczJesliZainstalowany(BaconRpg, "BaconRPG", zespol => BaconRpgPanel.Wlacz(zespol, harmony, Path.Combine(zasoby, "BaconRPG.tsv")));
        WlaczJesliZainstalowany(CompanyItems, "Company Items", zespol => CompanyItemsPl.Wlacz(zespol, harmony));
    }

    /// <summary>
    /// Returns silently when the GUID is absent or the plugin has no instance. The plugin's own
    /// assembly is passed so that its types can be found by name. Any exception, such as a missing
    /// type, file or member, is logged as a warning instead of stopping startup, and
    /// GetBaseException unwraps nested wrappers.
    /// </summary>
    private void WlaczJesliZainstalowany(string guid, string nazwa, Func<Assembly, int> dodaj)
    {
        PluginInfo info;

        if (!Chainloader.PluginInfos.TryGetValue(guid, out info) || info.Instance == null)
        {
            return;
        }

        try
        {
            System.Diagnostics.Stopwatch czas = System.Diagnostics.Stopwatch.StartNew();
            int liczba = dodaj(info.Instance.GetType().Assembly);
            logger.LogInfo("Polski język: " + nazwa + " (" + liczba + " wpisów, " + czas.ElapsedMilliseconds + " ms).");
        }
        catch (Exception ex)
        {
            logger.LogWarning("Język moda " + nazwa + ": " + ex.GetBaseException().Message);
        }
    }

    private int WlaczInputUtils(Assembly assembly)
    {
        // Passing true makes GetType throw if the type is missing, and WlaczJesliZainstalowany
        // reports that as a warning.
        Type manager = assembly.GetType("LethalCompanyInputUtils.Localization.LocaleManager", true);
        FieldInfo pole = AccessTools.Field(manager, "LocaleEntries");
        MethodInfo ladowanie = AccessTools.Method(manager, "LoadLocaleData", Type.EmptyTypes);

        if (pole == null || ladowanie == null)
        {
            throw new MissingMemberException("InputUtils używa innej struktury słownika.");
        }

        // The field is read with a null target, so it must be static. The cast throws if its type
        // is not a string dictionary.
        var slownik = (Dictionary<string, string>)pole.GetValue(null);
        JObject json = JObject.Parse(File.ReadAllText(Path.Combine(zasoby, "InputUtils.pl_PL.json")));
        sterowanie = json["entries"].ToObject<Dictionary<string, string>>();

        // The postfix reapplies the Polish entries after every later LoadLocaleData call, and the
        // direct call covers data that is already loaded. Harmony supplies the LocaleEntries field
        // through the triple-underscore parameter name.
        harmony.Patch(ladowanie, postfix: NowaLatka("PodmienSterowanie"));
        PodmienSterowanie(slownik);
        return sterowanie.Count;
    }

    /// <summary>
    /// Adds or overwrites each Polish key, while keys missing from the Polish file keep their
    /// original text.
    /// </summary>
    private static void PodmienSterowanie(Dictionary<string, string> ___LocaleEntries)
    {
        foreach (var wpis in sterowanie)
        {
            ___LocaleEntries[wpis.Key] = wpis.Value;
        }
    }

    private int WlaczBiodiversity(Assembly assembly)
    {
        Type slownik = assembly.GetType("Biodiversity.Core.Lang.LangParser", true);
        MethodInfo tlumacz = AccessTools.Method(slownik, "GetTranslation", new[] { typeof(string) });

        if (tlumacz == null)
        {
            throw new MissingMethodException(slownik.FullName, "GetTranslation");
        }

        JObject json = JObject.Parse(File.ReadAllText(Path.Combine(zasoby, "Biodiversity.pl.json")));
        // The JSON root must be a flat object that maps each key to its text.
        bestiariusz = ((JToken)json).ToObject<Dictionary<string, string>>();
        harmony.Patch(tlumacz, prefix: NowaLatka("PodmienBestiariusz"));
        return bestiariusz.Count;
    }

    /// <summary>
    /// __0 is the first argument of the original method. Returning false skips the original method
    /// and returns __result; null or unknown keys return true, so the original lookup runs.
    /// </summary>
    private static bool PodmienBestiariusz(string __0, ref string __result)
    {
        string polski;

        if (__0 == null || !bestiariusz.TryGetValue(__0, out polski))
        {
            return true;
        }

        __result = polski;
        return false;
    }

    private int WlaczCoroner(Assembly assembly)
    {
        Type obsluga = assembly.GetType("Coroner.LanguageHandler", true);
        MethodInfo pojedynczy = AccessTools.Method(obsluga, "GetFirstValueByTag", new[] { typeof(string) });
        MethodInfo warianty = AccessTools.Method(obsluga, "GetValuesByTag", new[] { typeof(string) });

        if (pojedynczy == null || warianty == null)
        {
            throw new MissingMemberException("Coroner używa innych metod odczytu raportów.");
        }

        XDocument dokument = XDocument.Load(Path.Combine(zasoby, "Coroner.pl-pl.xml"));
        // Every child of <strings> is grouped by element name, and its text attribute becomes one
        // variant. For example, two <Foo text="a"/> and <Foo text="b"/> elements give "Foo" →
        // ["a","b"]. A missing attribute yields a null entry.
        raport = dokument.Root.Element("strings").Elements()
            .GroupBy(wpis => wpis.Name.LocalName, StringComparer.Ordinal)
            .ToDictionary(
                grupa => grupa.Key,
                grupa => grupa.Select(wpis => (string)wpis.Attribute("text")).ToArray(),
                StringComparer.Ordinal);

        harmony.Patch(pojedynczy, prefix: NowaLatka("PodmienPierwszaLinieRaportu"));
        harmony.Patch(warianty, prefix: NowaLatka("PodmienWariantyRaportu"));
        // The count is the total number of variants, not the number of tags.
        return raport.Values.Sum(lista => lista.Length);
    }

    private static bool PodmienPierwszaLinieRaportu(string __0, ref string __result)
    {
        string[] warianty;

        if (__0 == null || !raport.TryGetValue(__0, out warianty))
        {
            return true;
        }

        // Each GroupBy group holds at least one element, so index 0 always exists.
        __result = warianty[0];
        return false;
    }

    private static bool PodmienWariantyRaportu(string __0, ref string[] __result)
    {
        string[] warianty;

        if (__0 == null || !raport.TryGetValue(__0, out warianty))
        {
            return true;
        }

        // A copy is returned so that a caller changing the array cannot alter the stored variants.
        __result = (string[])warianty.Clone();
        return false;
    }

    /// <summary>
    /// Finds the patch method on this class by its name, so each name string must match an existing
    /// method.
    /// </summary>
    private static HarmonyMethod NowaLatka(string metoda)
    {
        return new HarmonyMethod(typeof(PolskieJezykiModow), metoda);
    }
}

internal static class CompanyItemsPl
{
    /// <summary>
    /// The keys are exact English literals compared ordinally, so any difference in case or spacing
    /// leaves a literal untranslated.
    /// </summary>
    private static readonly Dictionary<string, string> Teksty = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        { "Charge fireball : [Hold LMB]", "Naładuj kulę ognia : [Przytrzymaj LPM]" },
        { "Chew : [LMB]", "Żuj gumę : [LPM]" },
        { "Eat bean : [LMB]", "Zjedz fasolkę : [LPM]" },
        { "Play or stop : [LMB]", "Zagraj lub przestań : [LPM]" },
        { "Eat slime : [LMB]", "Zjedz glut : [LPM]" },
        { "Aim at scrap and add it to the bundle : [LMB]", "Wyceluj w złom i dodaj go do paczki : [LPM]" },
        { "Mark location / Return : [LMB]", "Zaznacz miejsce / Wróć : [LPM]" },
        { "Fireball spellcasting wand", "Kostur do rzucania kulami ognia" },
        { "Charging Fireball", "Ładowanie kuli ognia" },
        { "Wait for the current effect to end.", "Poczekaj, aż obecny efekt minie." },
        { "Return point marked.", "Zaznaczono miejsce powrotu." },
        { "This receipt has already been used.", "Paragon został już użyty." },
        { "The return point is unavailable.", "Nie można wrócić do zaznaczonego miejsca." },
        { "Aim at a one-handed piece of scrap on the ground.", "Wyceluj w złom leżący na ziemi, który można nieść jedną ręką." },
        { "1 of 3 items selected.", "Wybrano 1 z 3 przedmiotów." },
        { "2 of 3 items selected.", "Wybrano 2 z 3 przedmiotów." },
        { "Three items sealed into a bundle.", "Połączono trzy przedmioty w jedną paczkę." },
        { "Keep all selected items on the ground nearby.", "Zostaw wszystkie wybrane przedmioty na ziemi, blisko siebie." },
        { "No creature form is available.", "Nie ma dostępnej postaci potwora do przemiany." },
        { "This item is already selected.", "Ten przedmiot jest już wybrany." },
        { "Could not use this item.", "Nie udało się użyć przedmiotu." },
        { "Returning to the marked location...", "Powrót do zaznaczonego miejsca..." },
        { " HP  •  LMB / SPACE", " HP  •  LPM / SPACJA" }
    };

    /// <summary>
    /// All seven methods are resolved before any patch is applied, so a missing one throws without
    /// leaving partial patches. DeclaredMethod only finds methods declared on that type itself.
    /// </summary>
    internal static int Wlacz(Assembly assembly, Harmony harmony)
    {
        Type plugin = assembly.GetType("PrzedmiotyKompanii.CompanyItemsPlugin", true);
        HarmonyMethod transpiler = new HarmonyMethod(typeof(CompanyItemsPl), "TlumaczTeksty");
        string[] nazwy = { "RegisterItems", "RegisterGear", "CreateWandModel", "OnGUI", "ShowGearNotice", "DrawGearHud", "GearEffectHud" };
        var metody = new List<MethodInfo>(nazwy.Length);

        foreach (string nazwa in nazwy)
        {
            MethodInfo metoda = AccessTools.DeclaredMethod(plugin, nazwa);

            if (metoda == null)
            {
                throw new MissingMethodException(plugin.FullName, nazwa);
            }

            metody.Add(metoda);
        }

        foreach (MethodInfo metoda in metody)
        {
            harmony.Patch(metoda, transpiler: transpiler);
        }

        return Teksty.Count;
    }

    /// <summary>
    /// Replaces the operand of each ldstr instruction whose literal is in Teksty and passes every
    /// other instruction through unchanged. Strings assembled at runtime are never matched.
    /// </summary>
    private static IEnumerable<CodeInstruction> TlumaczTeksty(IEnumerable<CodeInstruction> instrukcje)
    {
        foreach (CodeInstruction instrukcja in instrukcje)
        {
            string polski;

            if (instrukcja.opcode == System.Reflection.Emit.OpCodes.Ldstr && Teksty.TryGetValue((string)instrukcja.operand, out polski))
            {
                instrukcja.operand = polski;
            }

            yield return instrukcja;
        }
    }
}

/// <summary>
/// Translates BaconRPG texts using exact entries, built-in sentence patterns and regex rules loaded
/// from a TSV file.
/// </summary>
internal sealed class BaconRpgSlownik
{
    /// <summary>
    /// When the cache reaches 2048 entries it is emptied completely, and texts or results longer
    /// than 512 characters are never cached.
    /// </summary>
    private const int LimitPamieci = 2048;
    private const int LimitDlugosciWpisu = 512;
    /// <summary>
    /// Exact lookup ignores case, and Szukaj restores upper case for all-caps sources.
    /// </summary>
    private readonly Dictionary<string, string> teksty = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    private readonly List<KeyValuePair<Regex, string>> reguly = new List<KeyValuePair<Regex, string>>();
    private readonly Dictionary<string, string> pamiec = new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// Each line holds English, a tab, then Polish, and only the first tab splits. Blank lines and
    /// lines starting with # are skipped. A key prefixed with "r:" becomes a regex whose Polish
    /// side is a replacement pattern. \n escapes become newlines in Polish text and in exact keys.
    /// Keys that repeat, ignoring case, make Add throw.
    /// </summary>
    internal BaconRpgSlownik(string sciezka)
    {
        foreach (string wiersz in File.ReadLines(sciezka))
        {
            if (string.IsNullOrWhiteSpace(wiersz) || wiersz.StartsWith("#", StringComparison.Ordinal))
            {
                continue;
            }

            string[] para = wiersz.Split(new[] { '\t' }, 2);

            if (para.Length != 2 || para[0].Length == 0 || para[1].Length == 0)
            {
                throw new FormatException("Brak pary tekstów BaconRPG: " + wiersz);
            }

            string polski = para[1].Replace("\\n", "\n");

            if (para[0].StartsWith("r:", StringComparison.Ordinal))
            {
                reguly.Add(new KeyValuePair<Regex, string>(new Regex(para[0].Substring(2), RegexOptions.CultureInvariant), polski));
            }
            else
            {
                teksty.Add(para[0].Replace("\\n", "\n"), polski);
            }
        }
    }

    internal int Count { get { return teksty.Count + reguly.Count; } }

    /// <summary>
    /// The whole text is translated first. If the result contains '&lt;', it is split on markup
    /// tags, and only the even-indexed pieces between tags are translated again. For example,
    /// "&lt;b&gt;X&lt;/b&gt;" splits into "", "&lt;b&gt;", "X", "&lt;/b&gt;", "".
    /// </summary>
    internal string Tlumacz(string tekst)
    {
        if (string.IsNullOrWhiteSpace(tekst)) return tekst;
        string polski;

        if (pamiec.TryGetValue(tekst, out polski))
        {
            return polski;
        }

        polski = TlumaczFragment(tekst);

        if (polski.IndexOf('<') >= 0)
        {
            string[] iInne = Znaczniki.Split(polski);
            for (int i = 0; i < iInne.Length; i += 2) iInne[i] = TlumaczFragment(iInne[i]);
            polski = string.Concat(iInne);
        }

        if (tekst.Length <= LimitDlugosciWpisu && polski.Length <= LimitDlugosciWpisu)
        {
            if (pamiec.Count >= LimitPamieci) pamiec.Clear();
            pamiec[tekst] = polski;
        }

        return polski;
    }

    /// <summary>
    /// Translates the trimmed core and keeps the original surrounding whitespace. For example, "
    /// Foo\n" has its core at index 2 with length 3, and the text from index 5 ("\n") is appended
    /// unchanged.
    /// </summary>
    private string TlumaczFragment(string wartosc)
    {
        string rdzen = wartosc.Trim();

        if (rdzen.Length == 0)
        {
            return wartosc;
        }

        string polski = TlumaczBezOdstepow(rdzen);

        if (polski == rdzen)
        {
            return wartosc;
        }

        // This shortcut applies when trimming removed nothing, so no whitespace needs restoring.
        if (ReferenceEquals(rdzen, wartosc))
        {
            return polski;
        }

        int poczatek = 0;
        while (char.IsWhiteSpace(wartosc[poczatek]))
        {
            poczatek++;
        }

        return wartosc.Substring(0, poczatek) + polski + wartosc.Substring(poczatek + rdzen.Length);
    }

    /// <summary>
    /// The forms are tried in order: exact entry, decoration prefix, department action, unlock
    /// line, full department, points refund, comma list, regex rules, then section split. The first
    /// one that succeeds wins.
    /// </summary>
    private string TlumaczBezOdstepow(string tekst)
    {
        string polski;

        if (Szukaj(tekst, out polski))
        {
            return polski;
        }

        Match ozdoba = Ozdoba.Match(tekst);

        // Strips a leading run of symbols and the spaces after it, translates the rest recursively
        // and puts the symbols back. If the rest is unchanged, later forms are tried.
        if (ozdoba.Success)
        {
            string bez = tekst.Substring(ozdoba.Length);
            polski = TlumaczBezOdstepow(bez);
            if (polski != bez) return ozdoba.Value + polski;
        }

        Match dzial = Dzial.Match(tekst);

        // For "JOIN Foo", group 1 is "JOIN" and group 2 is "Foo". The action is uppercased because
        // the match ignores case, and any action other than JOIN or TRANSFER TO must be TRANSFER
        // FROM.
        if (dzial.Success && Szukaj(dzial.Groups[2].Value, out polski))
        {
            string akcja = dzial.Groups[1].Value.ToUpperInvariant();
            string prefiks = akcja == "JOIN" ? "DOŁĄCZ DO DZIAŁU: " : akcja == "TRANSFER TO" ? "PRZENIEŚ DO: " : "PRZENIESIENIE Z: ";
            return prefiks + polski.ToUpperInvariant();
        }

        Match odblokowanie = Odblokowanie.Match(tekst);

        if (odblokowanie.Success)
        {
            // Group 3 is progress such as "2/5" and is kept as written.
            return "Odblokuj: " + ZnajdzLubZachowaj(odblokowanie.Groups[1].Value) + ". " +
                   ZnajdzLubZachowaj(odblokowanie.Groups[2].Value) + " (" + odblokowanie.Groups[3].Value + ")";
        }

        Match pelny = PelnyDzial.Match(tekst);
        if (pelny.Success) return "Brak miejsc w dziale „" + ZnajdzLubZachowaj(pelny.Groups[1].Value) + "”. Zawsze możesz zostać bez przydziału.";
        Match zwrot = ZwrotPunktow.Match(tekst);
        if (zwrot.Success) return "Odzyskasz punkty wydane w dziale „" + ZnajdzLubZachowaj(zwrot.Groups[1].Value) + "”.";

        // A comma list is accepted only if every part has an entry whose translation differs from
        // it; otherwise the text falls through to the rules.
        if (tekst.IndexOf(", ", StringComparison.Ordinal) >= 0)
        {
            string[] części = tekst.Split(SeparatorListy, StringSplitOptions.None);
            int i = 0;
            for (; i < części.Length; i++)
            {
                if (!Szukaj(części[i], out polski) || polski == części[i])
                {
                    break;
                }

                części[i] = polski;
            }

            if (i == części.Length)
            {
                return string.Join(", ", części);
            }
        }

        // Rules are tried in file order, and Result expands $1-style references from the rule's
        // replacement.
        foreach (var regu in reguly)
        {
            Match dopasowanie = regu.Key.Match(tekst);

            if (dopasowanie.Success)
            {
                return dopasowanie.Result(regu.Value);
            }
        }

        // Reached only when no rule matched. Middle dots with surrounding whitespace, and
        // newlines, are captured and kept at odd indices, and each piece between them is
        // translated separately.
        if (tekst.IndexOf('·') >= 0 || tekst.IndexOf('\n') >= 0)
        {
            string[] iInne = Sekcje.Split(tekst);
            for (int i = 0; i < iInne.Length; i += 2) iInne[i] = TlumaczFragment(iInne[i]);
            return string.Concat(iInne);
        }

        return tekst;
    }

    private bool Szukaj(string tekst, out string pl)
    {
        if (!teksty.TryGetValue(tekst, out pl))
        {
            return false;
        }

        // An all-caps source such as "FOO", found case-insensitively, yields an all-caps
        // translation.
        if (tekst == tekst.ToUpperInvariant())
        {
            pl = pl.ToUpperInvariant();
        }

        return true;
    }

    private string ZnajdzLubZachowaj(string tekst)
    {
        string polski;
        return Szukaj(tekst, out polski) ? polski : tekst;
    }

    /// <summary>
    /// "$1,200" becomes "1,200 zł". A " zł" already after the number is consumed, so "$50 zł" gives
    /// "50 zł" rather than a doubled suffix.
    /// </summary>
    internal static string TlumaczKwote(string wartosc)
    {
        return wartosc == null ? null : Kwota.Replace(wartosc, "$1 zł");
    }

    private static readonly string[] SeparatorListy = { ", " };
    private static readonly Regex Ozdoba = new Regex(@"^[★◆◇♦✦❖•>]+[ \t]*");
    /// <summary>
    /// The capturing group makes Regex.Split keep the tags in its output.
    /// </summary>
    private static readonly Regex Znaczniki = new Regex(@"(<[^<>]+>)");
    private static readonly Regex Sekcje = new Regex(@"(\s*·\s*|\n)");
    private static readonly Regex Dzial = new Regex(@"^(JOIN|TRANSFER (?:TO|FROM))\s+(.+)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex Kwota = new Regex(@"\$(\d+(?:[,. ]\d+)*)(?:\s+zł\b)?", RegexOptions.CultureInvariant);
    private static readonly Regex Odblokowanie = new Regex(@"^Unlock it: (.+?)\. (.+) \((\d+/\d+)\)$");
    private static readonly Regex PelnyDzial = new Regex(@"^Every slot in (.+?) is taken\. Unemployed always has room\.$");
    private static readonly Regex ZwrotPunktow = new Regex(@"^A transfer gives back the points you spent in (.+?)\.$");
}
