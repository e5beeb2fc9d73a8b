/*
 * The Persian translation mod that the installer puts into the game's Managed folder. The
 * installer's patches make the game call these four methods: Init at the start of the dialogue
 * manager's Awake, ApplyLanguageOverride after a language file is loaded, ProcessTmpText whenever
 * a text component takes a string, and OnParseInputText before a text component parses it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

namespace PersianMod
{
    public static class Bootstrap
    {
        // The 32 letters of the Persian alphabet and آ, each with the code of its isolated
        // presentation form; its final, initial and medial forms follow that code in this order.
        private const string Letters = "ابپتثجچحخدذرزژسشصضطظعغفقکگلمنوهیآ";
        private static readonly char[] LetterChars = Letters.ToCharArray();
        private static readonly int[] IsolatedForms =
        {
            0xFE8D, 0xFE8F, 0xFB56, 0xFE95, 0xFE99, 0xFE9D, 0xFB7A, 0xFEA1, 0xFEA5, 0xFEA9, 0xFEAB,
            0xFEAD, 0xFEAF, 0xFB8A, 0xFEB1, 0xFEB5, 0xFEB9, 0xFEBD, 0xFEC1, 0xFEC5, 0xFEC9, 0xFECD,
            0xFED1, 0xFED5, 0xFB8E, 0xFB92, 0xFEDD, 0xFEE1, 0xFEE5, 0xFEED, 0xFEE9, 0xFBFC, 0xFE81
        };
        // These join only to the letter before them.
        private const string RightJoining = "اآدذرزژو";

        private static Dictionary<string, string> translations;
        private static TMP_FontAsset fontAsset;

        /// <summary>
        /// Loads the translations and the font once per process from the PersianMod folder beside
        /// the Managed folder that holds this library, where the installer extracts them.
        /// </summary>
        public static void Init()
        {
            if (translations != null) return;
            string managedDir = Path.GetDirectoryName(typeof(Bootstrap).Assembly.Location);
            string dataDir = Path.Combine(Path.GetDirectoryName(managedDir), "PersianMod");
            var loaded = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines(Path.Combine(dataDir, "Persian.txt")))
            {
                int eq = line.IndexOf('=');
                if (eq > 0) loaded[line.Substring(0, eq)] = line.Substring(eq + 1);
            }
            fontAsset = TMP_FontAsset.CreateFontAsset(new Font(Path.Combine(dataDir, "Vazirmatn-SemiBold.ttf")));
            translations = loaded;
        }

        public static void ApplyLanguageOverride(string language, Dictionary<string, string> dialogueTable)
        {
            foreach (KeyValuePair<string, string> pair in translations)
            {
                dialogueTable[pair.Key] = pair.Value;
            }
        }

        /// <summary>
        /// Gives each Persian letter its joined form and reverses each line for a renderer that
        /// does neither; runs of digits and Latin letters keep their order. Text with no Persian
        /// letter, which includes text already processed, comes back unchanged.
        /// </summary>
        public static string ProcessTmpText(TMP_Text text, string value)
        {
            if (value == null || value.IndexOfAny(LetterChars) < 0) return value;
            string[] lines = value.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                lines[i] = Regex.Replace(Reversed(Shape(lines[i])), @"[\dA-Za-z]+", m => Reversed(m.Value));
            }
            return string.Join("\n", lines);
        }

        public static void OnParseInputText(TMP_Text text)
        {
            if (fontAsset != null && text.font != null && !text.font.fallbackFontAssetTable.Contains(fontAsset))
            {
                text.font.fallbackFontAssetTable.Add(fontAsset);
            }
        }

        private static string Shape(string line)
        {
            char[] shaped = line.ToCharArray();
            for (int i = 0; i < line.Length; i++)
            {
                int letter = Letters.IndexOf(line[i]);
                if (letter < 0) continue;
                bool joinsBefore = i > 0 && Letters.IndexOf(line[i - 1]) >= 0 && RightJoining.IndexOf(line[i - 1]) < 0;
                bool joinsAfter = i + 1 < line.Length && Letters.IndexOf(line[i + 1]) >= 0 && RightJoining.IndexOf(line[i]) < 0;
                shaped[i] = (char)(IsolatedForms[letter] + (joinsBefore ? (joinsAfter ? 3 : 1) : (joinsAfter ? 2 : 0)));
            }
            return new string(shaped);
        }

        private static string Reversed(string s)
        {
            char[] chars = s.ToCharArray();
            Array.Reverse(chars);
            return new string(chars);
        }
    }
}
