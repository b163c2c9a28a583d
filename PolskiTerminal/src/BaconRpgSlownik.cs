/*
 * Loads a tab-separated dictionary into three stores: exact phrases, regex rules from lines
 * starting with "r:", and templates built from exact keys that contain format placeholders.
 * Tlumacz is the entry point. It checks the cache, translates the whole trimmed text, then
 * translates again the pieces between markup tags and between section separators, and caches short
 * results. TlumaczBezOdstepow tries its strategies in a fixed order and returns on the first one
 * that changes the text. Szukaj upper-cases the translation for all-caps keys. TlumaczKwote is a
 * separate static step that rewrites dollar amounts with a złoty suffix.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

internal sealed class BaconRpgSlownik
{
    /// <summary>
    /// When the cache reaches this size it is emptied in one go, not trimmed entry by entry.
    /// </summary>
    private const int LimitPamieci = 2048;
    private const int LimitDlugosciWpisu = 512;
    private static readonly string[] SeparatorListy = { ", " };
    /// <summary>
    /// A leading run of these symbols plus any spaces or tabs is kept verbatim while the rest of
    /// the text is translated.
    /// </summary>
    private static readonly Regex Ozdoba = new(@"^[★◆◇♦✦❖•>]+[ \t]*");
    /// <summary>
    /// The capturing group makes Regex.Split keep each tag in the output at an odd index, so even
    /// indices hold the plain text between tags.
    /// </summary>
    private static readonly Regex Znaczniki = new("(<[^<>]+>)");
    /// <summary>
    /// This is captured too, so Split keeps each separator (a middle dot with the whitespace around
    /// it, or a newline) at an odd index.
    /// </summary>
    private static readonly Regex Sekcje = new("(\\s*·\\s*|\\n)");
    private static readonly Regex Dzial = new(@"^(JOIN|LOCK IN|TRANSFER (?:TO|FROM))\s+(.+)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex ZdolnoscDzialu = new(@"^(.+?) \((Scout|Hauler|Security|Operator|Medic|Engineer|Hacker|Unemployed)\)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// An optional " zł" that already follows the amount is consumed, so "$5 zł" becomes "5 zł"
    /// rather than "5 zł zł".
    /// </summary>
    private static readonly Regex Kwota = new(@"\$(\d+(?:[,. ]\d+)*)(?:\s+zł\b)?", RegexOptions.CultureInvariant);
    private static readonly Regex Odblokowanie = new(@"^Unlock it: (.+?)\. (.+) \((\d+/\d+)\)$");
    private static readonly Regex PelnyDzial = new(@"^Every slot in (.+?) is taken\. Unemployed always has room\.$");
    private static readonly Regex ZwrotPunktow = new(@"^A transfer gives back the points you spent in (.+?)\.$");
    private static readonly Regex ZablokowanyDzial = new(@"^You're locked in to (.+?) for this run\.$");
    private static readonly Regex NazwanaZdolnosc = new(@"^(NEEDS |ACHIEVEMENT: |BADGE EARNED |WEARING )(.+)$");
    /// <summary>
    /// Matches {0}, {1,-5} and {2:N0}, but the lookarounds skip escaped forms such as {{0}}.
    /// </summary>
    private static readonly Regex ArgumentFormatu = new(@"(?<!\{)\{(\d+)(?:,-?\d+)?(?::[^{}]+)?\}(?!\})");
    /// <summary>
    /// Keys are case-insensitive, so "Scout" and "SCOUT" are one entry, and Szukaj restores
    /// capitals for all-caps input.
    /// </summary>
    private readonly Dictionary<string, string> teksty = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<KeyValuePair<Regex, string>> reguly = new();
    /// <summary>
    /// Holds regexes built from placeholder keys; the constructor sorts them longest pattern first
    /// so the more specific ones are tried earlier.
    /// </summary>
    private readonly List<KeyValuePair<Regex, string>> wzorce = new();
    private readonly Dictionary<string, string> pamiec = new(StringComparer.Ordinal);

    internal BaconRpgSlownik(string sciezka)
    {
        foreach (var linia in File.ReadLines(sciezka))
        {
            if (string.IsNullOrWhiteSpace(linia) || linia.StartsWith("#", StringComparison.Ordinal)) continue;

            // Splits at the first tab only, so the Polish side may itself contain tabs.
            var para = linia.Split(new[] { '\t' }, 2);
            // A bad line throws and stops the whole load rather than being skipped.
            if (para.Length != 2 || para[0].Length == 0 || para[1].Length == 0)
                throw new FormatException("Brak pary tekstów BaconRPG: " + linia);

            // A literal backslash-n in the file becomes a real newline so entries can match
            // multi-line game text.
            var polski = para[1].Replace("\\n", "\n");
            // For a regex rule the Polish text is used as a Match.Result pattern, so $1 and
            // similar refer to the rule's groups.
            if (para[0].StartsWith("r:", StringComparison.Ordinal))
                reguly.Add(new KeyValuePair<Regex, string>(
                    new Regex(para[0].Substring(2), RegexOptions.CultureInvariant),
                    polski));
            else
            {
                // Add throws on a key that repeats, ignoring case.
                teksty.Add(para[0].Replace("\\n", "\n"), polski);
                DodajWzorzec(para[0].Replace("\\n", "\n"), polski);
            }
        }

        wzorce.Sort((a, b) => b.Key.ToString().Length.CompareTo(a.Key.ToString().Length));
    }

    /// <summary>
    /// Turns a key such as "Level {0} of {1}" into an anchored pattern with lazy named groups arg0
    /// and arg1; the Polish text's own {0} and {1} become ${arg0} and ${arg1}.
    /// </summary>
    private void DodajWzorzec(string oryginal, string polski)
    {
        var argumenty = ArgumentFormatu.Matches(oryginal);
        // Keys without placeholders, or with fewer than two letters such as "{0}%", get no
        // template.
        if (argumenty.Count == 0 || oryginal.Where(char.IsLetter).Count() < 2) return;

        var wzorzec = new StringBuilder("^");
        var nazwy = new HashSet<string>();
        var koniecOstatniego = 0;
        foreach (Match dopasowanie in argumenty)
        {
            wzorzec.Append(Regex.Escape(oryginal.Substring(koniecOstatniego, dopasowanie.Index - koniecOstatniego)));
            var nazwa = "arg" + dopasowanie.Groups[1].Value;
            // A repeated index becomes a backreference, so "{0} vs {0}" matches only when both
            // sides are the same text.
            wzorzec.Append(nazwy.Add(nazwa) ? "(?<" + nazwa + ">.*?)" : @"\k<" + nazwa + ">");
            koniecOstatniego = dopasowanie.Index + dopasowanie.Length;
        }

        wzorzec.Append(Regex.Escape(oryginal.Substring(koniecOstatniego))).Append("$");
        // Literal dollar signs in the Polish text are doubled so Match.Result keeps them; any
        // width or format suffix on a Polish placeholder is dropped.
        var zamiennik = ArgumentFormatu.Replace(
            polski.Replace("$", "$$"),
            m => "${arg" + m.Groups[1].Value + "}");
        wzorce.Add(new KeyValuePair<Regex, string>(
            new Regex(wzorzec.ToString(), RegexOptions.CultureInvariant),
            zamiennik));
    }

    /// <summary>
    /// Templates are not counted because each one comes from an exact entry that is already
    /// counted.
    /// </summary>
    internal int Count => teksty.Count + reguly.Count;

    internal IEnumerable<string[]> EksportujWzorce() =>
        wzorce.Select(w => new[] { w.Key.ToString(), w.Value });

    internal string Tlumacz(string tekst)
    {
        // Null or blank input is returned as it is and is never cached.
        if (string.IsNullOrWhiteSpace(tekst)) return tekst;
        if (pamiec.TryGetValue(tekst, out var zapisana)) return zapisana;

        // The whole text is tried first so entries that contain tags or separators can still match
        // intact.
        var przetlumaczone = TlumaczFragment(tekst);
        if (przetlumaczone.IndexOf('<') >= 0)
        {
            // For example "<b>Scout</b> ready" splits into "", "<b>", "Scout", "</b>", " ready",
            // and only the even slots are translated.
            var znaczniki = Znaczniki.Split(przetlumaczone);
            for (var i = 0; i < znaczniki.Length; i += 2) znaczniki[i] = TlumaczFragment(znaczniki[i]);
            przetlumaczone = string.Concat(znaczniki);
        }
        if (przetlumaczone.IndexOf('·') >= 0 || przetlumaczone.IndexOf('\n') >= 0)
        {
            var sekcje = Sekcje.Split(przetlumaczone);
            for (var i = 0; i < sekcje.Length; i += 2) sekcje[i] = TlumaczFragment(sekcje[i]);
            przetlumaczone = string.Concat(sekcje);
        }

        // Long inputs or results are not cached, which keeps the 2048-entry cache small.
        if (tekst.Length <= LimitDlugosciWpisu && przetlumaczone.Length <= LimitDlugosciWpisu)
        {
            if (pamiec.Count >= LimitPamieci) pamiec.Clear();
            pamiec[tekst] = przetlumaczone;
        }
        return przetlumaczone;
    }

    private string TlumaczFragment(string wartosc)
    {
        var bezOdstepow = wartosc.Trim();
        if (bezOdstepow.Length == 0) return wartosc;

        var przetlumaczone = TlumaczBezOdstepow(bezOdstepow);
        // An unchanged result returns the original text with its whitespace, and the same instance
        // when nothing was trimmed.
        if (przetlumaczone == bezOdstepow) return wartosc;
        if (ReferenceEquals(bezOdstepow, wartosc)) return przetlumaczone;

        // This loop cannot overrun because the trimmed text is non-empty, so a non-whitespace
        // character exists.
        var poczatek = 0;
        while (char.IsWhiteSpace(wartosc[poczatek])) poczatek++;
        // Puts back the original leading and trailing whitespace, so "  Scout " keeps its two
        // leading spaces and one trailing space around the translation.
        return wartosc.Substring(0, poczatek) + przetlumaczone + wartosc.Substring(poczatek + bezOdstepow.Length);
    }

    private string TlumaczBezOdstepow(string tekst)
    {
        if (Szukaj(tekst, out var polski)) return polski;

        var ozdoba = Ozdoba.Match(tekst);
        if (ozdoba.Success)
        {
            var reszta = tekst.Substring(ozdoba.Length);
            var przetlumaczonaReszta = TlumaczBezOdstepow(reszta);
            // The decoration is put back only if the rest changed; otherwise the other strategies
            // run on the full text.
            if (przetlumaczonaReszta != reszta) return ozdoba.Value + przetlumaczonaReszta;
        }

        var dzial = Dzial.Match(tekst);
        // Applies only when the department name is itself a dictionary entry; "transfer from X"
        // upper-cases to "TRANSFER FROM" and takes the last branch.
        if (dzial.Success && Szukaj(dzial.Groups[2].Value, out polski))
        {
            var akcja = dzial.Groups[1].Value.ToUpperInvariant();
            var prefiks = akcja == "JOIN" ? "DOŁĄCZ DO DZIAŁU: "
                : akcja == "LOCK IN" ? "WYBIERZ DZIAŁ: "
                : akcja == "TRANSFER TO" ? "PRZENIEŚ DO: "
                : "PRZENIESIENIE Z: ";
            return prefiks + polski.ToUpperInvariant();
        }

        var zdolnoscDzialu = ZdolnoscDzialu.Match(tekst);
        if (zdolnoscDzialu.Success)
            return TlumaczBezOdstepow(zdolnoscDzialu.Groups[1].Value) + " (" +
                   ZnajdzLubZachowaj(zdolnoscDzialu.Groups[2].Value) + ")";

        var odblokowanie = Odblokowanie.Match(tekst);
        if (odblokowanie.Success)
            return "Odblokuj: " + ZnajdzLubZachowaj(odblokowanie.Groups[1].Value) + ". " +
                   ZnajdzLubZachowaj(odblokowanie.Groups[2].Value) + " (" +
                   odblokowanie.Groups[3].Value + ")";

        var pelnyDzial = PelnyDzial.Match(tekst);
        if (pelnyDzial.Success)
            return "Brak miejsc w dziale „" + ZnajdzLubZachowaj(pelnyDzial.Groups[1].Value) + "”. " +
                   "Zawsze możesz zostać bez przydziału.";

        var zwrotPunktow = ZwrotPunktow.Match(tekst);
        if (zwrotPunktow.Success)
            return "Odzyskasz punkty wydane w dziale „" + ZnajdzLubZachowaj(zwrotPunktow.Groups[1].Value) + "”.";

        var zablokowanyDzial = ZablokowanyDzial.Match(tekst);
        if (zablokowanyDzial.Success)
            return "Twój dział na tę rozgrywkę: " + ZnajdzLubZachowaj(zablokowanyDzial.Groups[1].Value) + ".";

        var nazwanaZdolnosc = NazwanaZdolnosc.Match(tekst);
        if (nazwanaZdolnosc.Success)
        {
            var wartosc = nazwanaZdolnosc.Groups[2].Value;
            // Falls through to the later strategies when the inner value has no translation.
            var przetlumaczonaWartosc = TlumaczBezOdstepow(wartosc);
            if (przetlumaczonaWartosc != wartosc)
            {
                var prefiks = nazwanaZdolnosc.Groups[1].Value;
                return (prefiks == "NEEDS " ? "WYMAGA: "
                    : prefiks == "ACHIEVEMENT: " ? "OSIĄGNIĘCIE: "
                    : prefiks == "BADGE EARNED " ? "ZDOBYTO ODZNAKĘ: "
                    : "ZAŁOŻONO: ") + przetlumaczonaWartosc;
            }
        }

        // Every comma-separated part must have a different translation; for "A, B, C" with C
        // unknown the loop stops at index 2 and the list is not used.
        if (tekst.IndexOf(", ", StringComparison.Ordinal) >= 0)
        {
            var czesci = tekst.Split(SeparatorListy, StringSplitOptions.None);
            int indeks;
            for (indeks = 0; indeks < czesci.Length; indeks++)
            {
                if (!Szukaj(czesci[indeks], out polski) || polski == czesci[indeks]) break;
                czesci[indeks] = polski;
            }
            if (indeks == czesci.Length) return string.Join(", ", czesci);
        }

        // The first matching template wins, so the longest pattern takes priority.
        foreach (var regula in wzorce)
        {
            var dopasowanie = regula.Key.Match(tekst);
            if (!dopasowanie.Success) continue;
            return dopasowanie.Result(regula.Value);
        }

        // Regex rules are tried last, in file order.
        foreach (var regula in reguly)
        {
            var dopasowanie = regula.Key.Match(tekst);
            if (!dopasowanie.Success) continue;
            return dopasowanie.Result(regula.Value);
        }

        // Pieces produced by this split contain no separators, so the recursion through
        // TlumaczFragment ends.
        if (tekst.IndexOf('·') >= 0 || tekst.IndexOf('\n') >= 0)
        {
            var sekcje = Sekcje.Split(tekst);
            for (var i = 0; i < sekcje.Length; i += 2) sekcje[i] = TlumaczFragment(sekcje[i]);
            return string.Concat(sekcje);
        }

        return tekst;
    }

    private bool Szukaj(string tekst, out string pl)
    {
        if (!teksty.TryGetValue(tekst, out pl)) return false;
        // Only text with cased letters, all of them capitals, gets an upper-cased translation.
        if (tekst == tekst.ToUpperInvariant() && tekst != tekst.ToLowerInvariant()) pl = pl.ToUpperInvariant();
        return true;
    }

    private string ZnajdzLubZachowaj(string tekst) =>
        Szukaj(tekst, out var polski) ? polski : tekst;

    /// <summary>
    /// Works without any dictionary; "$1,200" becomes "1,200 zł" and null stays null.
    /// </summary>
    internal static string TlumaczKwote(string wartosc) =>
        wartosc == null ? null : Kwota.Replace(wartosc, "$1 zł");
}
