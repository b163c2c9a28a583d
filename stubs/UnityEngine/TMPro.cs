// Stand-in for TextMeshPro: text holders without rendering, a font asset that knows its
// characters, and the settings' list of fallback fonts.
using System.Collections.Generic;

namespace TMPro
{
    public class TMP_Text
    {
        public string text { get; set; } = "";

        public void SetText(string sourceText, bool syncTextInputBox = true)
        {
            text = sourceText;
        }
    }

    public class TMP_InputField
    {
        public string text { get; set; } = "";

        /// <summary>The stand-in has no change listeners, so this sets the text like the property.</summary>
        public void SetTextWithoutNotify(string input)
        {
            text = input;
        }
    }

    public class TMP_FontAsset : UnityEngine.Object
    {
        private readonly string characters;

        public TMP_FontAsset(string name, string characters)
        {
            this.name = name;
            this.characters = characters;
        }

        /// <summary>Fallbacks are not searched and no character is ever added to the asset.</summary>
        public bool HasCharacter(char character, bool searchForFallbacks = false, bool tryAddCharacter = false)
        {
            return characters.IndexOf(character) >= 0;
        }
    }

    public class TMP_Settings
    {
        public static TMP_Settings instance { get; } = new TMP_Settings();

        public static List<TMP_FontAsset> fallbackFontAssets { get; } = new List<TMP_FontAsset>();
    }
}
