/*
 * Hooks the BaconRPG assembly through Harmony so that text passes through a loaded BaconRpgSlownik
 * dictionary before it reaches the screen. Wlacz builds the dictionary first and then patches
 * methods in three ways. Prefixes rewrite string arguments, a postfix re-translates a label's
 * text, and transpilers redirect TMP_Text text writes, level-effect joins and two string literals
 * to the helpers below. Every hook reads the static slownik, so Wlacz must finish before any
 * patched method runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using TMPro;
using UnityEngine;

/// <summary>
/// Static because Harmony prefixes, postfixes and redirected calls can only reach static methods
/// and the shared dictionary.
/// </summary>
internal static class BaconRpgPanel
{
    /// <summary>
    /// Call targets searched for in original IL: the text setter, SetText(string, bool) and
    /// string.Join(string, IEnumerable&lt;string&gt;); the last three are the static replacements
    /// put in their place.
    /// </summary>
    private static readonly MethodInfo UstawTekst = AccessTools.PropertySetter(typeof(TMP_Text), "text");
    private static readonly MethodInfo UstawTekstTmp = AccessTools.Method(typeof(TMP_Text), "SetText",
        new Type[] { typeof(string), typeof(bool) });
    private static readonly MethodInfo PolaczLinie = AccessTools.Method(typeof(string), "Join",
        new Type[] { typeof(string), typeof(IEnumerable<string>) });
    private static readonly MethodInfo UstawPolski = AccessTools.DeclaredMethod(typeof(BaconRpgPanel), "UstawPolskiTekst");
    private static readonly MethodInfo UstawPolskiTmp = AccessTools.DeclaredMethod(typeof(BaconRpgPanel), "UstawPolskiTekstTmp");
    private static readonly MethodInfo PolaczOpisy = AccessTools.DeclaredMethod(typeof(BaconRpgPanel), "PolaczPolskieOpisy");

    /// <summary>
    /// Full names of display types whose methods, including those of nested types, are scanned for
    /// text writes; names absent from the assembly are skipped.
    /// </summary>
    private static readonly string[] TypyWyswietlania = new string[]
    {
        "BaconRPG.CareerScreen", "BaconRPG.Tablet", "BaconRPG.OpsConsole",
        "BaconRPG.HackerTablet", "BaconRPG.DepartmentGuide", "BaconRPG.Lockpick",
        "BaconRPG.Hud", "BaconRPG.HudLane", "BaconRPG.Reticle", "BaconRPG.Markers",
        "BaconRPG.TabletBadge", "BaconRPG.SkillPresence", "BaconRPG.CrewList",
        "BaconRPG.Awards", "BaconRPG.Plaque", "BaconRPG.Bets", "BaconRPG.Ceremony",
        "BaconShared.Fx", "BaconShared.HoverTile"
    };
    private const string WzorzecPostepuPd = "{0} / {1} XP to level {2}";
    private static BaconRpgSlownik slownik;

    /// <summary>
    /// Returns the number of dictionary entries. Ui and its Text method are mandatory and throw
    /// when missing, while every other target is patched only if found.
    /// </summary>
    internal static int Wlacz(Assembly bacon, Harmony harmony, string sciezka)
    {
        Type ui = bacon.GetType("BaconRPG.Ui", true);
        MethodInfo text = AccessTools.DeclaredMethod(ui, "Text");
        // The shared prefix rewrites the second argument (__1) by ref, so Text's second parameter
        // has to be a string.
        if (text == null || text.GetParameters().Length < 2 ||
            text.GetParameters()[1].ParameterType != typeof(string))
        {
            throw new MissingMethodException(ui.FullName, "Text");
        }
        // Created before any patch is applied, because the hooks read it as soon as a patched
        // method runs.
        slownik = new BaconRpgSlownik(sciezka);
        HarmonyMethod prefiks = new HarmonyMethod(typeof(BaconRpgPanel), "PrzetlumaczEtykiete");
        harmony.Patch(text, prefix: prefiks);
        foreach (string nazwa in new string[] { "Label", "MenuButton" })
        {
            MethodInfo metoda = AccessTools.DeclaredMethod(ui, nazwa);
            if (metoda != null)
            {
                harmony.Patch(metoda, prefix: prefiks);
            }
        }
        Type uiKit = bacon.GetType("BaconShared.UiKit");
        if (uiKit != null)
        {
            MethodInfo metoda = AccessTools.DeclaredMethod(uiKit, "Text");
            if (metoda != null)
            {
                harmony.Patch(metoda, prefix: prefiks);
            }
        }
        Type ekranKariery = bacon.GetType("BaconRPG.CareerScreen");
        if (ekranKariery != null)
        {
            MethodInfo para = AccessTools.DeclaredMethod(ekranKariery, "Para");
            if (para != null)
            {
                harmony.Patch(para, prefix: prefiks);
            }
            MethodInfo wierszAkt = AccessTools.DeclaredMethod(ekranKariery, "FileRow");
            if (wierszAkt != null)
            {
                // FileRow gets its own prefix, which translates both its second and third
                // arguments.
                harmony.Patch(wierszAkt, new HarmonyMethod(typeof(BaconRpgPanel), "PrzetlumaczWierszAkt"));
            }
        }
        Type lgu = bacon.GetType("BaconRPG.Lgu");
        MethodInfo opisyPoziomu = lgu == null ? null : AccessTools.DeclaredMethod(lgu, "LevelEffects");
        if (opisyPoziomu != null)
        {
            // Inside LevelEffects, the call to string.Join is replaced so that each effect line is
            // translated before joining.
            harmony.Patch(opisyPoziomu,
                transpiler: new HarmonyMethod(typeof(BaconRpgPanel), "PrzekierujLaczenieOpisow"));
        }
        Type fx = bacon.GetType("BaconShared.Fx");
        if (fx != null)
        {
            MethodInfo metoda = AccessTools.DeclaredMethod(fx, "Decrypt");
            if (metoda != null)
            {
                harmony.Patch(metoda, prefix: prefiks);
            }
            metoda = AccessTools.DeclaredMethod(fx, "Skip");
            if (metoda != null)
            {
                // The Skip postfix translates the label's final text again after it has been set.
                harmony.Patch(metoda, postfix: new HarmonyMethod(typeof(BaconRpgPanel), "PoPominieciuAnimacji"));
            }
        }
        HarmonyMethod odswiezanie = new HarmonyMethod(typeof(BaconRpgPanel), "PrzekierujOdswiezanie");
        foreach (string nazwaTypu in TypyWyswietlania)
        {
            Type typ = bacon.GetType(nazwaTypu);
            if (typ == null)
            {
                continue;
            }
            foreach (MethodInfo metoda in MetodyInterfejsu(typ))
            {
                // Open generic methods and methods without a body (abstract or extern) have no IL
                // to rewrite.
                if (metoda.ContainsGenericParameters || metoda.GetMethodBody() == null)
                {
                    continue;
                }
                // Only methods that actually write TMP_Text text or load the XP template are
                // rewritten, apart from the two department views, which are always rewritten for
                // their "Full" literal.
                if (!CzyWidokDzialu(metoda) && !PatchProcessor.GetOriginalInstructions(metoda, null).Any(i =>
                    i.Calls(UstawTekst) || i.Calls(UstawTekstTmp) || CzyWzorzecPostepuPd(i)))
                {
                    continue;
                }
                harmony.Patch(metoda, transpiler: odswiezanie);
            }
        }
        return slownik.Count;
    }

    /// <summary>
    /// Recurses into nested types at any depth, so methods declared inside nested classes are
    /// scanned too.
    /// </summary>
    private static IEnumerable<MethodInfo> MetodyInterfejsu(Type typ)
    {
        return typ.GetMethods(BindingFlags.Public | BindingFlags.NonPublic |
                              BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly)
            .Concat(typ.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic)
                       .SelectMany(MetodyInterfejsu));
    }

    private static bool CzyWidokDzialu(MethodBase metoda)
    {
        return metoda.DeclaringType.FullName == "BaconRPG.CareerScreen" &&
               (metoda.Name == "BuildDepartments" || metoda.Name == "DepartmentInfo");
    }

    private static bool CzyWzorzecPostepuPd(CodeInstruction instrukcja)
    {
        return instrukcja.opcode == OpCodes.Ldstr && (string)instrukcja.operand == WzorzecPostepuPd;
    }

    /// <summary>
    /// __1 binds to the patched method's second argument, which is overwritten before the original
    /// body reads it.
    /// </summary>
    private static void PrzetlumaczEtykiete(ref string __1)
    {
        __1 = slownik.Tlumacz(__1);
    }

    private static void PoPominieciuAnimacji(TMP_Text __0)
    {
        if (__0 != null)
        {
            __0.text = slownik.Tlumacz(__0.text);
        }
    }

    private static void PrzetlumaczWierszAkt(ref string __1, ref string __2)
    {
        __1 = slownik.Tlumacz(__1);
        // The amount is first passed through the dictionary and then through TlumaczKwote.
        __2 = BaconRpgSlownik.TlumaczKwote(slownik.Tlumacz(__2));
    }

    /// <summary>
    /// Mutates each CodeInstruction in place and yields the same objects, so labels and exception
    /// blocks stay attached.
    /// </summary>
    private static IEnumerable<CodeInstruction> PrzekierujOdswiezanie(
        IEnumerable<CodeInstruction> instrukcje, MethodBase __originalMethod)
    {
        bool ekran = CzyWidokDzialu(__originalMethod);
        foreach (CodeInstruction instrukcja in instrukcje)
        {
            bool etykieta = instrukcja.Calls(UstawTekst);
            if (etykieta || instrukcja.Calls(UstawTekstTmp))
            {
                // The replacement is static and takes the TMP_Text as its first parameter, so the
                // values already on the stack fit unchanged. Callvirt becomes Call because the
                // target is no longer an instance method.
                instrukcja.operand = etykieta ? UstawPolski : UstawPolskiTmp;
                instrukcja.opcode = OpCodes.Call;
            }
            else if (CzyWzorzecPostepuPd(instrukcja))
            {
                // The literal is swapped for its translation at patch time, so the lookup happens
                // once per patched method.
                instrukcja.operand = slownik.Tlumacz(WzorzecPostepuPd);
            }
            else if (ekran && instrukcja.opcode == OpCodes.Ldstr &&
                     string.Equals(instrukcja.operand as string, "Full", StringComparison.OrdinalIgnoreCase))
            {
                // Casing is kept by hand: "FULL" becomes "BRAK MIEJSC" and any other casing, such
                // as "Full", becomes "Brak miejsc".
                instrukcja.operand = (string)instrukcja.operand == "FULL" ? "BRAK MIEJSC" : "Brak miejsc";
            }
            yield return instrukcja;
        }
    }

    private static void UstawPolskiTekst(TMP_Text etykieta, string tekst)
    {
        etykieta.text = slownik.Tlumacz(tekst);
    }

    private static void UstawPolskiTekstTmp(TMP_Text etykieta, string tekst, bool synchronizuj)
    {
        etykieta.SetText(slownik.Tlumacz(tekst), synchronizuj);
    }

    private static IEnumerable<CodeInstruction> PrzekierujLaczenieOpisow(
        IEnumerable<CodeInstruction> instrukcje)
    {
        foreach (CodeInstruction instrukcja in instrukcje)
        {
            if (instrukcja.Calls(PolaczLinie))
            {
                instrukcja.operand = PolaczOpisy;
            }
            yield return instrukcja;
        }
    }

    /// <summary>
    /// Same signature as string.Join(string, IEnumerable&lt;string&gt;), so it can take the
    /// original call's place. Each line is translated lazily while Join enumerates.
    /// </summary>
    private static string PolaczPolskieOpisy(string separator, IEnumerable<string> linie)
    {
        return string.Join(separator, linie.Select(slownik.Tlumacz));
    }
}
