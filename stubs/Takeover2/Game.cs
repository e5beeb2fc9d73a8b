/*
 * Stand-in for the game's executable (a Unity player), not the game: at start it does what the
 * engine does with the dialogue, and prints each line as a text component would show it, with
 * the names of its font's fallbacks.
 */
using System;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;

static class Game
{
    static void Main()
    {
        Console.OutputEncoding = new UTF8Encoding(false);
        var manager = new DialogueLocalizationManager();
        manager.Awake();
        manager.LoadLanguageFile("English");

        var label = new TMP_Text { font = TMP_FontAsset.CreateFontAsset(new Font("LiberationSans SDF")) };
        foreach (var entry in manager.dialogueTable)
        {
            label.text = entry.Value;
            label.ForceMeshUpdate();
            Console.WriteLine(entry.Key + "=" + label.GetParsedText() + " | fallbacks: "
                + string.Join(", ", label.font.fallbackFontAssetTable.Select(f => f.name)));
        }
    }
}
