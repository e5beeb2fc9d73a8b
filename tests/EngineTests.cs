/*
 * Exercises InstallerEngine's folder detection and its install check, and how MainForm follows its
 * path box, each on fresh copies of the built game folder. The detection test writes the Steam key
 * under the current user and moves the game copy into a library folder. It restores the working
 * directory and deletes the key when done.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Takeover2PersianInstaller.Tests
{
    public class EngineTests
    {
        [Fact]
        public void DetectGameFolderTriesTheWorkingDirectoryThenSteamLibraries()
        {
            string game = GameFolder.Copy();
            string steam = GameFolder.NewTemp();
            string library = GameFolder.NewTemp();
            string previous = Environment.CurrentDirectory;
            try
            {
                Environment.CurrentDirectory = game;
                // A working directory that holds the game is returned first.
                Assert.Equal(game, InstallerEngine.DetectGameFolder());

                Environment.CurrentDirectory = steam;
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Valve\Steam"))
                {
                    key.SetValue("SteamPath", steam);
                }
                // The working directory is now an empty folder and SteamPath has no
                // libraryfolders.vdf yet, so detection returns an empty string.
                Assert.Equal("", InstallerEngine.DetectGameFolder());

                string libraryGame = Path.Combine(library, "steamapps/common/Takeover 2");
                Directory.CreateDirectory(Path.GetDirectoryName(libraryGame));
                Directory.Move(game, libraryGame);
                Directory.CreateDirectory(Path.Combine(steam, "steamapps"));
                // The file lists the second folder by path, and detection must find
                // steamapps/common/Takeover 2 inside it.
                File.WriteAllText(Path.Combine(steam, "steamapps/libraryfolders.vdf"),
                    "\"libraryfolders\"\n{\n\t\"1\"\n\t{\n\t\t\"path\"\t\t\"" + library + "\"\n\t}\n}\n");
                Assert.Equal(libraryGame, InstallerEngine.DetectGameFolder());
            }
            finally
            {
                Environment.CurrentDirectory = previous;
                // The false argument keeps the delete from throwing if the key was never made.
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Valve\Steam", false);
            }
        }

        [Fact]
        public void IsInstalledNeedsTheModLibraryTheTextFileAndTheBackup()
        {
            string game = GameFolder.Copy();
            Directory.CreateDirectory(Path.Combine(game, "Takeover2_Data/PersianMod"));
            foreach (string file in new[] { "Managed/PersianMod.dll", "PersianMod/Persian.txt", "Managed/Assembly-CSharp.dll.bak" })
            {
                // Checked before each write, so IsInstalled stays false with none, one or two of
                // the three files, written in this order, and turns true only after the third.
                Assert.False(InstallerEngine.IsInstalled(game));
                File.WriteAllText(Path.Combine(game, "Takeover2_Data", file), "");
            }
            Assert.True(InstallerEngine.IsInstalled(game));
        }

        [Fact]
        public void WindowFollowsTheFolderInThePathBox()
        {
            string game = GameFolder.Copy();
            string installed = GameFolder.Copy();
            Assert.Equal(0, GameFolder.RunInstaller("--silent-install", installed));
            string previous = Environment.CurrentDirectory;
            // The path box is expected to start on the game folder in the working directory.
            Environment.CurrentDirectory = game;
            try
            {
                using (var form = new MainForm())
                {
                    TextBox pathBox = Field<TextBox>(form, "_pathBox");
                    Assert.Equal(game, pathBox.Text);
                    AssertState(form, "آماده نصب", true, false);

                    // Setting Text alone must update the status and both buttons; no other call is
                    // made.
                    pathBox.Text = installed;
                    AssertState(form, "هم‌اکنون نصب است", true, true);

                    // The data subfolder is not taken as a game folder, so both buttons turn off.
                    pathBox.Text = Path.Combine(game, "Takeover2_Data");
                    AssertState(form, "معتبر انتخاب نشده", false, false);
                }
            }
            finally
            {
                Environment.CurrentDirectory = previous;
            }
        }

        static void AssertState(MainForm form, string status, bool install, bool uninstall)
        {
            Assert.Contains(status, Field<Label>(form, "_statusLabel").Text);
            Assert.Equal(install, Field<Button>(form, "_installBtn").Enabled);
            Assert.Equal(uninstall, Field<Button>(form, "_uninstallBtn").Enabled);
        }

        static T Field<T>(MainForm form, string name)
        {
            // Reads a private instance field by name; a renamed field makes GetField return null
            // and GetValue throw.
            return (T)typeof(MainForm).GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(form);
        }
    }
}
