/*
 * Translates terminal text line by line, using a tab-separated dictionary file loaded in the
 * constructor. Each line is split around rich-text tags, and each text fragment has its border
 * characters and outer spaces removed before translation and put back afterwards. A fragment first
 * tries an exact match in teksty. Failing that, the first pattern from wzorce that changes it is
 * applied, followed by column-name replacement on table header rows and weather-name translation
 * through PolskieEkrany.TlumaczNazwePogody.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

/// <summary>Tłumacz wierszy terminala. Zachowuje szerokości kolumn i obramowania.</summary>
internal sealed class TerminalWiersze
{
    static readonly Regex Fragmenty = new Regex(@"(<[^<>]+>)");
    /// <summary>
    /// Splits a fragment into leading border, core and trailing border; for example, "║  Rend   ║"
    /// gives "║  ", "Rend" and "   ║".
    /// </summary>
    static readonly Regex Obramowanie = new Regex(@"^([\s║╢╟│╭╮*]*)(.*?)([\s║╢╟│╮╯╰]*)$");
    /// <summary>
    /// Matches a first cell of one or two words that is followed by at least two spaces or by the
    /// end of the fragment.
    /// </summary>
    static readonly Regex KomorkaPogody = new Regex(@"^(\s*)([\p{L}]+(?:[ -][\p{L}]+)?)(?=\s{2,}|\s*$)");
    /// <summary>
    /// Matches a parenthesized trailing label, such as "(Foggy)", at the end of the fragment.
    /// </summary>
    static readonly Regex PogodaWLabelce = new Regex(@"\(([^()\r\n]+)\)\s*$");
    /// <summary>
    /// Matches Polish prefixes, so it only takes effect after dictionary or pattern output has
    /// produced them.
    /// </summary>
    static readonly Regex PogodaTrasy = new Regex(@"^((?:Aktualna pogoda|Czas na księżycu|Pogoda):\s*)([^.]+)(\.?$)");
    /// <summary>
    /// The spaces after a column name are taken too, so a longer Polish name fills them and the
    /// next column stays where it was.
    /// </summary>
    static readonly Regex Kolumny = new Regex(@"\b(Name|Price|Owned|Two-handed\?|MOON|PRICE|WEATHER|OWNED)(?=\s|\||$)( *)");
    /// <summary>
    /// Recognizes store and moon-catalog header rows; it is checked against the whole line with
    /// tags removed.
    /// </summary>
    static readonly Regex WierszNaglowka = new Regex(@"^(?:\|?\s*Name\s+.*\bPrice\b|MOON\s{2,}(?:PRICE\s{2,})?WEATHER\b)");
    static readonly Dictionary<string, string> NazwyKolumn = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        { "Name", "Nazwa" }, { "Price", "Cena" }, { "Owned", "Szt." },
        { "Two-handed?", "Oburęczny?" }, { "MOON", "CEL" }, { "PRICE", "CENA" },
        { "WEATHER", "POGODA" }, { "OWNED", "SZT." }
    };

    readonly Dictionary<string, string> teksty = new Dictionary<string, string>(StringComparer.Ordinal);
    readonly List<KeyValuePair<Regex, string>> wzorce = new List<KeyValuePair<Regex, string>>();

    internal TerminalWiersze(string sciezka)
    {
        foreach (string wiersz in File.ReadLines(sciezka))
        {
            // Empty lines and lines starting with '#' are skipped.
            if (wiersz.Length == 0 || wiersz[0] == '#') continue;
            int podzial = wiersz.IndexOf('\t');
            // The source is taken up to the first tab, so the replacement may itself contain tabs;
            // a missing tab, an empty key or an empty value aborts loading.
            if (podzial <= 0 || podzial == wiersz.Length - 1)
            {
                throw new InvalidDataException("Nieprawidłowy wiersz słownika terminala: " + wiersz);
            }
            string źródło = wiersz.Substring(0, podzial);
            // A literal backslash-n in the file becomes a real line break in the output.
            string wynik = wiersz.Substring(podzial + 1).Replace("\\n", "\n");
            if (źródło.StartsWith("r:", StringComparison.Ordinal))
            {
                wzorce.Add(new KeyValuePair<Regex, string>(
                    new Regex(źródło.Substring(2), RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(75)),
                    wynik));
            }
            else
            {
                // A duplicate exact key makes Add throw, which aborts loading.
                teksty.Add(źródło, wynik);
            }
        }
    }

    internal string Tlumacz(string tekst, bool katalogKsiezycow)
    {
        string[] linie = tekst.Split('\n');
        for (int indeks = 0; indeks < linie.Length; indeks++)
        {
            string linia = linie[indeks];
            if (string.IsNullOrWhiteSpace(linia)) continue;
            string bezRichText = Fragmenty.Replace(linia, "").Trim();
            // The header flag is computed once per line and applied to every fragment, since tags
            // can split the header words.
            bool naglowek = WierszNaglowka.IsMatch(bezRichText);
            if (linia.IndexOf('<') < 0)
            {
                linie[indeks] = TlumaczFragment(linia, naglowek, katalogKsiezycow);
            }
            else
            {
                string[] fragmenty = Fragmenty.Split(linia);
                for (int numer = 0; numer < fragmenty.Length; numer += 2)
                {
                    fragmenty[numer] = TlumaczFragment(fragmenty[numer], naglowek, katalogKsiezycow);
                }
                linie[indeks] = string.Concat(fragmenty);
            }
        }
        return string.Join("\n", linie);
    }

    string TlumaczFragment(string tekst, bool kolumny, bool katalogKsiezycow)
    {
        // Whitespace-only pieces, including the empty strings Split produces around tags, are
        // returned as they are.
        if (string.IsNullOrWhiteSpace(tekst)) return tekst;
        Match obramowanie = Obramowanie.Match(tekst);
        string rdzen = obramowanie.Groups[2].Value;

        string przetłumaczony;
        // An exact hit skips every later step, including column and weather handling.
        if (!teksty.TryGetValue(rdzen, out przetłumaczony))
        {
            przetłumaczony = rdzen;
            foreach (var wzorzec in wzorce)
            {
                string nowy = wzorzec.Key.Replace(przetłumaczony, wzorzec.Value);
                if (!string.Equals(nowy, przetłumaczony, StringComparison.Ordinal))
                {
                    przetłumaczony = nowy;
                    // Only the first pattern that changes the text is applied.
                    break;
                }
            }
            if (kolumny)
            {
                przetłumaczony = Kolumny.Replace(
                    przetłumaczony,
                    m => (NazwyKolumn[m.Groups[1].Value] + (m.Groups[2].Length > 0 ? " " : "")).PadRight(m.Length));
            }
            przetłumaczony = PogodaTrasy.Replace(
                przetłumaczony,
                m => m.Groups[1].Value + PolskieEkrany.TlumaczNazwePogody(m.Groups[2].Value) + m.Groups[3].Value);
            // Weather cells and labels are only rewritten when the caller marks the text as the
            // moon catalog; names that are not weathers pass through unchanged.
            if (katalogKsiezycow)
            {
                przetłumaczony = KomorkaPogody.Replace(
                    przetłumaczony,
                    m => m.Groups[1].Value + PolskieEkrany.TlumaczNazwePogody(m.Groups[2].Value));
                przetłumaczony = PogodaWLabelce.Replace(
                    przetłumaczony,
                    m => "(" + PolskieEkrany.TlumaczNazwePogody(m.Groups[1].Value) + ")");
            }
        }
        return obramowanie.Groups[1].Value + przetłumaczony + obramowanie.Groups[3].Value;
    }
}
