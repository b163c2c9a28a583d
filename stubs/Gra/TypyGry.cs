// Stand-in for the game's own types: only the members that the plugin, the host and the other
// stand-ins use, doing what the game does with them on a text screen.
using System.Runtime.CompilerServices;
using TMPro;

public class TerminalNode : UnityEngine.Object
{
    public string displayText = "";
}

public class Terminal
{
    public string currentText = "";
    public TMP_InputField screenText = new TMP_InputField();

    /// <summary>The game fills placeholders in here; the stand-in's pages have none.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string TextPostProcess(string modifiedDisplayText, TerminalNode node)
    {
        return modifiedDisplayText;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadNewNode(TerminalNode node)
    {
        currentText = TextPostProcess(node.displayText, node);
        screenText.text = currentText;
    }
}

public class SelectableLevel
{
    public string PlanetName = "";
    public string LevelDescription = "";
}

public class StartOfRound
{
    public SelectableLevel currentLevel = new SelectableLevel();
    public TMP_Text screenLevelDescription = new TMP_Text();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMapScreenInfoToCurrentLevel()
    {
        screenLevelDescription.text = "ORBITING: " + currentLevel.PlanetName + "\n" + currentLevel.LevelDescription;
    }
}
