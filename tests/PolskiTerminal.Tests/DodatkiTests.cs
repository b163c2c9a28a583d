using System;
using InteractiveTerminalAPI.UI.Application;
using InteractiveTerminalAPI.Util;
using Xunit;

namespace Testy;

public class DodatkiTests
{
    [Fact]
    public void BaconTerminal_PelneNazwyIOdprawaOznaczonaRaz()
    {
        using var sesja = new Sesja();
        Assert.Contains("\nPro-flashlight with strobe  $25\n", sesja.Run("bacon-store"));
        Assert.Contains("\nGanimedes Prime Nine  $550   Clear\n", sesja.Run("bacon-moons"));
        // The briefing runs twice so the assertions see the second output, whose lines must still
        // carry only one marker each.
        sesja.Run("briefing Vesta");
        string odprawa = sesja.Run("briefing Vesta");
        // Ordinal comparison is needed because culture-aware comparison may skip an invisible
        // marker character.
        Assert.StartsWith(Sesja.Znacznik + "ODPRAWA: VESTA\n" + Sesja.Znacznik + "Gotowy do lotu\n", odprawa, StringComparison.Ordinal);
        Assert.EndsWith("\n" + Sesja.Znacznik + "Pogoda: Mgła\n" + Sesja.Znacznik + "Naciśnij ENTER, aby polecieć na Vesta.\n"
            + Sesja.Znacznik + "Wybierz księżyc strzałkami.\n", odprawa, StringComparison.Ordinal);
    }

    [Fact]
    public void Kontrakty_PoPolskuPoZawinieciuAInneAplikacjePoAngielsku()
    {
        using var sesja = new Sesja();
        string kontrakty = sesja.Run("contracts");
        Assert.Contains("╭─ Kontrakty ─", kontrakty);
        // The Polish sentence wraps at a different word than the English one at the same box
        // width.
        Assert.Contains("│ Dostarcz złom na statek przed        │\n│ upływem terminu.", kontrakty);
        Assert.Contains("│ Find the lost crate in the basement. │", kontrakty);
        string informacje = sesja.Run("info");
        Assert.Contains("╭─ Ship information ─", informacje);
        Assert.Contains("│ Deliver the scrap to the ship before │", informacje);
    }

    [Fact]
    public void Kontrakty_FlagaPrzywroconaGdyUpdateTextRzuca()
    {
        // The session is created only for its loaded plugin; no command runs.
        using var sesja = new Sesja();
        var bezTerminala = new ContractApplication { contracts = new[] { "Deliver the scrap to the ship before the deadline." } };
        Assert.Throws<NullReferenceException>(bezTerminala.UpdateText);
        // After the throw, WrapText must return its input unchanged.
        Assert.Equal("Contracts", Tools.WrapText("Contracts", 40));
    }
}
