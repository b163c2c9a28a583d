// Stand-in for the game and for BepInEx's start-up: the host program. It sets Paths under a game
// folder, runs the preloader, creates and registers the stand-in plugins and then the real
// PolskiTerminal plugin, and runs typed commands, printing what the game would show.
using BaconRPG;
using BaconTerminal;
using BepInEx;
using BepInEx.Bootstrap;
using InteractiveTerminalAPI.UI.Application;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

public sealed class Gra
{
    /// <summary>The other plugins, created before PolskiTerminal as the loader orders soft dependencies.</summary>
    private static readonly Type[] Mods =
    {
        typeof(LethalCompanyInputUtils.InputUtilsPlugin), typeof(Biodiversity.BiodiversityPlugin),
        typeof(Coroner.CoronerPlugin), typeof(BaconRpgPlugin), typeof(PrzedmiotyKompanii.CompanyItemsPlugin),
        typeof(CompanyGym.CompanyGymPlugin), typeof(FacilityMeltdown.MeltdownPlugin),
        typeof(TerminalFormatter.TerminalFormatterPlugin), typeof(BaconTerminalPlugin),
        typeof(InteractiveTerminalAPI.InteractiveTerminalAPIPlugin)
    };

    private readonly List<GameObject> plugins = new List<GameObject>();
    private readonly StartOfRound ship = new StartOfRound();
    private readonly StarMapUi starMap = new StarMapUi();
    public readonly Terminal Terminal = new Terminal();

    /// <summary>Once a process, before the first game starts the preloader.</summary>
    static Gra() => AssemblyLoadContext.Default.Resolving += FromZapas;

    /// <param name="pluginLocation">Where the plugin DLL is taken to be; its own build by default.</param>
    public Gra(string gameFolder, string pluginLocation = null)
    {
        Paths.GameRootPath = Path.GetFullPath(gameFolder);
        Paths.ConfigPath = Path.Combine(Paths.GameRootPath, "BepInEx", "config");
        // ManagedPath is set directly under the game folder here. BepInEx instead points it at the
        // Managed folder inside the game's _Data folder.
        Paths.ManagedPath = Path.Combine(Paths.GameRootPath, "Managed");
        PolskiJsonPreloader.Initialize();
        Chainloader.PluginInfos.Clear();
        foreach (Type mod in Mods) Load(mod, mod.Assembly.Location);
        Load(typeof(PolskiTerminal), pluginLocation ?? typeof(PolskiTerminal).Assembly.Location);
    }

    /// <summary>A library the game folder didn't give (Newtonsoft.Json), from the Zapas folder beside the host.</summary>
    private static Assembly FromZapas(AssemblyLoadContext context, AssemblyName name)
    {
        string path = Path.Combine(AppContext.BaseDirectory, "Zapas", name.Name + ".dll");
        return File.Exists(path) ? context.LoadFromAssemblyPath(path) : null;
    }

    public static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: dotnet run --project stubs/Gra -- <game folder>");
            return 2;
        }
        var game = new Gra(args[0]);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            if (!game.Run(line)) return 0;
        }
        game.Quit();
        return 0;
    }

    private void Load(Type pluginType, string location)
    {
        BepInPlugin metadata = pluginType.GetCustomAttribute<BepInPlugin>();
        Chainloader.PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata, Location = location };
        // Each plugin gets its own GameObject, named after the plugin. BepInEx adds every plugin
        // as a component of one shared manager GameObject.
        var plugin = new GameObject(metadata.Name);
        // Newest first, so quitting destroys PolskiTerminal before the plugins it patched.
        plugins.Insert(0, plugin);
        plugin.AddComponent(pluginType);
    }

    /// <summary>Destroys every plugin; each one's OnDestroy runs.</summary>
    public void Quit()
    {
        foreach (GameObject plugin in plugins) UnityEngine.Object.Destroy(plugin);
        plugins.Clear();
    }

    /// <summary>Runs one typed command; false after quit.</summary>
    public bool Run(string line)
    {
        line = line.Trim();
        int space = line.IndexOf(' ');
        string command = space < 0 ? line : line.Substring(0, space);
        string argument = space < 0 ? "" : line.Substring(space + 1).Trim();
        try
        {
            switch (command)
            {
                case "":
                    break;
                case "quit":
                    Quit();
                    Console.WriteLine(FallbackFonts());
                    return false;
                case "orbit":
                    ship.currentLevel = new SelectableLevel
                    {
                        PlanetName = argument,
                        LevelDescription = File.ReadAllText(GameFile("Levels", argument + ".txt"))
                    };
                    ship.SetMapScreenInfoToCurrentLevel();
                    Console.WriteLine(ship.screenLevelDescription.text);
                    break;
                case "scene":
                    SceneManager.LoadScene(argument);
                    Console.WriteLine(FallbackFonts());
                    break;
                case "inpututils":
                    LethalCompanyInputUtils.Localization.LocaleManager.LoadLocaleData();
                    foreach (var entry in LethalCompanyInputUtils.Localization.LocaleManager.LocaleEntries)
                        Console.WriteLine(entry.Key + " = " + entry.Value);
                    break;
                case "biodiversity":
                    Console.WriteLine(Biodiversity.Core.Lang.LangParser.GetTranslation(argument));
                    break;
                case "coroner":
                    Console.WriteLine(Coroner.LanguageHandler.GetFirstValueByTag(argument));
                    foreach (string value in Coroner.LanguageHandler.GetValuesByTag(argument))
                        Console.WriteLine("- " + value);
                    break;
                case "meltdown":
                    Console.WriteLine(FacilityMeltdown.Lang.LangParser.GetTranslation(argument));
                    Console.WriteLine(FacilityMeltdown.Lang.LangParser.GetTranslationSet(argument).ToString(Formatting.None));
                    break;
                case "gym":
                    Console.WriteLine("Polish: " + Plugin<CompanyGym.CompanyGymPlugin>().Polish);
                    break;
                case "items":
                    var items = Plugin<PrzedmiotyKompanii.CompanyItemsPlugin>();
                    items.RegisterItems();
                    items.RegisterGear();
                    items.CreateWandModel();
                    items.OnGUI();
                    items.ShowGearNotice();
                    items.DrawGearHud();
                    items.GearEffectHud();
                    Console.WriteLine(string.Join("\n", PrzedmiotyKompanii.CompanyItemsPlugin.SpentScrapTips));
                    break;
                case "bacon":
                    ShowBaconPanel();
                    break;
                case "bacon-store":
                    Console.WriteLine(ModernPages.StorePage(ModTable("Sklep.tsv")));
                    break;
                case "bacon-moons":
                    Console.WriteLine(ModernPages.MoonsPage(ModTable("Ksiezyce.tsv")));
                    break;
                case "briefing":
                    string[] moon = ModTable("Ksiezyce.tsv").FirstOrDefault(row => row[0] == argument)
                        ?? throw new ArgumentException("No moon in Mody/Ksiezyce.tsv: " + argument);
                    starMap.PopulateBriefingPanel(moon[0], moon[2], File.ReadAllText(GameFile("Levels", moon[0] + ".txt")));
                    foreach (TMP_Text field in starMap.Fields) Console.WriteLine(field.text);
                    break;
                case "contracts":
                case "info":
                    TerminalApplication application = command == "contracts"
                        ? new ContractApplication { contracts = ModLines("Kontrakty.txt") }
                        : new InfoApplication { lines = ModLines("Informacje.txt") };
                    application.terminal = Terminal;
                    application.UpdateText();
                    Console.WriteLine(Terminal.screenText.text);
                    break;
                default:
                    Terminal.LoadNewNode(new TerminalNode
                    {
                        name = line,
                        displayText = File.ReadAllText(GameFile("Terminal", line + ".txt"))
                    });
                    Console.WriteLine(Terminal.screenText.text);
                    break;
            }
        }
        catch (Exception e) when (e is IOException || e is ArgumentException)
        {
            Console.WriteLine("Error: " + e.Message);
        }
        return true;
    }

    private static string FallbackFonts() =>
        "Fallback fonts: " + string.Join(", ", TMP_Settings.fallbackFontAssets.Select(font => font.name));

    private static T Plugin<T>() where T : BaseUnityPlugin =>
        (T)Chainloader.PluginInfos[typeof(T).GetCustomAttribute<BepInPlugin>().GUID].Instance;

    /// <summary>Shows the BaconRPG panel laid out in Mody/BaconRPG.txt, one element a line.</summary>
    private static void ShowBaconPanel()
    {
        var departments = new List<string[]>();
        var effects = new List<string>();
        foreach (string[] row in ModTable("BaconRPG.txt"))
        {
            switch (row[0])
            {
                case "text": Ui.Text(null, row[1]); break;
                case "label": Ui.Label(null, row[1]); break;
                case "row": CareerScreen.FileRow(null, row[1], row[2]); break;
                case "department": departments.Add(row.Skip(1).ToArray()); break;
                case "effect": effects.Add(row[1]); break;
                case "reveal":
                    var label = new TMP_Text();
                    BaconShared.Fx.Reveal(label, row[1]);
                    BaconShared.Fx.Skip(label);
                    Console.WriteLine(label.text);
                    break;
            }
        }
        CareerScreen.BuildDepartments(departments);
        Console.WriteLine(Lgu.LevelEffects(effects));
    }

    private static string GameFile(params string[] parts) =>
        Path.Combine(new[] { Paths.GameRootPath }.Concat(parts).ToArray());

    /// <summary>A stand-in plugin's English input in the game folder's Mody folder, or null.</summary>
    internal static string ReadModFile(string name)
    {
        string path = GameFile("Mody", name);
        return File.Exists(path) ? File.ReadAllText(path) : null;
    }

    /// <summary>Non-empty lines that don't start with '#'.</summary>
    private static string[] ModLines(string name) =>
        (ReadModFile(name) ?? throw new FileNotFoundException("Missing Mody/" + name))
        .Replace("\r\n", "\n").Split('\n')
        .Where(line => line.Trim().Length > 0 && !line.StartsWith("#")).ToArray();

    private static IEnumerable<string[]> ModTable(string name) => ModLines(name).Select(line => line.Split('\t'));
}
