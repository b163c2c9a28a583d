// Stand-ins for two terminal add-ons: TerminalFormatter, which rebuilds store and moons pages
// after the game loads them, and InteractiveTerminalAPI, whose applications draw boxed screens
// of wrapped text on the terminal.
using BepInEx;
using HarmonyLib;
using InteractiveTerminalAPI.UI.Screen;
using InteractiveTerminalAPI.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace TerminalFormatter
{
    [BepInPlugin("TerminalFormatter", "TerminalFormatter", "1.0.0")]
    public sealed class TerminalFormatterPlugin : BaseUnityPlugin
    {
        private static readonly string[] Pages = { "store", "moons" };
        private Harmony harmony;

        private void Awake()
        {
            harmony = new Harmony("TerminalFormatter");
            harmony.Patch(AccessTools.Method(typeof(Terminal), nameof(Terminal.LoadNewNode)),
                postfix: new HarmonyMethod(typeof(TerminalFormatterPlugin), nameof(Rebuild)));
        }

        private void OnDestroy() => harmony.UnpatchSelf();

        /// <summary>Lays the page out again from the node's own text: title coloured, lines indented.</summary>
        private static void Rebuild(Terminal __instance, TerminalNode node)
        {
            if (Array.IndexOf(Pages, node.name) < 0) return;
            string[] lines = node.displayText.Replace("\r\n", "\n").Trim('\n').Split('\n');
            lines[0] = "<color=#ffd700>" + lines[0] + "</color>";
            __instance.currentText = "\n" + string.Join("\n", lines.Select(line => "  " + line)) + "\n";
            __instance.screenText.text = __instance.currentText;
        }
    }
}

namespace InteractiveTerminalAPI
{
    [BepInPlugin("WhiteSpike.InteractiveTerminalAPI", "InteractiveTerminalAPI", "1.0.0")]
    public sealed class InteractiveTerminalAPIPlugin : BaseUnityPlugin
    {
    }
}

namespace InteractiveTerminalAPI.Util
{
    public static class Tools
    {
        /// <summary>Breaks text between words so that no line is longer than width, unless one word is.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string WrapText(string text, int width)
        {
            var lines = new List<string>();
            var line = new StringBuilder();
            foreach (string word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                if (line.Length > 0 && line.Length + 1 + word.Length > width)
                {
                    lines.Add(line.ToString());
                    line.Clear();
                }
                if (line.Length > 0) line.Append(' ');
                line.Append(word);
            }
            lines.Add(line.ToString());
            return string.Join("\n", lines);
        }
    }
}

namespace InteractiveTerminalAPI.UI.Screen
{
    public class BoxedScreen
    {
        public string Title;
        public string[] Elements = new string[0];

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetText(int width)
        {
            var box = new StringBuilder("╭─ ").Append(Title).Append(' ')
                .Append('─', Math.Max(0, width - Title.Length - 5)).Append("╮\n");
            foreach (string element in Elements)
                foreach (string line in element.Split('\n'))
                    box.Append("│ ").Append(line.PadRight(width - 4)).Append(" │\n");
            return box.Append('╰').Append('─', width - 2).Append('╯').ToString();
        }
    }
}

namespace InteractiveTerminalAPI.UI.Application
{
    public abstract class TerminalApplication
    {
        public Terminal terminal;

        public abstract string GetApplicationText();

        /// <summary>A boxed screen of wrapped lines.</summary>
        protected static string Boxed(string title, string[] lines) => new BoxedScreen
        {
            Title = title,
            Elements = lines.Select(line => Tools.WrapText(line, 36)).ToArray()
        }.GetText(40);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateText()
        {
            string text = GetApplicationText();
            terminal.currentText = text;
            terminal.screenText.text = text;
        }
    }

    public sealed class ContractApplication : TerminalApplication
    {
        public string[] contracts = new string[0];

        public override string GetApplicationText() => Boxed("Contracts", contracts);
    }

    public sealed class InfoApplication : TerminalApplication
    {
        public string[] lines = new string[0];

        public override string GetApplicationText() => Boxed("Ship information", lines);
    }
}
