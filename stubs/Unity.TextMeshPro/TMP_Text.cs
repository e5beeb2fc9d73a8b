/*
 * Stand-in for the game's Unity.TextMeshPro.dll (and the one UnityEngine type it needs), not the
 * real engine: only the members that the installer patches and the mod library calls. Parsing
 * makes the displayed text from the current text; nothing is drawn.
 */
using System.Collections.Generic;

namespace UnityEngine
{
    public class Font
    {
        public Font(string name) { this.name = name; }

        public string name { get; set; }
    }
}

namespace TMPro
{
    public class TMP_FontAsset
    {
        public string name { get; set; }

        public List<TMP_FontAsset> fallbackFontAssetTable = new List<TMP_FontAsset>();

        public static TMP_FontAsset CreateFontAsset(UnityEngine.Font font)
        {
            return new TMP_FontAsset { name = font.name };
        }
    }

    public class TMP_Text
    {
        private string m_text;
        private string m_parsedText;

        public TMP_FontAsset font { get; set; }

        public string text
        {
            get { return m_text; }
            set { m_text = value; }
        }

        public void SetTextInternal(string sourceText)
        {
            m_text = sourceText;
        }

        protected void ParseInputText()
        {
            m_parsedText = m_text;
        }

        // The engine parses the text before it builds the mesh that is drawn.
        public void ForceMeshUpdate()
        {
            ParseInputText();
        }

        public string GetParsedText()
        {
            return m_parsedText;
        }
    }
}
