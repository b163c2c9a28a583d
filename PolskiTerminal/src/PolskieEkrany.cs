/*
 * Translates the ship monitor's level description into Polish after the game has filled it in.
 * Wlacz finds the game's update method and text field by name through reflection and attaches
 * MonitorPoAktualizacji as a Harmony postfix. The field handle is kept in poleEkranu, so Wlacz
 * must run before the postfix can fire. The postfix runs the TextMeshPro text through
 * TlumaczMonitor, which rewrites only lines that start with a known label and hands each value to
 * TlumaczWartosc for a per-label rule. TlumaczNazwePogody is also called by the terminal
 * translator.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

/// <summary>
/// Tłumaczy etykiety ORBITING, WEATHER, MULTIPLIERS, POPULATION, CONDITIONS i FAUNA na ekranie głównym monitora wraz z wybranymi wartościami. Etykiety są analizowane niezależnie od wielkości liter, a znaczniki formatowania są zachowywane.
/// </summary>
internal static class PolskieEkrany
{
    /// <summary>
    /// Every pattern here and the per-label value patterns match case-insensitively and
    /// independently of the current culture.
    /// </summary>
    const RegexOptions BezWielkosciLiter = RegexOptions.CultureInvariant | RegexOptions.IgnoreCase;
    /// <summary>
    /// Matches a label at the start of a line, optionally preceded by whitespace and rich-text
    /// tags, which are captured as "format" so they can be put back unchanged.
    /// </summary>
    static readonly Regex Etykieta = new Regex(
        @"^(?<format>\s*(?:<[^<>]+>\s*)*)(?<nazwa>ORBITING|WEATHER|MULTIPLIERS|POPULATION|CONDITIONS|FAUNA):",
        BezWielkosciLiter);
    /// <summary>
    /// The capturing group makes Regex.Split keep each tag in the result, so text sits at even
    /// indexes and tags at odd indexes.
    /// </summary>
    static readonly Regex FragmentyTekstu = new Regex(@"(<[^<>]+>)");
    /// <summary>
    /// Two-word names allow any whitespace, including none, between the words; the match is later
    /// stripped of whitespace before the dictionary lookup.
    /// </summary>
    static readonly Regex Pogody = new Regex(@"\b(?:Clear|None|Rainy|Stormy|Flooded|Foggy|Eclipsed|Dust\s*Clouds|Heatwave|Snowfall|Solar\s*Flare|Earthquakes|Minefield|Blizzard|Hurricane|Toxic\s*Smog|Hallowed|Forsaken|Blood\s*Moon|Majora\s*Moon)\b", BezWielkosciLiter);
    /// <summary>
    /// The case-insensitive comparer lets an upper-case label such as "ORBITING" find the
    /// mixed-case key.
    /// </summary>
    static readonly Dictionary<string, string> Naglowki = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
    {
        { "Orbiting", "Na orbicie" },
        { "Weather", "Pogoda" },
        { "Multipliers", "Mnożniki" },
        { "Population", "Ludność" },
        { "Conditions", "Warunki" },
        { "Fauna", "Fauna" }
    };
    /// <summary>
    /// Keys have no spaces or hyphens because every lookup strips them first; for example, "Dust
    /// Clouds" becomes "DustClouds".
    /// </summary>
    static readonly Dictionary<string, string> NazwyPogod = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
    {
        { "Clear", "Bez zjawisk" },
        { "None", "Bez zjawisk" },
        { "Rainy", "Deszcz" },
        { "Stormy", "Burza" },
        { "Flooded", "Powódź" },
        { "Foggy", "Mgła" },
        { "Eclipsed", "Zaćmienie" },
        { "DustClouds", "Chmury pyłu" },
        { "Heatwave", "Fala upałów" },
        { "Snowfall", "Opady śniegu" },
        { "SolarFlare", "Rozbłysk słoneczny" },
        { "Earthquakes", "Trzęsienia ziemi" },
        { "Minefield", "Pole minowe" },
        { "Blizzard", "Zamieć" },
        { "Hurricane", "Huragan" },
        { "ToxicSmog", "Toksyczny smog" },
        { "Hallowed", "Nawiedzenie" },
        { "Forsaken", "Opuszczenie" },
        { "BloodMoon", "Krwawy Księżyc" },
        { "MajoraMoon", "Księżyc Majory" },
        { "mildweather", "Bez zjawisk" },
        { "Locked", "Zablokowany" }
    };

    /// <summary>
    /// Set by Wlacz and read by the postfix on every monitor update.
    /// </summary>
    static FieldInfo poleEkranu;

    /// <summary>
    /// Strips whitespace and hyphens and looks the name up case-insensitively; an unknown name
    /// comes back unchanged, for example "Solar-Flare" gives "Rozbłysk słoneczny" and a moon name
    /// stays as it is.
    /// </summary>
    internal static string TlumaczNazwePogody(string tekst)
    {
        string wynik;
        return NazwyPogod.TryGetValue(Regex.Replace(tekst, @"[\s-]+", ""), out wynik) ? wynik : tekst;
    }

    /// <summary>Podpina tłumaczenie pod aktualizację tekstu monitora statku.</summary>
    internal static void Wlacz(Harmony harmony)
    {
        var startOfRoundType = AccessTools.TypeByName("StartOfRound");
        MethodInfo aktualizacja = AccessTools.Method(startOfRoundType, "SetMapScreenInfoToCurrentLevel");
        poleEkranu = AccessTools.Field(startOfRoundType, "screenLevelDescription");
        // Both members are needed; failing loudly here stops the patch from being applied with a
        // null field handle.
        if (aktualizacja == null || poleEkranu == null)
        {
            throw new System.MissingMemberException("Nie znaleziono tekstu monitora statku.");
        }

        // A priority of -200 makes this postfix run late among postfixes, and it is also ordered
        // after the Harmony patch with the given ID, so it sees the text other patches produced.
        var postfiks = new HarmonyMethod(typeof(PolskieEkrany), nameof(MonitorPoAktualizacji));
        postfiks.priority = -200;
        postfiks.after = new[] { "baconterminal" };
        harmony.Patch(aktualizacja, postfix: postfiks);
    }

    /// <summary>Tłumaczy surowy tekst monitora bez zmiany kolejności linii ani odstępów.</summary>
    internal static string TlumaczMonitor(string tekst)
    {
        // Null or empty text is returned untouched.
        if (string.IsNullOrEmpty(tekst)) return tekst;
        string[] linie = tekst.Split('\n');
        for (int indeks = 0; indeks < linie.Length; indeks++)
        {
            var nagłówek = Etykieta.Match(linie[indeks]);
            if (!nagłówek.Success) continue;
            string nazwa = nagłówek.Groups["nazwa"].Value;
            string wartość = linie[indeks].Substring(nagłówek.Length);
            // Without tags, the whole value after the colon is translated in one piece.
            if (wartość.IndexOf('<') < 0)
            {
                wartość = TlumaczWartosc(nazwa, wartość);
            }
            else
            {
                // Only the text pieces at even indexes are translated; tags are left untouched.
                // For example, " <b>Rainy</b>" splits into " ", "<b>", "Rainy", "</b>", "".
                string[] fragmenty = FragmentyTekstu.Split(wartość);
                for (int numer = 0; numer < fragmenty.Length; numer += 2)
                {
                    fragmenty[numer] = TlumaczWartosc(nazwa, fragmenty[numer]);
                }
                wartość = string.Concat(fragmenty);
            }
            // Example: "<color=#fff>WEATHER: Rainy" becomes "<color=#fff>POGODA: Deszcz", because
            // the upper-case label keeps its case and "Rainy" does not.
            linie[indeks] = nagłówek.Groups["format"].Value
                            + ZachowajWielkoscLiter(nazwa, Naglowki[nazwa])
                            + ":" + wartość;
        }
        return string.Join("\n", linie);
    }

    static string ZachowajWielkoscLiter(string oryginal, string polski)
    {
        // An all-upper-case source gives an all-upper-case translation, so "NONE" gives "BRAK"
        // while "None" gives "brak"; anything else takes the dictionary's casing.
        return oryginal == oryginal.ToUpperInvariant() ? polski.ToUpperInvariant() : polski;
    }

    static string TlumaczWartosc(string etykieta, string wartosc)
    {
        switch (etykieta.ToUpperInvariant())
        {
            case "WEATHER":
                // Every name Pogody can match is a key once whitespace is removed, so this indexer
                // finds a translation for each match.
                return Pogody.Replace(wartosc, m => ZachowajWielkoscLiter(m.Value, NazwyPogod[Regex.Replace(m.Value, @"\s+", "")]));
            case "MULTIPLIERS":
                return Regex.Replace(wartosc, @"\bnone\b", m => ZachowajWielkoscLiter(m.Value, "brak"), BezWielkosciLiter);
            case "POPULATION":
                return Regex.Replace(wartosc, @"\babandoned\b", m => ZachowajWielkoscLiter(m.Value, "Brak ludności"), BezWielkosciLiter);
            case "CONDITIONS":
                // Only this exact sentence is replaced; other descriptions pass through.
                return wartosc.Replace(
                    "Arid. Thick haze, worsened by industrial artifacts.",
                    "Sucho. Gęsta mgła znad terenów przemysłowych.");
            case "FAUNA":
                return wartosc.Replace("Dominated by a few species.", "Dominuje kilka gatunków.");
            default:
                return wartosc;
        }
    }

    static void MonitorPoAktualizacji(object __instance)
    {
        // __instance is the game object whose method just ran; a missing or non-TMP_Text field
        // leaves the screen alone.
        var pole = poleEkranu.GetValue(__instance) as TMP_Text;
        if (pole == null) return;
        string oryginalny = pole.text;
        string polski = TlumaczMonitor(oryginalny);
        // The text is assigned only when something changed, so unchanged screens are not
        // rewritten.
        if (polski != oryginalny) pole.text = polski;
    }
}
