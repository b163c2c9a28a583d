using System;
using System.IO;
using Xunit;

// Harmony patches and the stand-ins' state are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Testy;

/// <summary>
/// The host started on a copy of the example game folder, with the console captured.
/// </summary>
internal sealed class Sesja : IDisposable
{
    internal const string Znacznik = "\u180E";
    private readonly TextWriter konsola = Console.Out;
    private readonly StringWriter wyjscie = new StringWriter();
    internal readonly string Folder = Directory.CreateTempSubdirectory("polski-").FullName;
    internal readonly Gra Gra;
    internal readonly string Log;

    /// <param name="przygotuj">Changes the game folder before the start.</param>
    /// <param name="zmienZasoby">When given, the plugin runs from a copy of Resources that this changes.</param>
    internal Sesja(Action<string> przygotuj = null, Action<string> zmienZasoby = null)
    {
        string przyklad = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(przyklad, "przyklad"))) przyklad = Path.GetDirectoryName(przyklad);
        Kopiuj(Path.Combine(przyklad, "przyklad"), Folder);
        string wtyczka = null;
        if (zmienZasoby != null)
        {
            string zasoby = Path.Combine(Folder, "plugins", "Resources");
            Kopiuj(Path.Combine(AppContext.BaseDirectory, "Resources"), zasoby);
            zmienZasoby(zasoby);
            wtyczka = Path.Combine(Folder, "plugins", "PolskiTerminal.dll");
        }
        przygotuj?.Invoke(Folder);
        Console.SetOut(wyjscie);
        Gra = new Gra(Folder, wtyczka);
        Log = Wyjscie();
    }

    internal string Run(string polecenie)
    {
        Gra.Run(polecenie);
        return Wyjscie();
    }

    private string Wyjscie()
    {
        string tekst = wyjscie.ToString();
        wyjscie.GetStringBuilder().Clear();
        return tekst;
    }

    private static void Kopiuj(string zrodlo, string cel)
    {
        foreach (string plik in Directory.GetFiles(zrodlo, "*", SearchOption.AllDirectories))
        {
            string kopia = Path.Combine(cel, Path.GetRelativePath(zrodlo, plik));
            Directory.CreateDirectory(Path.GetDirectoryName(kopia));
            File.Copy(plik, kopia, true);
        }
    }

    public void Dispose()
    {
        Gra.Quit();
        Console.SetOut(konsola);
        Directory.Delete(Folder, true);
    }
}
