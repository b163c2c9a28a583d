// Stand-ins for the BaconRPG plugin (its panel helpers, career screen, level effects and
// BaconShared's text effect) and for the BaconTerminal add-on (store and moons pages, briefing
// panel). Each prints or fills in what it would show; the texts come from the host's input.
using BepInEx;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using TMPro;

namespace BaconRPG
{
    [BepInPlugin("baconrpg", "BaconRPG", "1.0.0")]
    public sealed class BaconRpgPlugin : BaseUnityPlugin
    {
    }

    public static class Ui
    {
        private static TMP_Text Show(string text)
        {
            var label = new TMP_Text();
            label.text = text;
            Console.WriteLine(label.text);
            return label;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static TMP_Text Text(object parent, string text) => Show(text);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static TMP_Text Label(object parent, string text) => Show(text.ToUpperInvariant());
    }

    public static class CareerScreen
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void FileRow(object parent, string label, string value) => Console.WriteLine(label + ": " + value);

        /// <summary>Each department: name, XP, XP needed, next level, free slots.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void BuildDepartments(List<string[]> departments)
        {
            foreach (string[] department in departments)
            {
                var name = new TMP_Text();
                name.text = department[0];
                var progress = new TMP_Text();
                progress.text = string.Format("{0} / {1} XP to level {2}", department[1], department[2], department[3]);
                var slots = new TMP_Text();
                slots.text = department[4] == "0" ? "Full" : department[4] + " slots free";
                Console.WriteLine(name.text + " | " + progress.text + " | " + slots.text);
            }
        }
    }

    public static class Lgu
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string LevelEffects(IEnumerable<string> effects) => string.Join("\n", effects);
    }
}

namespace BaconShared
{
    public static class Fx
    {
        private static readonly Dictionary<TMP_Text, Typewriter> running = new Dictionary<TMP_Text, Typewriter>();

        public static void Reveal(TMP_Text label, string text) => running[label] = new Typewriter(label, text);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Skip(TMP_Text label)
        {
            if (running.Remove(label, out Typewriter typewriter)) typewriter.Finish();
        }
    }

    /// <summary>Shows a text letter by letter; the stand-in has no frames, so it stays empty until finished.</summary>
    public sealed class Typewriter
    {
        private readonly TMP_Text label;
        private readonly string text;

        public Typewriter(TMP_Text label, string text)
        {
            this.label = label;
            this.text = text;
            label.text = "";
        }

        public void Finish() => label.text = text;
    }
}

namespace BaconTerminal
{
    [BepInPlugin("baconterminal", "BaconTerminal", "1.0.0")]
    public sealed class BaconTerminalPlugin : BaseUnityPlugin
    {
    }

    public static class ModernPages
    {
        private const int NameWidth = 12;

        /// <summary>Each item: name, price.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string StorePage(IEnumerable<string[]> items)
        {
            var page = new StringBuilder("Name          Price\n");
            foreach (string[] item in items) page.Append(Fit(item[0], NameWidth)).Append("  $").Append(item[1]).Append('\n');
            return page.ToString();
        }

        /// <summary>Each moon: name, price, weather.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string MoonsPage(IEnumerable<string[]> moons)
        {
            var page = new StringBuilder("MOON          PRICE   WEATHER\n");
            foreach (string[] moon in moons)
                page.Append(Fit(moon[0], NameWidth)).Append("  $").Append(moon[1].PadRight(6)).Append(moon[2]).Append('\n');
            return page.ToString();
        }

        /// <summary>Pads a name to the column, or cuts it with an ellipsis.</summary>
        public static string Fit(string text, int width) =>
            text.Length > width ? text.Substring(0, width - 1) + "…" : text.PadRight(width);
    }

    public sealed class StarMapUi
    {
        internal readonly TMP_Text _headerLeftText = new TMP_Text();
        internal readonly TMP_Text _briefingStatusText = new TMP_Text();
        internal readonly TMP_Text _briefingInfoBody = new TMP_Text();
        internal readonly TMP_Text _briefingWeatherText = new TMP_Text();
        internal readonly TMP_Text _briefingFooterText = new TMP_Text();
        /// <summary>Set once with the panel; PopulateBriefingPanel leaves it as it is.</summary>
        internal readonly TMP_Text _hintText = new TMP_Text { text = "Choose a moon with the arrow keys." };

        internal TMP_Text[] Fields => new[]
        {
            _headerLeftText, _briefingStatusText, _briefingInfoBody, _briefingWeatherText, _briefingFooterText, _hintText
        };

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PopulateBriefingPanel(string moon, string weather, string info)
        {
            _headerLeftText.text = "BRIEFING: " + moon.ToUpperInvariant();
            _briefingStatusText.text = "Ready to route";
            _briefingInfoBody.text = info;
            _briefingWeatherText.text = "Weather: " + weather;
            _briefingFooterText.text = "Press ENTER to route to " + moon + ".";
        }
    }
}
