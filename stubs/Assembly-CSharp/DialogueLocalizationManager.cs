/*
 * Stand-in for the game's Assembly-CSharp.dll: only the dialogue manager that the installer
 * patches. A language file is Takeover2_Data/<language>.txt, one key=text line per entry.
 */
using System.Collections.Generic;
using System.IO;

public class DialogueLocalizationManager
{
    public Dictionary<string, string> dialogueTable;

    public void Awake()
    {
        dialogueTable = new Dictionary<string, string>();
    }

    public void LoadLanguageFile(string language)
    {
        string dataDir = Path.GetDirectoryName(Path.GetDirectoryName(typeof(DialogueLocalizationManager).Assembly.Location));
        foreach (string line in File.ReadAllLines(Path.Combine(dataDir, language + ".txt")))
        {
            int eq = line.IndexOf('=');
            if (eq > 0) dialogueTable[line.Substring(0, eq)] = line.Substring(eq + 1);
        }
    }
}
