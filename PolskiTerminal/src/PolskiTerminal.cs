/*
 * Replaces fixed terminal replies with Polish ones and translates whole terminal screens, using
 * Harmony patches on the game's Terminal and, where found by type name, on other add-ons' page and
 * panel code. Awake loads a JSON dictionary into two lookup tables, builds the TerminalWiersze
 * instance, and only then applies the patches whose static handlers read that shared state.
 * Translated screens and briefing texts get an invisible marker prefix, so the node-load postfix
 * can skip text already handled. Every path strips the marker before translating again. A fallback
 * font with Polish letters is loaded once and re-added to TextMeshPro's fallback list on each
 * scene load. OnDestroy undoes the event, the patches and the font.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Tłumaczenie odpowiedzi terminala na język polski.
/// 
/// Odpowiedzi wpisane na sztywno (statki, flora, pogoda...) są zastępowane
/// tłumaczeniem z pliku PolskiTerminal.json.
/// </summary>
[BepInPlugin("local.lethalcompany.polskiterminal", "Lethal Company PL", "1.5.4")]
[BepInDependency("com.github.biodiversitylc.Biodiversity", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("com.elitemastereric.coroner", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("baconrpg",                    BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("saltanis.przedmiotykmp",      BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("saltanis.companygym",         BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("me.loaforc.facilitymeltdown", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("WhiteSpike.InteractiveTerminalAPI", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("TerminalFormatter",           BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("baconterminal",               BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("gravydevsupreme.xunity.autotranslator", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("com.rune580.LethalCompanyInputUtils",         BepInDependency.DependencyFlags.SoftDependency)]
public sealed class PolskiTerminal : BaseUnityPlugin
{
    /// <summary>
    /// Marker put in front of every screen or briefing text this class has translated;
    /// TlumaczStrone skips text that starts with it, and each translation path removes it first so
    /// it never piles up.
    /// </summary>
    private const string ZnacznikGotowegoTekstu = "\u180E";

    /// <summary>
    /// Keys are original replies with line endings unified to \n and ends trimmed; comparison is
    /// ordinal, so case matters, and a later duplicate entry overwrites an earlier one.
    /// </summary>
    private static readonly Dictionary<string, string> Teksty =
        new Dictionary<string, string>(StringComparer.Ordinal);
    /// <summary>
    /// Keys here have every whitespace run collapsed to one space and escaped quotes unescaped, so
    /// a reply laid out differently still matches; "A  \n B" and "A B" share the key "A B".
    /// </summary>
    private static readonly Dictionary<string, string> TekstyBezOstepow =
        new Dictionary<string, string>(StringComparer.Ordinal);
    private static readonly Regex Odstepy = new Regex(@"\s+");
    /// <summary>
    /// Assigned in Awake before any patch is applied, since the static handlers call it without a
    /// null check.
    /// </summary>
    private static TerminalWiersze wiersze;
    private Harmony harmony;
    private string zasoby;
    private TMP_FontAsset polskieZnaki;
    private bool probaLadowaniaCzcionki;
    /// <summary>
    /// True only while a ContractApplication's UpdateText runs; one value per thread, set by the
    /// prefix and restored by the finalizer.
    /// </summary>
    [ThreadStatic]
    private static bool wyswietlaKontrakty;
    /// <summary>
    /// Reflection handles for TerminalNode.displayText, Terminal.currentText and
    /// Terminal.screenText, found by name in Awake.
    /// </summary>
    private static FieldInfo opisWezla;
    private static FieldInfo tekstTerminala;
    private static FieldInfo ekranTerminala;
    /// <summary>
    /// Briefing panel fields that exist in the loaded add-on, gathered once so the static postfix
    /// can read them.
    /// </summary>
    private static readonly List<FieldInfo> polaOdprawy = new List<FieldInfo>();

    /// <summary>
    /// JSON shape of one dictionary entry; the initializers give empty strings when a key is absent
    /// from the file.
    /// </summary>
    [Serializable]
    private sealed class Wpis
    {
        public string Original = "";
        public string Polish = "";
    }

    [Serializable]
    private sealed class Slownik
    {
        /// <summary>
        /// Defaults to an empty array, which Awake treats as an empty dictionary and rejects.
        /// </summary>
        public Wpis[] Entries = new Wpis[0];
    }

    private void Awake()
    {
        gameObject.hideFlags |= HideFlags.HideAndDontSave;

        // A Resources folder beside the plugin DLL wins; otherwise files are read from the BepInEx
        // config folder, and the mod-language patches are then not enabled at all.
        string zasobyWtyczki = Path.Combine(Path.GetDirectoryName(Info.Location), "Resources");
        zasoby = Directory.Exists(zasobyWtyczki) ? zasobyWtyczki : Paths.ConfigPath;
        harmony = new Harmony(Info.Metadata.GUID);
        if (zasoby == zasobyWtyczki)
            new PolskieJezykiModow(harmony, Logger, zasoby).Wlacz();

        // Kept in its own try so a failure there only logs a warning and the terminal translation
        // still loads.
        try
        {
            PolskieEkrany.Wlacz(harmony);
        }
        catch (Exception e)
        {
            Logger.LogWarning("Monitor statku: " + e.Message);
        }
        // Subscribing covers later scenes; the direct call covers the scene already loaded, and
        // DodajCzcionke ignores both arguments.
        SceneManager.sceneLoaded += DodajCzcionke;
        DodajCzcionke(default(Scene), default(LoadSceneMode));

        string sciezka = Path.Combine(zasoby, "PolskiTerminal.json");
        try
        {
            Slownik slownik;
            using (var tekst = File.OpenText(sciezka))
            using (var reader = new JsonTextReader(tekst))
            {
                slownik = JsonSerializer.CreateDefault().Deserialize<Slownik>(reader);
            }
            // Throwing here lands in the outer catch, which logs an error and skips every terminal
            // patch below.
            if (slownik == null || slownik.Entries == null || slownik.Entries.Length == 0)
            {
                throw new InvalidDataException("Słownik terminala jest pusty: " + sciezka);
            }
            // The tables are static, so a dictionary from an earlier start is dropped first.
            Teksty.Clear();
            TekstyBezOstepow.Clear();
            foreach (Wpis wpis in slownik.Entries)
            {
                // Each entry is stored under both key forms so ZnajdzOdpowiedz can fall back from
                // the exact form to the collapsed one.
                Teksty[Normalizuj(wpis.Original)] = wpis.Polish;
                TekstyBezOstepow[BezNadmiarowychOdstepow(wpis.Original)] = wpis.Polish;
            }

            wiersze = new TerminalWiersze(Path.Combine(zasoby, "Terminal-Wiersze.tsv"));

            Type terminalType = AccessTools.TypeByName("Terminal");
            Type nodeType     = AccessTools.TypeByName("TerminalNode");
            opisWezla         = AccessTools.Field(nodeType, "displayText");
            MethodInfo post = AccessTools.Method(
                terminalType, "TextPostProcess", new[] { typeof(string), nodeType });
            // Without TextPostProcess(string, TerminalNode) nothing else is patched, including
            // LoadNewNode and the add-on hooks.
            if (post == null)
            {
                Logger.LogWarning("Brak metody TextPostProcess w tej wersji gry.");
                return;
            }
            // The prefix runs last among prefixes, so it sees any earlier prefix's change to the
            // raw text. The postfix runs at -200, after the listed add-ons, so it translates their
            // final output.
            var patch = new HarmonyMethod(typeof(PolskiTerminal), nameof(Przetlumacz));
            patch.priority = Priority.Last;
            var patchWstawek = new HarmonyMethod(typeof(PolskiTerminal), nameof(PrzetlumaczWstawki));
            patchWstawek.priority = -200;
            patchWstawek.after = new[] {
                "FlipMods.TooManyEmotes", "me.loaforc.facilitymeltdown", "baconterminal" };
            harmony.Patch(post, prefix: patch, postfix: patchWstawek);
            tekstTerminala = AccessTools.Field(terminalType, "currentText");
            ekranTerminala = AccessTools.Field(terminalType, "screenText");

            // Runs after the formatting add-ons so it rewrites the screen they rebuilt after the
            // native translation.
            var patchLoad = new HarmonyMethod(typeof(PolskiTerminal), nameof(TlumaczStrone));
            patchLoad.priority = -200;
            patchLoad.after = new[] { "TerminalFormatter", "baconterminal", "WhiteSpike.InteractiveTerminalAPI" };
            harmony.Patch(AccessTools.DeclaredMethod(terminalType, "LoadNewNode"),
                postfix: patchLoad);

            Logger.LogInfo("Wczytano odpowiedzi terminala: " + Teksty.Count);
            // Each add-on hookup fails on its own; GetBaseException reports the innermost cause
            // rather than a reflection wrapper.
            try { WlaczFormatter(); }
            catch (Exception e) { Logger.LogWarning("Tłumaczenie stron TerminalFormatter: " + e.GetBaseException().Message); }
            try { WlaczInteraktywnyTerminal(); }
            catch (Exception e) { Logger.LogWarning("Tłumaczenie kontraktów: " + e.GetBaseException().Message); }
        }
        catch (Exception e)
        {
            Logger.LogError("Nie udalo sie wlaczyc tlumaczenia terminala: " + e);
        }
    }

    /// <summary>
    /// Example: "Tak\r\nNie\r" becomes "Tak\nNie\n" and then "Tak\nNie" after Trim.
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
    /// Prefix on TextPostProcess: __0 is the text about to be processed and __1 the TerminalNode. A
    /// whole-text match is tried first. Otherwise the node's displayText is looked up and replaced
    /// only where it ends the text.
    /// </summary>
    private static void Przetlumacz(ref string __0, object __1)
    {
        if (string.IsNullOrEmpty(__0))
        {
            return;
        }
        string tlumaczenie;
        if (!ZnajdzOdpowiedz(__0, out tlumaczenie))
        {
            // CoronersTerminal umieszcza w polu text już podstawiony opis strony.
            string opis = __1 == null || opisWezla == null
                ? null : opisWezla.GetValue(__1) as string;
            if (string.IsNullOrWhiteSpace(opis) || !ZnajdzOdpowiedz(opis, out tlumaczenie))
            {
                return;
            }
            string starySegment = opis.Trim();
            // The last occurrence is used, and the loop below rejects the match unless only
            // whitespace follows it. For "head\nDESC\n\n" with description "DESC", the result is
            // "head\n" + translation + "\n\n".
            int poczatek = __0.LastIndexOf(starySegment, StringComparison.Ordinal);
            if (poczatek < 0)
            {
                return;
            }
            for (int i = poczatek + starySegment.Length; i < __0.Length; i++)
            {
                if (!char.IsWhiteSpace(__0[i]))
                {
                    return;
                }
            }
            __0 = __0.Substring(0, poczatek) + tlumaczenie
                + __0.Substring(poczatek + starySegment.Length);
            return;
        }
        // Only the trimmed middle is replaced, so surrounding whitespace survives: "\n\nHi\n"
        // becomes "\n\n" + translation + "\n".
        int poczatekTekstu = 0;
        while (poczatekTekstu < __0.Length && char.IsWhiteSpace(__0[poczatekTekstu]))
        {
            poczatekTekstu++;
        }
        int koniecTekstu = __0.Length;
        while (koniecTekstu > poczatekTekstu && char.IsWhiteSpace(__0[koniecTekstu - 1]))
        {
            koniecTekstu--;
        }
        __0 = __0.Substring(0, poczatekTekstu) + tlumaczenie
            + __0.Substring(koniecTekstu);
    }

    /// <summary>
    /// Exact normalized key first, then the whitespace-collapsed key.
    /// </summary>
    private static bool ZnajdzOdpowiedz(string tekst, out string tlumaczenie)
    {
        return Teksty.TryGetValue(Normalizuj(tekst), out tlumaczenie)
            || TekstyBezOstepow.TryGetValue(BezNadmiarowychOdstepow(tekst), out tlumaczenie);
    }

    private static string BezNadmiarowychOdstepow(string tekst)
    {
        // Example: "  Say \\\"hi\\\"\n  now " trims, unescapes to Say "hi"\n  now, then collapses
        // to Say "hi" now.
        return Odstepy.Replace(tekst.Trim().Replace("\\\"", "\""), " ");
    }

    /// <summary>
    /// __result is the fully processed text, translated line by line with the node deciding the
    /// moons flag.
    /// </summary>
    private static void PrzetlumaczWstawki(object __1, ref string __result)
    {
        __result = PrzetlumaczEkran(__result, __1);
    }

    /// <summary>
    /// Transpiler for StorePage and MoonsPage. Fit(string, int) returns a string, so replacing its
    /// call with Pop drops the int and leaves the untruncated name where Fit's result would have
    /// been. If Fit is not found, the method body is left unchanged.
    /// </summary>
    private static IEnumerable<CodeInstruction> ZachowajPelneNazwy(
        IEnumerable<CodeInstruction> instrukcje)
    {
        // ModernPages obcina nazwę do szerokości kolumny; zostaje pełna nazwa.
        Type modernPages = AccessTools.TypeByName("BaconTerminal.ModernPages");
        MethodInfo fit = AccessTools.DeclaredMethod(modernPages, "Fit", new[] { typeof(string), typeof(int) });
        foreach (CodeInstruction instrukcja in instrukcje)
        {
            if (fit != null && instrukcja.Calls(fit))
            {
                instrukcja.opcode = OpCodes.Pop;
                instrukcja.operand = null;
            }
            yield return instrukcja;
        }
    }

    private void WlaczFormatter()
    {
        // Does nothing unless BaconTerminal's page type is loaded; each page is patched only if it
        // exists.
        Type modern = AccessTools.TypeByName("BaconTerminal.ModernPages");
        if (modern == null)
        {
            return;
        }
        foreach (string nazwaStrony in new[] { "StorePage", "MoonsPage" })
        {
            MethodInfo strona = AccessTools.DeclaredMethod(modern, nazwaStrony);
            if (strona != null)
            {
                harmony.Patch(strona, transpiler: new HarmonyMethod(typeof(PolskiTerminal),
                    nameof(ZachowajPelneNazwy)));
            }
        }

        Type gwiezdnaMapa = AccessTools.TypeByName("BaconTerminal.StarMapUi");
        MethodInfo odprawa = gwiezdnaMapa == null ? null
            : AccessTools.DeclaredMethod(gwiezdnaMapa, "PopulateBriefingPanel");
        if (odprawa == null)
        {
            return;
        }
        // Missing fields are skipped, so the postfix only touches fields this add-on version has;
        // fields gathered by an earlier start are dropped first.
        polaOdprawy.Clear();
        foreach (string nazwaPola in new[] { "_headerLeftText", "_briefingStatusText",
                                             "_briefingInfoBody", "_briefingWeatherText",
                                              "_briefingFooterText", "_hintText" })
        {
            FieldInfo pole = AccessTools.Field(gwiezdnaMapa, nazwaPola);
            if (pole != null) polaOdprawy.Add(pole);
        }
        harmony.Patch(odprawa,
            postfix: new HarmonyMethod(typeof(PolskiTerminal), nameof(TlumaczOdprawe)));
    }

    /// <summary>
    /// Runs after the panel is filled. Each non-empty text field is stripped of the marker, passed
    /// to Tlumacz and re-marked. The flag is true only for the weather and info body fields, and
    /// repeated runs never stack markers.
    /// </summary>
    private static void TlumaczOdprawe(object __instance)
    {
        foreach (FieldInfo pole in polaOdprawy)
        {
            var tekst = pole.GetValue(__instance) as TMP_Text;
            if (tekst != null && !string.IsNullOrEmpty(tekst.text))
                tekst.text = ZnacznikGotowegoTekstu + wiersze.Tlumacz(
                    tekst.text.Replace(ZnacznikGotowegoTekstu, ""),
                    pole.Name == "_briefingWeatherText" || pole.Name == "_briefingInfoBody");
        }
    }

    /// <summary>Tłumaczy ekran terminala wiersz po wierszu.</summary>
    private static string PrzetlumaczEkran(string tekst, object node)
    {
        if (string.IsNullOrEmpty(tekst)) return tekst;
        // A null node gives an empty name. The moons flag is true when the node name contains
        // "Moons" in any case, or the text contains the exact "MOONS</color>".
        string nazwa = (UnityEngine.Object)node == null ? "" : ((UnityEngine.Object)node).name;
        bool ksiezyc = nazwa.IndexOf("Moons", StringComparison.OrdinalIgnoreCase) >= 0
            || tekst.IndexOf("MOONS</color>", StringComparison.Ordinal) >= 0;
        return ZnacznikGotowegoTekstu + wiersze.Tlumacz(tekst.Replace(ZnacznikGotowegoTekstu, ""), ksiezyc);
    }

    /// <summary>TerminalFormatter buduje wersję kolorową po natywnym tłumaczeniu.</summary>
    private static void TlumaczStrone(object __instance, object __0)
    {
        // After LoadNewNode the text is usually already marked by the TextPostProcess postfix and
        // is left alone; only text another add-on rebuilt unmarked is translated.
        // SetTextWithoutNotify updates the input field without firing its change listeners.
        var ekran   = ekranTerminala.GetValue(__instance) as TMP_InputField;
        string stan = tekstTerminala.GetValue(__instance) as string;
        if (ekran == null || string.IsNullOrEmpty(stan)
            || stan.StartsWith(ZnacznikGotowegoTekstu, StringComparison.Ordinal))
        {
            return;
        }
        string pl = PrzetlumaczEkran(stan, __0);
        tekstTerminala.SetValue(__instance, pl);
        ekran.SetTextWithoutNotify(pl);
    }

    /// <summary>
    /// Interaktywny terminal z InteractiveTerminalAPI rysuje widoki przez własne
    /// aplikacje i ramki.
    /// </summary>
    private void WlaczInteraktywnyTerminal()
    {
        Type aplikacja = AccessTools.TypeByName("InteractiveTerminalAPI.UI.Application.TerminalApplication");
        if (aplikacja == null)
        {
            return;
        }
        // The prefix and finalizer bracket UpdateText with the contracts flag; the transpiler
        // translates the text the application produced.
        harmony.Patch(AccessTools.DeclaredMethod(aplikacja, "UpdateText"),
            prefix: new HarmonyMethod(typeof(PolskiTerminal), nameof(RozpoznajKontrakty)),
            transpiler: new HarmonyMethod(typeof(PolskiTerminal), nameof(TlumaczWynikInteraktywnegoTerminala)),
            finalizer: new HarmonyMethod(typeof(PolskiTerminal), nameof(KoniecKontraktow)));
        Type narzedzia = AccessTools.TypeByName("InteractiveTerminalAPI.Util.Tools");
        MethodInfo zawijanie = narzedzia == null ? null
            : AccessTools.DeclaredMethod(narzedzia, "WrapText");
        // Translating before wrapping lets line breaks fit the Polish length; outside contract
        // screens the text passes through unchanged.
        if (zawijanie != null)
        {
            harmony.Patch(zawijanie,
                prefix: new HarmonyMethod(typeof(PolskiTerminal), nameof(TlumaczPrzedZawinieciem)));
        }
        Type ramka = AccessTools.TypeByName("InteractiveTerminalAPI.UI.Screen.BoxedScreen");
        MethodInfo rysujRamke = ramka == null ? null
            : AccessTools.DeclaredMethod(ramka, "GetText");
        if (rysujRamke != null)
        {
            harmony.Patch(rysujRamke,
                transpiler: new HarmonyMethod(typeof(PolskiTerminal), nameof(TlumaczTytulRamki)));
        }
    }

    /// <summary>
    /// The previous flag value goes to the finalizer through __state, so nested UpdateText calls
    /// restore correctly.
    /// </summary>
    private static void RozpoznajKontrakty(object __instance, out bool __state)
    {
        __state = wyswietlaKontrakty;
        wyswietlaKontrakty = __instance.GetType().Name == "ContractApplication";
    }

    /// <summary>
    /// As a void finalizer it runs even when UpdateText throws, without swallowing the exception.
    /// </summary>
    private static void KoniecKontraktow(bool __state)
    {
        wyswietlaKontrakty = __state;
    }

    private static void TlumaczPrzedZawinieciem(ref string __0)
    {
        __0 = TlumaczWInteraktywnymTerminalu(__0);
    }

    private static string TlumaczWInteraktywnymTerminalu(string tekst)
    {
        if (!wyswietlaKontrakty || string.IsNullOrEmpty(tekst)) return tekst;
        return wiersze.Tlumacz(tekst, false);
    }

    private static string TlumaczKontrakty(string tekst, object aplikacja)
    {
        // Checks the instance type directly rather than the flag; the null node makes the moons
        // flag depend only on the text.
        return aplikacja.GetType().Name == "ContractApplication"
            ? PrzetlumaczEkran(tekst, null) : tekst;
    }

    private static IEnumerable<CodeInstruction> TlumaczTytulRamki(
        IEnumerable<CodeInstruction> instrukcje, MethodBase __originalMethod)
    {
        // After each load of the Title field, a call is inserted that takes the string on the
        // stack and leaves its translation, so the stack depth is unchanged.
        FieldInfo tytul = AccessTools.Field(__originalMethod.DeclaringType, "Title");
        MethodInfo tlumacz = AccessTools.DeclaredMethod(
            typeof(PolskiTerminal), nameof(TlumaczWInteraktywnymTerminalu));
        foreach (CodeInstruction instrukcja in instrukcje)
        {
            yield return instrukcja;
            if (instrukcja.LoadsField(tytul))
                yield return new CodeInstruction(OpCodes.Call, tlumacz);
        }
    }

    private static IEnumerable<CodeInstruction> TlumaczWynikInteraktywnegoTerminala(
        IEnumerable<CodeInstruction> instrukcje, MethodBase __originalMethod)
    {
        MethodInfo tekstAplikacji = AccessTools.DeclaredMethod(
            __originalMethod.DeclaringType, "GetApplicationText");
        MethodInfo tlumacz = AccessTools.DeclaredMethod(
            typeof(PolskiTerminal), nameof(TlumaczKontrakty));
        foreach (CodeInstruction instrukcja in instrukcje)
        {
            yield return instrukcja;
            // After GetApplicationText pushes its string, ldarg_0 pushes the application instance,
            // and TlumaczKontrakty consumes both and leaves the translated string.
            if (instrukcja.Calls(tekstAplikacji))
            {
                yield return new CodeInstruction(OpCodes.Ldarg_0);
                yield return new CodeInstruction(OpCodes.Call, tlumacz);
            }
        }
    }

    private void DodajCzcionke(Scene scene, LoadSceneMode mode)
    {
        try
        {
            // Returning before the flag is set lets a later scene load retry once TextMeshPro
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
                // Set before loading, so the bundle is opened at most once even if no suitable
                // font is found.
                probaLadowaniaCzcionki = true;
                AssetBundle bundle = AssetBundle.LoadFromFile(Path.Combine(zasoby, "arialuni_sdf_u2022"));
                if (bundle == null)
                {
                    Logger.LogWarning("Nie mozna otworzyc pliku czcionki zapasowej.");
                    return;
                }
                try
                {
                    TMP_FontAsset[] czcionki = bundle.LoadAllAssets<TMP_FontAsset>();
                    foreach (TMP_FontAsset czcionka in czcionki)
                    {
                        // The first font in the bundle that has all three letters is used.
                        if (czcionka.HasCharacter('ą', false, false)
                            && czcionka.HasCharacter('ź', false, false)
                            && czcionka.HasCharacter('Ł', false, false))
                        {
                            polskieZnaki = czcionka;
                            break;
                        }
                    }
                }
                finally
                {
                    // Unload(false) releases the bundle but keeps the loaded font asset usable.
                    bundle.Unload(false);
                }
                if (polskieZnaki == null)
                {
                    Logger.LogWarning("Nie znaleziono czcionki z polskimi znakami.");
                    return;
                }
                // Keeps the font alive across scene changes so the fallback list never holds a
                // destroyed asset.
                DontDestroyOnLoad(polskieZnaki);
                Logger.LogInfo("Dodano czcionke zapasowa dla polskich znakow.");
            }
            List<TMP_FontAsset> fallback = TMP_Settings.fallbackFontAssets;
            // Called on every scene load, so the check keeps the font from being added twice.
            if (!fallback.Contains(polskieZnaki))
            {
                fallback.Add(polskieZnaki);
            }
        }
        catch (Exception e)
        {
            Logger.LogWarning("Czcionka zapasowa: " + e.Message);
        }
    }

    private void OnDestroy()
    {
        SceneManager.sceneLoaded -= DodajCzcionke;
        if (harmony != null)
        {
            // Removes every patch made under this Harmony id before the fallback font is taken out
            // of the shared list.
            harmony.UnpatchSelf();
        }
        if (polskieZnaki != null && TMP_Settings.instance != null && TMP_Settings.fallbackFontAssets != null)
        {
            TMP_Settings.fallbackFontAssets.Remove(polskieZnaki);
        }
    }
}
