/*
 * Translates the English text of a companion item plugin by rewriting string constants in its
 * methods' IL. A fixed table maps exact English literals to Polish. TlumaczTeksty is a Harmony
 * transpiler that swaps the operand of every ldstr instruction whose text is a key in that table.
 * Wlacz patches one group of methods that must all exist, then another group and one CrewGear
 * method only when they are present, and finally edits a static tip array in place. The returned
 * count is the table size, not the number of strings actually replaced.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

internal static class CompanyItemsPl
{
    /// <summary>
    /// Keys must equal a whole ldstr literal exactly under ordinal comparison, so a string that
    /// differs in any character, including the double spaces around the bullets, stays in English.
    /// Text assembled at runtime can only be translated through its separate literal pieces, which
    /// is why fragments such as "Brain: ", " (spent)" and "Fire eye laser [" are keys of their own.
    /// </summary>
    private static readonly Dictionary<string, string> Teksty =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            {"Charge fireball : [Hold LMB]", "Naładuj kulę ognia : [Przytrzymaj LPM]"},
            {"Chew : [LMB]", "Żuj gumę : [LPM]"},
            {"Eat bean : [LMB]", "Zjedz fasolkę : [LPM]"},
            {"Play or stop : [LMB]", "Zagraj lub przestań : [LPM]"},
            {"Eat slime : [LMB]", "Zjedz glut : [LPM]"},
            {"Aim at scrap and add it to the bundle : [LMB]", "Wyceluj w złom i dodaj go do paczki : [LPM]"},
            {"Mark location / Return : [LMB]", "Zaznacz miejsce / Wróć : [LPM]"},

            {"Fireball spellcasting wand", "Kostur do rzucania kulami ognia"},
            {"Charging Fireball", "Ładowanie kuli ognia"},
            {"Wait for the current effect to end.", "Poczekaj, aż obecny efekt minie."},
            {"Return point marked.", "Zaznaczono miejsce powrotu."},
            {"This receipt has already been used.", "Paragon został już użyty."},
            {"The return point is unavailable.", "Nie można wrócić do zaznaczonego miejsca."},

            {"Aim at a one-handed piece of scrap on the ground.", "Wyceluj w złom leżący na ziemi, który można nieść jedną ręką."},
            {"1 of 3 items selected.", "Wybrano 1 z 3 przedmiotów."},
            {"2 of 3 items selected.", "Wybrano 2 z 3 przedmiotów."},
            {"Three items sealed into a bundle.", "Połączono trzy przedmioty w jedną paczkę."},
            {"Keep all selected items on the ground nearby.", "Zostaw wszystkie wybrane przedmioty na ziemi, blisko siebie."},
            {"No creature form is available.", "Nie ma dostępnej postaci potwora do przemiany."},
            {"This item is already selected.", "Ten przedmiot jest już wybrany."},
            {"Could not use this item.", "Nie udało się użyć przedmiotu."},
            {"Returning to the marked location...", "Powrót do zaznaczonego miejsca..."},

            {"Leave eye : [LMB]", "Zostaw oko : [LPM]"},
            {"The split view is unavailable.", "Podzielony widok jest niedostępny."},
            {"There is no room to leave the eye here.", "Tutaj brakuje miejsca, żeby zostawić oko."},
            {"Eye laser spent", "Laser oka zużyty"},
            {"Eye laser unbound", "Laser oka bez przypisanego klawisza"},
            {"Fire eye laser [", "Strzel laserem oka ["},
            {"Fire eye laser : [", "Strzel laserem z oka : ["},

            // Zombie Gear.
            {"Remove brain : [Hold LMB]", "Wyjmij mózg : [Przytrzymaj LPM]"},
            {"Inject : [LMB]", "Wstrzyknij : [LPM]"},
            {"Removing brain...", "Usuwanie mózgu..."},
            {"Biting...", "Gryzienie..."},
            {"YOU ARE A ZOMBIE  •  Groan [LMB]", "JESTEŚ ZOMBIE  •  Jęknij [LPM]"},
            {"INFECTIOUS ZOMBIE  •  Groan [LMB]", "ZARAŹLIWY ZOMBIE  •  Jęknij [LPM]"},
            {"Brain: ", "Mózg: "},
            {"You can use this after landing.", "Możesz tego użyć po wylądowaniu."},
            {"Hold the jar and interact with its owner to return the brain.", "Trzymaj pojemnik i naciśnij klawisz interakcji, celując w jego właściciela, aby oddać mózg."},
            {"No bites left on this expedition.", "W tej wyprawie nie możesz już nikogo ugryźć."},
            {"A zombie is trying to bite you. Get away!", "Zombie próbuje cię ugryźć. Odsuń się!"},
            {"This brain belongs to someone else.", "Ten mózg należy do kogoś innego."},
            {"Give them a one-handed item that is switched off.", "Możesz dać przedmiot trzymany w jednej ręce. Jeśli da się go włączyć, najpierw go wyłącz."},
            {"They are already carrying an item.", "Zombie już coś niesie."},
            {"You are contagious. Hold Interact while aiming at a crewmate to bite.", "Zarażasz. Wyceluj w członka załogi i przytrzymaj klawisz interakcji, żeby go ugryźć."},
            {"Your brain is in the jar. Ask a crewmate to bring it back.", "Twój mózg leży w pojemniku. Członek załogi może ci go oddać."},
            {"Bite [Hold Interact]  •  ", "Ugryź [Przytrzymaj interakcję]  •  "},
            {"No bites left", "Brak ugryzień"},
            {"Return brain [Interact]", "Oddaj mózg [Interakcja]"},
            {"Return the brain to its owner [Interact]", "Oddaj mózg jego właścicielowi [Interakcja]"},
            {"Give item [Interact]", "Podaj przedmiot [Interakcja]"},

            // Smile Cannon.
            {"Fire smile : [LMB]", "Wystrzel uśmiech : [LPM]"},
            {"The Smile Cannon has already fired.", "Smile Cannon zużył już swój jedyny nabój."},

            // Friend Spawner.
            {"Send rescue signal : [LMB]", "Nadaj sygnał ratunkowy : [LPM]"},
            {"The Friend Spawner has already sent its signal.", "Friend Spawner nadał już swój jedyny sygnał."},
            {"The rescue signal only works during an expedition.", "Sygnał ratunkowy działa podczas wyprawy na księżycu roboczym."},
            {"Aim toward clear ground in front of you.", "Wyceluj w wolne miejsce na ziemi przed sobą."},
            {"No safe place for the incoming signal. Move onto open ground.", "Tutaj nie ma miejsca na odebranie sygnału. Przejdź na otwarty teren."},
            {"A crewmate answered the rescue signal.", "Członek załogi odpowiedział na sygnał ratunkowy."},
            {"You have been rescued. Your equipment is where you died.", "Wróciłeś do życia. Twój sprzęt został w miejscu śmierci."},

            {"This item is spent and can still be sold.", "Ten przedmiot jest zużyty i nadal można go sprzedać."},
            {" (spent)", " (zużyty)"},
            {" HP  •  LMB / SPACE", " HP  •  LPM / SPACJA"}
        };

    /// <summary>
    /// Uses the throwing GetType overload, so a missing plugin type stops the setup with an
    /// exception for the caller to log.
    /// </summary>
    internal static int Wlacz(Assembly assembly, Harmony harmony)
    {
        var typ = assembly.GetType("PrzedmiotyKompanii.CompanyItemsPlugin", true);
        var tlumacz = new HarmonyMethod(typeof(CompanyItemsPl),
            nameof(TlumaczTeksty));
        // Every required method is looked up before any is patched, so a missing one throws
        // without leaving this group partly patched.
        var wymagane = new List<MethodInfo>();
        foreach (var nazwa in new[] { "RegisterItems", "RegisterGear", "CreateWandModel",
                                       "OnGUI", "ShowGearNotice", "DrawGearHud", "GearEffectHud" })
        {
            var metoda = AccessTools.DeclaredMethod(typ, nazwa);
            if (metoda == null)
                throw new MissingMethodException(typ.FullName, nazwa);
            wymagane.Add(metoda);
        }

        // Each method is rewritten with the same transpiler, which only touches string literals.
        foreach (var metoda in wymagane)
            harmony.Patch(metoda, transpiler: tlumacz);

        // These methods are patched when declared and skipped otherwise, so their absence is not
        // an error.
        foreach (var nazwa in new[] { "RegisterEye", "DrawSplitEyeHud", "EyeControlTipText",
                                       "RegisterZombieGear", "LabelBrain", "ZombieInteractionTip",
                                       "SetHeldBrainTip", "RegisterSmileCannon", "RegisterFriendSpawner" })
        {
            var metoda = AccessTools.DeclaredMethod(typ, nazwa);
            if (metoda != null)
                harmony.Patch(metoda, transpiler: tlumacz);
        }

        // The non-throwing GetType is used here: a missing CrewGear type yields null, and the
        // patch is skipped.
        var crewGear = assembly.GetType("PrzedmiotyKompanii.CrewGear");
        var odswiezScrap = crewGear == null ? null
            : AccessTools.DeclaredMethod(crewGear, "RefreshScrapLabel");
        if (odswiezScrap != null)
            harmony.Patch(odswiezScrap, transpiler: tlumacz);

        // The static array is changed in place, so code that reads it later sees the Polish text.
        // It is touched only when it holds exactly the one expected English entry; otherwise it is
        // left as it is.
        var uwagi = AccessTools.Field(typ, "SpentScrapTips");
        var tablica = uwagi == null ? null : uwagi.GetValue(null) as string[];
        if (tablica != null && tablica.Length == 1
            && tablica[0] == "Spent. Can still be sold.")
        {
            tablica[0] = "Zużyty. Nadal można go sprzedać.";
        }

        // The logged count is the size of the table, whether or not any literal was found in the
        // patched methods.
        return Teksty.Count;
    }

    /// <summary>
    /// Passes every instruction through unchanged except for matching string operands. Because the
    /// results are yielded lazily, each lookup happens as Harmony enumerates the sequence.
    /// </summary>
    private static IEnumerable<CodeInstruction> TlumaczTeksty(
        IEnumerable<CodeInstruction> instrukcje)
    {
        foreach (var instrukcja in instrukcje)
        {
            string polski;
            // The opcode is checked first, so the operand is cast to string only for ldstr, whose
            // operand is a string.
            if (instrukcja.opcode == OpCodes.Ldstr
                && Teksty.TryGetValue((string)instrukcja.operand, out polski))
            {
                // Only the operand changes; the opcode and any labels or blocks on the instruction
                // stay, so branches that target it remain valid.
                instrukcja.operand = polski;
            }
            yield return instrukcja;
        }
    }
}
