/*
 * Translates the game terminal's English text into Polish by patching Terminal.TextPostProcess
 * through Harmony, and also translates the optional TerminalFormatter store screens when that
 * library is loaded. Awake chooses a resource folder and loads the JSON dictionary into Teksty,
 * keyed by normalized English text. A prefix replaces whole responses and reports success to a
 * postfix through Harmony's __state. The postfix then rewrites short fragments and numeric
 * messages and prefixes the finished text with a marker. A scene-load handler adds a fallback
 * TextMeshPro font so Polish letters render, and OnDestroy undoes the patches and the font
 * registration.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

// Polskie tłumaczenie terminala dla Lethal Company.
// Każdy gotowy tekst, który trafia do Terminal.TextPostProcess, jest porównywany z angielskim wpisem.
// Po znalezieniu dosłownego wpisu zwracamy polski wpis wprost, nie wywołujemy tekstów szablonowych.

[BepInDependency("com.rune580.LethalCompanyInputUtils", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("saltanis.przedmiotykmp", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("baconterminal", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("TerminalFormatter", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("com.github.biodiversitylc.Biodiversity", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("com.elitemastereric.coroner", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("baconrpg", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("gravydevsupreme.xunity.autotranslator", BepInDependency.DependencyFlags.HardDependency)]
[BepInPlugin("local.lethalcompany.polskiterminal", "Lethal Company PL", "1.4.7")]
public sealed class PolskiTerminal : BaseUnityPlugin
{
    // Przekazane tekście jest już gotowym tłumaczeniem. Tłumaczenie biblioteki TerminalFormatter poznajemy po znaczniku.
    private const string ZnacznikGotowegoTekstu = "\u180E";

    /// <summary>
    /// One dictionary row read from JSON, pairing an English text with its Polish replacement.
    /// </summary>
    [Serializable]
    private sealed class Wpis
    {
        public string Original = "", Polish = "";
    }

    /// <summary>
    /// Root of PolskiTerminal.json. The empty default means a file without Entries fails the
    /// emptiness check in Awake.
    /// </summary>
    [Serializable]
    private sealed class Slownik
    {
        public Wpis[] Entries = new Wpis[0];
    }

    /// <summary>
    /// English keys are stored after Normalizuj, so lookups must normalize the incoming text the
    /// same way. Comparison is ordinal, so case and every character must match.
    /// </summary>
    private static readonly Dictionary<string, string> Teksty =
        new Dictionary<string, string>(StringComparer.Ordinal);
    /// <summary>
    /// Literal fragments replaced anywhere inside the final text, unlike Teksty, which only matches
    /// a whole response.
    /// </summary>
    private static readonly Dictionary<string, string> Wstawki = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        { "No data collected on wildlife. Scans are required.",
          "Brak danych o stworzeniach. Zeskanuj je, aby uzupełnić bestiariusz." },
        { "[No items in stock!]",
          "[Brak towaru!]" },
        { "[ALL DATA HAS BEEN CORRUPTED OR OVERWRITTEN]",
          "[WSZYSTKIE DANE ZOSTAŁY USZKODZONE LUB NADPISANE]" },
        { "[No items available]",
          "[Brak dostępnych przedmiotów]" },
        { "[No items stored. While moving an object with B, press X to store it.]",
          "[Schowek jest pusty. Podczas przesuwania przedmiotu klawiszem B naciśnij X, aby go schować.]" },
        { "You have a free warranty!",
          "Masz darmową gwarancję!" },
        { "  //  Price: $",
          "  //  Cena: $" },
        { "mild weather",
          "spokojna pogoda" }
    };

    /// <summary>
    /// Rewrites a discount suffix such as " (25% OFF!)" into " (RABAT 25%!)", keeping the captured
    /// number.
    /// </summary>
    private static readonly Regex Obnizka =
        new Regex(@" \((\d+)% OFF!\)", RegexOptions.CultureInvariant);
    private static readonly Regex Dostawa = new Regex(
        @"(\d+) purchased items on route\.", RegexOptions.CultureInvariant);
    private static readonly Regex SkanStatku = new Regex(
        @"There are (\d+) objects in the ship, totalling at \$([0-9,.]+)\.",
        RegexOptions.CultureInvariant);
    private static readonly Regex SkanZewnatrz = new Regex(
        @"There are (\d+) objects outside the ship, totalling at an approximate value of \$([0-9,.]+)\.",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Fragment pairs for the TerminalFormatter store screens. They are applied in array order with
    /// plain Replace, so an earlier pair changes the text before later pairs are searched.
    /// </summary>
    private static readonly KeyValuePair<string, string>[] SklepFormattera =
    {
        Para("COMPANY STORE", "SKLEP FIRMY"),
        Para("BUY or INFO and an item. Add a number for more.",
            "Wpisz BUY i angielską nazwę przedmiotu, np. BUY Flashlight 2. Wpisz INFO i nazwę, aby zobaczyć opis."),
        Para("CONFIRM PURCHASE", "POTWIERDŹ ZAKUP"),
        Para("Please CONFIRM or DENY the purchase:",
            "Wpisz CONFIRM, aby kupić, lub DENY, aby anulować."),
        Para("You cannot afford this purchase!", "Brakuje kredytów załogi na ten zakup."),
        Para("Thank you for your purchase!", "Dziękujemy za zakup."),
        Para("Your unlockable is now available!", "Zakupione wyposażenie jest już dostępne."),
        Para("after purchase", "po zakupie"),
        Para("YOUR CREDITS:", "KREDYTY ZAŁOGI:"),
        Para("ITEM:", "PRZEDMIOT:"),
        Para("PRICE:", "CENA:"),
        Para("DISCOUNT:", "RABAT:"),
        Para("AMOUNT:", "LICZBA SZTUK:"),
        Para("TOTAL:", "KOSZT:"),
        Para("SUCCESS!", "ZAKUP ZATWIERDZONY")
    };

    /// <summary>
    /// Captures the item list, so "Your items (Shovel, Flashlight) are on their way!" becomes "W
    /// drodze: Shovel, Flashlight."
    /// </summary>
    private static readonly Regex DostawaFormattera = new Regex(
        @"Your (?:item|items) \(([^\r\n]+)\) (?:is on its|are on their) way!");
    /// <summary>
    /// Cached TerminalNode.displayText field. It is null if the field is not found, which disables
    /// the fallback lookup in Przetlumacz.
    /// </summary>
    private static FieldInfo opisWezla;

    private static KeyValuePair<string, string> Para(string en, string pl)
    {
        return new KeyValuePair<string, string>(en, pl);
    }

    /// <summary>
    /// Its id is the plugin GUID, so UnpatchSelf in OnDestroy removes only this plugin's patches.
    /// </summary>
    private Harmony harmony;
    private string zasoby;
    private TMP_FontAsset polskieZnaki;
    /// <summary>
    /// Set before the first load attempt, so a missing or unusable font bundle is tried only once
    /// per session.
    /// </summary>
    private bool probaLadowaniaCzcionki;

    private void Awake()
    {
        GameObject host = gameObject;
        host.hideFlags |= HideFlags.HideAndDontSave; // Tłumaczenie nie pojawia się jako plik w Strukturze.
        string moja = Path.Combine(Path.GetDirectoryName(Info.Location), "Resources");
        // Uses a Resources folder next to the plugin DLL if one exists, otherwise the BepInEx
        // config folder. Both the dictionary and the font bundle are read from here.
        zasoby = Directory.Exists(moja) ? moja : Paths.ConfigPath;
        harmony = new Harmony(Info.Metadata.GUID);
        if (zasoby == moja)
        {
            new PolskieJezykiModow(harmony, Logger, zasoby).Wlacz();
        }

        try { PolskieEkrany.Wlacz(harmony); }
        catch (Exception ex) { Logger.LogWarning("Monitor statku: " + ex.Message); }

        // Niektóre mody wczytują czcionki dopiero w menu. Sprawdzamy przy każdym załadowaniu sceny.
        SceneManager.sceneLoaded += DodajCzcionke;
        // Called once directly so the font is registered even if no scene load follows.
        DodajCzcionke(default(Scene), default(LoadSceneMode));

        string plik = Path.Combine(zasoby, "PolskiTerminal.json");
        try
        {
            Slownik dane;
            using (StreamReader zrodlo = File.OpenText(plik))
            using (JsonTextReader czytnik = new JsonTextReader(zrodlo))
            {
                dane = JsonSerializer.CreateDefault().Deserialize<Slownik>(czytnik);
            }

            // A missing, null or empty dictionary is thrown as an error, so the outer catch logs
            // it and no terminal patch is installed.
            if (dane == null || dane.Entries == null || dane.Entries.Length == 0)
            {
                throw new InvalidDataException("Słownik terminala jest pusty: " + plik);
            }

            foreach (Wpis wpis in dane.Entries)
            {
                // Duplicate English keys do not fail. The later entry overwrites the earlier one.
                Teksty[Normalizuj(wpis.Original)] = wpis.Polish;
            }

            Type terminal = AccessTools.TypeByName("Terminal");
            Type node = AccessTools.TypeByName("TerminalNode");
            opisWezla = AccessTools.Field(node, "displayText");
            MethodInfo metoda = AccessTools.Method(
                terminal, "TextPostProcess", new[] { typeof(string), node });
            if (metoda == null)
            {
                Logger.LogWarning("Brak metody TextPostProcess w tej wersji gry.");
                // Returning here also skips the TerminalFormatter patches below.
                return;
            }

            HarmonyMethod patch = new HarmonyMethod(typeof(PolskiTerminal), "Przetlumacz");
            patch.priority = Priority.Last; // Inne mody mogą wcześniej umieścić w ostatecznym tekście ANSI.
            HarmonyMethod wstawki = new HarmonyMethod(typeof(PolskiTerminal), "PrzetlumaczWstawki");
            wstawki.priority = Priority.Last;
            // Przetlumacz runs as the prefix and PrzetlumaczWstawki as the postfix. The bool set
            // by the prefix reaches the postfix as __state.
            harmony.Patch(metoda, patch, wstawki, null, null, null);
            Logger.LogInfo("Wczytano odpowiedzi terminala: " + Teksty.Count);

            try { WlaczSklepFormattera(); }
            catch (Exception ex) { Logger.LogWarning("Tłumaczenie sklepu TerminalFormatter: " + ex.GetBaseException().Message); }
        }
        catch (Exception ex)
        {
            Logger.LogError("Nie udalo sie wlaczyc tlumaczenia terminala: " + ex);
        }
    }

    /// <summary>
    /// Turns CRLF and lone CR into LF, then trims, so "Hello\r\n" and " Hello\n" produce the same
    /// key.
    /// </summary>
    private static string Normalizuj(string tekst)
    {
        if (tekst.IndexOf('\r') >= 0)
        {
            tekst = tekst.Replace("\r\n", "\n").Replace('\r', '\n');
        }

        return tekst.Trim();
    }

    /// <summary>
    /// Harmony prefix: __0 is the text being processed and __1 the TerminalNode. Being void, it
    /// always lets the original method run. It first looks up the whole text. If that fails, it
    /// looks up the node's displayText and replaces only the trailing part of the text that matches
    /// it.
    /// </summary>
    private static void Przetlumacz(ref string __0, object __1, out bool __state)
    {
        __state = false;
        if (string.IsNullOrEmpty(__0))
        {
            return;
        }

        string polskie;
        if (!Teksty.TryGetValue(Normalizuj(__0), out polskie))
        {
            // The fallback covers text that has extra content added before the node's own
            // description.
            string oryginal = __1 == null || opisWezla == null ? null : opisWezla.GetValue(__1) as string;
            if (string.IsNullOrWhiteSpace(oryginal) || !Teksty.TryGetValue(Normalizuj(oryginal), out polskie))
            {
                return;
            }

            // Niektóre mody dodają przed własnym opisem marker, ścieżkę albo pomoc.
            // Odpowiedź musi kończyć się po tekście gry, ale poprzedzający wiersz ma zostać.
            string angielskie = oryginal.Trim();
            // Uses the last occurrence, so text placed before the game's description is kept, and
            // the translation is applied only if the match is followed by nothing but whitespace.
            // Example: "HEADER\nFoo\n" with displayText "Foo" becomes "HEADER\n" plus the Polish
            // text, and the trailing newline is dropped.
            int miejsce = __0.LastIndexOf(angielskie, StringComparison.Ordinal);
            if (miejsce < 0)
            {
                return;
            }

            for (int i = miejsce + angielskie.Length; i < __0.Length; i++)
            {
                if (!char.IsWhiteSpace(__0[i]))
                {
                    return;
                }
            }

            __0 = __0.Substring(0, miejsce) + polskie;
            __state = true;
            return;
        }

        // On an exact match the surrounding whitespace is kept. For "\n\nHello\n", poczatek is 2
        // and koniec is 7, so the result is "\n\n" + Polish + "\n".
        int poczatek = 0;
        int koniec = __0.Length;
        while (poczatek < koniec && char.IsWhiteSpace(__0[poczatek]))
        {
            poczatek++;
        }
        while (koniec > poczatek && char.IsWhiteSpace(__0[koniec - 1]))
        {
            koniec--;
        }

        __0 = __0.Substring(0, poczatek) + polskie + __0.Substring(koniec);
        __state = true;
    }

    /// <summary>
    /// Harmony postfix on the returned text. It runs whether or not the prefix matched, so
    /// fragments and counts are translated even in otherwise English responses.
    /// </summary>
    private static void PrzetlumaczWstawki(ref string __result, bool __state)
    {
        if (string.IsNullOrEmpty(__result))
        {
            return;
        }

        foreach (KeyValuePair<string, string> para in Wstawki)
        {
            __result = __result.Replace(para.Key, para.Value);
        }

        __result = Obnizka.Replace(__result, " (RABAT $1%!)");
        __result = Dostawa.Replace(__result, "Zakupione przedmioty w drodze: $1.");
        __result = SkanStatku.Replace(
            __result, "Przedmioty na statku: $1. Łączna wartość: $$$2.");
        __result = SkanZewnatrz.Replace(
            __result, "Przedmioty poza statkiem: $1. Szacowana wartość: $$$2.");
        // The marker is added only when the prefix translated the whole response.
        if (__state)
        {
            __result = OznaczGotowyTekst(__result);
        }
    }

    /// <summary>
    /// Hooks TerminalFormatter only if its types are present. It transpiles the node loader so the
    /// marker reaches the start of the text, and it postfixes GetNodeText on each listed store node
    /// type. Missing types or methods are skipped one by one.
    /// </summary>
    private void WlaczSklepFormattera()
    {
        Type typ = AccessTools.TypeByName("TerminalFormatter.TerminalPatches");
        if (typ == null)
        {
            return; // Biblioteka jest dodatkowa, podstawowy terminal ma działać także bez niej.
        }

        MethodInfo ladowanieWezla = AccessTools.DeclaredMethod(typ, "LoadNewTerminalFormatterNode");
        if (ladowanieWezla == null)
        {
            return;
        }

        harmony.Patch(ladowanieWezla,
            transpiler: new HarmonyMethod(typeof(PolskiTerminal), "RozpoznajGotowyTekstFormattera"));

        HarmonyMethod patch = new HarmonyMethod(typeof(PolskiTerminal), "PrzetlumaczSklepFormattera");
        patch.priority = Priority.Last;
        // Orders this postfix after the patches of the Harmony owner "baconterminal", so those
        // patches change the text before the translation pairs are applied.
        patch.after = new[] { "baconterminal" };
        string[] nazwyWezlow = { "Store", "Buy", "BuyAfter", "CannotAfford" };
        foreach (string nazwa in nazwyWezlow)
        {
            Type wezel = AccessTools.TypeByName("TerminalFormatter.Nodes." + nazwa);
            MethodInfo metoda = wezel == null ? null : AccessTools.DeclaredMethod(wezel, "GetNodeText");
            if (metoda != null)
            {
                harmony.Patch(metoda, postfix: patch);
            }
        }
    }

    private static void PrzetlumaczSklepFormattera(ref string __result)
    {
        if (string.IsNullOrEmpty(__result))
        {
            return;
        }

        foreach (KeyValuePair<string, string> para in SklepFormattera)
        {
            __result = __result.Replace(para.Key, para.Value);
        }

        __result = DostawaFormattera.Replace(__result, "W drodze: $1.");
        __result = OznaczGotowyTekst(__result);
    }

    /// <summary>
    /// Idempotent: a text that already starts with the marker is returned unchanged, so repeated
    /// postfixes never stack markers.
    /// </summary>
    private static string OznaczGotowyTekst(string tekst)
    {
        return tekst.StartsWith(ZnacznikGotowegoTekstu, StringComparison.Ordinal)
            ? tekst
            : ZnacznikGotowegoTekstu + tekst;
    }

    /// <summary>
    /// Moves a marker that is preceded only by whitespace to the very start. Example: "\n\n" +
    /// marker + "ABC" becomes marker + "\n\nABC". A marker that is absent, already at index 0, or
    /// preceded by visible text leaves the string unchanged.
    /// </summary>
    private static string PrzeniesZnacznikFormattera(string tekst)
    {
        int pozycja = tekst.IndexOf(ZnacznikGotowegoTekstu, StringComparison.Ordinal);
        if (pozycja <= 0)
        {
            return tekst;
        }

        for (int i = 0; i < pozycja; i++)
        {
            if (!char.IsWhiteSpace(tekst[i]))
            {
                return tekst;
            }
        }

        return ZnacznikGotowegoTekstu + tekst.Remove(pozycja, ZnacznikGotowegoTekstu.Length);
    }

    /// <summary>
    /// After every StringBuilder.ToString() call, it inserts a call to PrzeniesZnacznikFormattera.
    /// That call takes the string on the evaluation stack and pushes the adjusted string back, so
    /// the surrounding IL is unaffected.
    /// </summary>
    private static IEnumerable<CodeInstruction> RozpoznajGotowyTekstFormattera(IEnumerable<CodeInstruction> instrukcje)
    {
        MethodInfo naTekst = AccessTools.DeclaredMethod(typeof(StringBuilder), "ToString", Type.EmptyTypes);
        MethodInfo oczysc = AccessTools.DeclaredMethod(typeof(PolskiTerminal), "PrzeniesZnacznikFormattera");
        foreach (CodeInstruction instrukcja in instrukcje)
        {
            yield return instrukcja;
            if (instrukcja.Calls(naTekst))
            {
                yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call, oczysc);
            }
        }
    }

    private void DodajCzcionke(Scene scene, LoadSceneMode mode)
    {
        try
        {
            // Returns before setting the attempt flag, so a later scene load can retry once TMP
            // settings exist.
            if (TMP_Settings.instance == null || TMP_Settings.fallbackFontAssets == null)
            {
                return;
            }

            if (polskieZnaki == null)
            {
                if (probaLadowaniaCzcionki)
                {
                    return;
                }

                probaLadowaniaCzcionki = true;
                AssetBundle zasob = AssetBundle.LoadFromFile(Path.Combine(zasoby, "arialuni_sdf_u2022"));
                if (zasob == null)
                {
                    Logger.LogWarning("Nie mozna otworzyc pliku czcionki zapasowej.");
                    return;
                }

                try
                {
                    foreach (TMP_FontAsset font in zasob.LoadAllAssets<TMP_FontAsset>())
                    {
                        // Accepts the first font in the bundle that contains these three Polish
                        // letters.
                        if (font.HasCharacter('ą') && font.HasCharacter('ź') && font.HasCharacter('Ł'))
                        {
                            polskieZnaki = font;
                            break;
                        }
                    }
                }
                finally
                {
                    // Passing false unloads only the bundle and keeps the loaded font assets
                    // alive.
                    zasob.Unload(false);
                }

                if (polskieZnaki == null)
                {
                    Logger.LogWarning("Nie znaleziono czcionki z polskimi znakami.");
                    return;
                }

                UnityEngine.Object.DontDestroyOnLoad(polskieZnaki);
                Logger.LogInfo("Dodano czcionke zapasowa dla polskich znakow.");
            }

            List<TMP_FontAsset> fallback = TMP_Settings.fallbackFontAssets;
            // Checked because this runs on every scene load and must not add the same fallback
            // twice.
            if (!fallback.Contains(polskieZnaki))
            {
                fallback.Add(polskieZnaki);
            }
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Czcionka zapasowa: " + ex.Message);
        }
    }

    /// <summary>
    /// Reverses Awake: it stops the scene hook, removes this plugin's patches and takes the font
    /// back out of the global fallback list.
    /// </summary>
    private void OnDestroy()
    {
        SceneManager.sceneLoaded -= DodajCzcionke;
        if (harmony != null) { harmony.UnpatchSelf(); }
        if (polskieZnaki != null && TMP_Settings.instance != null && TMP_Settings.fallbackFontAssets != null)
        {
            TMP_Settings.fallbackFontAssets.Remove(polskieZnaki);
        }
    }
}
