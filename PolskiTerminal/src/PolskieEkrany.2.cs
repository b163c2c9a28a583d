/*
 * Translates the ship monitor's level description into Polish after StartOfRound refreshes it.
 * Wlacz stores the field holding the monitor label and adds a postfix to the refresh method. On
 * each refresh, the postfix passes the label text through TlumaczMonitor, which rewrites only
 * lines that begin with a known heading. Those headings are replaced, and their values are
 * translated per heading while rich-text tags are kept.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using TMPro;

internal static class PolskieEkrany
{
    /// <summary>
    /// "format" captures leading whitespace and rich-text tags, such as "&lt;color=red&gt;", so
    /// they can be put back unchanged in front of the translated heading.
    /// </summary>
    private static readonly Regex Etykieta = new Regex(
        @"^(?<format>\s*(?:<[^<>]+>\s*)*)(?<nazwa>ORBITING|WEATHER|MULTIPLIERS|POPULATION|CONDITIONS|FAUNA):",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// The capture group makes Regex.Split keep the tags. For example, "a&lt;b&gt;c" splits into
    /// ["a", "&lt;b&gt;", "c"], so plain text sits at even indices and tags at odd ones.
    /// </summary>
    private static readonly Regex FragmentyTekstu = new Regex(@"(<[^<>]+>)");
    /// <summary>
    /// \s* lets multi-word names match with or without spacing, for example "Dust Clouds" or
    /// "DustClouds".
    /// </summary>
    private static readonly Regex Pogody = new Regex(
        @"\b(?:Clear|None|Rainy|Stormy|Flooded|Foggy|Eclipsed|Dust\s*Clouds|Heatwave|Snowfall|Solar\s*Flare|Earthquakes|Minefield|Blizzard|Hurricane|Toxic\s*Smog|Hallowed|Forsaken|Blood\s*Moon|Majora\s*Moon)\b",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    private static readonly Dictionary<string, string> Naglowki =
        new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
    {
        { "Orbiting", "Na orbicie" }, { "Weather", "Pogoda" }, { "Multipliers", "Mnożniki" },
        { "Population", "Ludność" }, { "Conditions", "Warunki" }, { "Fauna", "Fauna" }
    };
    /// <summary>
    /// Keys have no spaces, and the whitespace-stripped match is used as the key. The comparer
    /// ignores case, so "BLOOD MOON" becomes "BLOODMOON" and still finds "BloodMoon".
    /// </summary>
    private static readonly Dictionary<string, string> NazwyPogod =
        new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
    {
        { "Clear", "Bez zjawisk" }, { "None", "Bez zjawisk" }, { "Rainy", "Deszcz" },
        { "Stormy", "Burza" }, { "Flooded", "Powódź" }, { "Foggy", "Mgła" },
        { "Eclipsed", "Zaćmienie" }, { "DustClouds", "Chmury pyłu" }, { "Heatwave", "Fala upałów" },
        { "Snowfall", "Opady śniegu" }, { "SolarFlare", "Rozbłysk słoneczny" },
        { "Earthquakes", "Trzęsienia ziemi" }, { "Minefield", "Pole minowe" },
        { "Blizzard", "Zamieć" }, { "Hurricane", "Huragan" }, { "ToxicSmog", "Toksyczny smog" },
        { "Hallowed", "Nawiedzenie" }, { "Forsaken", "Opuszczenie" }, { "BloodMoon", "Krwawy Księżyc" },
        { "MajoraMoon", "Księżyc Majory" }
    };
    private const RegexOptions BezWielkosciLiter = RegexOptions.CultureInvariant | RegexOptions.IgnoreCase;
    /// <summary>
    /// Set by Wlacz and read on every refresh, so Wlacz must run before the postfix fires.
    /// </summary>
    private static FieldInfo poleEkranu;

    internal static void Wlacz(Harmony harmony)
    {
        System.Type startOfRound = AccessTools.TypeByName("StartOfRound");
        MethodInfo odswierz = AccessTools.Method(startOfRound, "SetMapScreenInfoToCurrentLevel");
        poleEkranu = AccessTools.Field(startOfRound, "screenLevelDescription");
        if (odswierz == null || poleEkranu == null)
        {
            throw new System.MissingMemberException("Nie znaleziono tekstu monitora statku.");
        }
        HarmonyMethod postfix = new HarmonyMethod(typeof(PolskieEkrany), "MonitorPoAktualizacji");
        // A negative priority and the after list make this postfix run after the other postfixes,
        // including those from "baconterminal", so it sees their final text.
        postfix.priority = -200;
        postfix.after = new string[] { "baconterminal" };
        harmony.Patch(odswierz, postfix: postfix);
    }

    internal static string TlumaczMonitor(string tekst)
    {
        if (string.IsNullOrEmpty(tekst))
        {
            return tekst;
        }
        string[] linie = tekst.Split('\n');
        for (int i = 0; i < linie.Length; i++)
        {
            Match dopasowanie = Etykieta.Match(linie[i]);
            if (!dopasowanie.Success)
            {
                continue;
            }
            string nazwa = dopasowanie.Groups["nazwa"].Value;
            // The value starts right after the matched colon. Lines that don't match keep their
            // text exactly.
            string wartosc = linie[i].Substring(dopasowanie.Length);
            if (wartosc.IndexOf('<') < 0)
            {
                wartosc = TlumaczWartosc(nazwa, wartosc);
            }
            else
            {
                string[] fragmenty = FragmentyTekstu.Split(wartosc);
                // Only even indices are translated, so tag contents such as colour names are never
                // rewritten.
                for (int f = 0; f < fragmenty.Length; f += 2)
                {
                    fragmenty[f] = TlumaczWartosc(nazwa, fragmenty[f]);
                }
                wartosc = string.Concat(fragmenty);
            }
            // Naglowki is looked up with the matched casing, which works because both the regex
            // and the dictionary ignore case. For example, "WEATHER" gives "POGODA" and "Weather"
            // gives "Pogoda".
            linie[i] = dopasowanie.Groups["format"].Value + ZachowajWielkoscLiter(nazwa, Naglowki[nazwa]) +
                       ":" + wartosc;
        }
        return string.Join("\n", linie);
    }

    private static string TlumaczWartosc(string etykieta, string wartosc)
    {
        // The ORBITING value and unknown headings pass through unchanged. CONDITIONS and FAUNA
        // replace only exact sentences, with exact casing.
        switch (etykieta.ToUpperInvariant())
        {
            case "WEATHER":
                return Pogody.Replace(wartosc, delegate(Match m)
                {
                    string klucz = Regex.Replace(m.Value, @"\s+", "");
                    return ZachowajWielkoscLiter(m.Value, NazwyPogod[klucz]);
                });
            case "MULTIPLIERS":
                return Regex.Replace(wartosc, @"\bnone\b",
                    delegate(Match m) { return ZachowajWielkoscLiter(m.Value, "brak"); }, BezWielkosciLiter);
            case "POPULATION":
                return Regex.Replace(wartosc, @"\babandoned\b",
                    delegate(Match m) { return ZachowajWielkoscLiter(m.Value, "Brak ludności"); },
                    BezWielkosciLiter);
            case "CONDITIONS":
                return wartosc.Replace("Arid. Thick haze, worsened by industrial artifacts.",
                                       "Sucho. Gęsta mgła znad terenów przemysłowych.");
            case "FAUNA":
                return wartosc.Replace("Dominated by a few species.", "Dominuje kilka gatunków.");
            default:
                return wartosc;
        }
    }

    private static string ZachowajWielkoscLiter(string oryginal, string polski)
    {
        // A word already all in capitals gets a capitalised translation; any other casing gets the
        // dictionary form. A string without letters equals its upper-case form and so also gets
        // the capitalised translation.
        return oryginal == oryginal.ToUpperInvariant() ? polski.ToUpperInvariant() : polski;
    }

    private static void MonitorPoAktualizacji(object __instance)
    {
        // If the field holds no TMP_Text the postfix does nothing.
        TMP_Text monitor = poleEkranu.GetValue(__instance) as TMP_Text;
        if (monitor == null)
        {
            return;
        }
        string oryginal = monitor.text;
        string polski = TlumaczMonitor(oryginal);
        // The label is written only when the translation changed something.
        if (polski != oryginal)
        {
            monitor.text = polski;
        }
    }
}
