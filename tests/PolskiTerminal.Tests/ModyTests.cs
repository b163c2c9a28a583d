/*
 * These tests start a Sesja, run host commands for several mods and compare the console text with
 * Polish strings. Keys without a translation must come through in English. The later tests build a
 * BaconRpgSlownik from temporary file contents. They check plain entries, patterns, regex rules
 * and amount rewriting, and that a malformed line stops loading.
 */
using System;
using System.IO;
using LethalCompanyInputUtils.Localization;
using Xunit;

namespace Testy;

public class ModyTests
{
    [Fact]
    public void InputUtils_PolskieWpisyTakzePoPonownymWczytaniu()
    {
        using var sesja = new Sesja();
        // The entry is read straight from LocaleEntries, then again through the command's printed
        // list.
        Assert.Equal("Skok", LocaleManager.LocaleEntries["binding.jump"]);
        Assert.Equal("binding.jump = Skok\nbinding.crouch = Kucanie\nbinding.sprint = Sprint\nmenu.reset = Przywróć wszystkie klawisze\n",
            sesja.Run("inpututils"));
    }

    [Fact]
    public void Biodiversity_PolskiTekstANieznanyKluczPrzechodzi()
    {
        using var sesja = new Sesja();
        Assert.Equal("Wąż jeziorny\n", sesja.Run("biodiversity serpent.name"));
        // The scan key has no Polish entry, so the English text comes through unchanged.
        Assert.Equal("It sleeps under the water.\n", sesja.Run("biodiversity serpent.scan"));
    }

    [Fact]
    public void Coroner_WariantyWKolejnosciDokumentu()
    {
        using var sesja = new Sesja();
        // The first line is the chosen text, then each variant follows with a "- " prefix in the
        // order given.
        Assert.Equal("Spadł z dużej wysokości.\n- Spadł z dużej wysokości.\n- Nie zauważył krawędzi.\n", sesja.Run("coroner DeathFall"));
        Assert.Equal("Died of unknown causes.\n- Died of unknown causes.\n", sesja.Run("coroner DeathUnknown"));
    }

    [Fact]
    public void Meltdown_TekstIZestawZKopiaZestawu()
    {
        using var sesja = new Sesja();
        // For meltdown.alarm the command prints the text, then the translation set as JSON; for
        // meltdown.dialogue the first line is the key itself.
        Assert.Equal("Za chwilę stopi się rdzeń reaktora!\n[\"meltdown.alarm\"]\n", sesja.Run("meltdown meltdown.alarm"));
        Assert.Equal("meltdown.dialogue\n[\"Reaktor jest niestabilny.\",\"Uciekaj natychmiast.\"]\n", sesja.Run("meltdown meltdown.dialogue"));
        Assert.Equal("You made it out.", (string)FacilityMeltdown.Lang.LangParser.GetTranslationSet("meltdown.ending")[0]);
        // Clearing the returned set must leave the stored one intact, so GetTranslationSet hands
        // out a separate list each call.
        FacilityMeltdown.Lang.LangParser.GetTranslationSet("meltdown.dialogue").Clear();
        Assert.Equal(2, FacilityMeltdown.Lang.LangParser.GetTranslationSet("meltdown.dialogue").Count);
    }

    [Fact]
    public void Silownia_PolishCzytaPrawde()
    {
        using var sesja = new Sesja();
        Assert.Equal("Polish: True\n", sesja.Run("gym"));
    }

    [Fact]
    public void Przedmioty_LiteralyZTabeliPoPolsku()
    {
        using var sesja = new Sesja();
        Assert.Equal("Kostur do rzucania kulami ognia\nNaładuj kulę ognia : [Przytrzymaj LPM]\nŻuj gumę : [LPM]\n"
            + "Wyjmij mózg : [Przytrzymaj LPM]\nWstrzyknij : [LPM]\nKostur do rzucania kulami ognia\nŁadowanie kuli ognia\n"
            + "Ten przedmiot jest zużyty i nadal można go sprzedać.\nMózg: 1\n80 HP  •  LPM / SPACJA\nZużyty. Nadal można go sprzedać.\n",
            sesja.Run("items"));
    }

    [Fact]
    public void BaconRpg_PanelPoPolsku()
    {
        using var sesja = new Sesja();
        Assert.Equal("Kariera\nDZIAŁ\nZarobione w tej rozgrywce: 1200 zł\nMisja zakończona\n"
            + "Zwiadowca | 120 / 200 PD do poziomu 3 | Brak miejsc\nTragarz | 40 / 100 PD do poziomu 2 | Wolne miejsca: 3\n"
            + "+10% szybkości sprintu\nNosisz więcej złomu\n", sesja.Run("bacon"));
    }

    /// <summary>
    /// The file is deleted as soon as the constructor returns or throws, so everything the
    /// dictionary uses must be read inside the constructor.
    /// </summary>
    private static BaconRpgSlownik Slownik(string tresc)
    {
        string plik = Path.GetTempFileName();
        File.WriteAllText(plik, tresc);
        try
        {
            return new BaconRpgSlownik(plik);
        }
        finally
        {
            File.Delete(plik);
        }
    }

    [Fact]
    public void BaconRpgSlownik_WzorceRegulyIWielkieLitery()
    {
        // Lines use key TAB value; "r:" marks a regex key whose groups appear as $1 in the value,
        // and {n} placeholders capture text.
        var slownik = Slownik("# x\nScout\tZwiadowca\n—\tbrak\n{0} vs {0}: {1:N0} pts\t{1} pkt ($) dla {0}\nr:^Rank (\\d+)$\tRanga $1\n");
        // Input in capitals gives the translation in capitals.
        Assert.Equal("ZWIADOWCA", slownik.Tlumacz("SCOUT"));
        Assert.Equal("brak", slownik.Tlumacz("—"));
        Assert.Equal("7 pkt ($) dla Ann", slownik.Tlumacz("Ann vs Ann: 7 pts"));
        // A placeholder used twice must match the same text both times; "Ann vs Bob" fails that
        // and passes through unchanged.
        Assert.Equal("Ann vs Bob: 7 pts", slownik.Tlumacz("Ann vs Bob: 7 pts"));
        // Leading spaces, tags and separators stay in place while the words between them are
        // translated.
        Assert.Equal("  <b>Zwiadowca</b> · Ranga 3", slownik.Tlumacz("  <b>Scout</b> · Rank 3"));
        // A dollar amount already followed by zł keeps a single zł, and the thousands comma is
        // kept.
        Assert.Equal("5 zł, 1,200 zł", BaconRpgSlownik.TlumaczKwote("$5 zł, $1,200"));
    }

    [Theory]
    [InlineData("bez tabulatora")]
    [InlineData("pusta wartość\t")]
    [InlineData("Scout\tA\nSCOUT\tB")]
    public void BaconRpgSlownik_ZlyWierszPrzerywaWczytywanie(string tresc)
    {
        // The three cases are a line without a tab, an empty value, and two keys that differ only
        // in letter case.
        Assert.ThrowsAny<Exception>(() => Slownik(tresc));
    }
}
