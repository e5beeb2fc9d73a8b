/*
 * Runs the built installer and the patched game as separate mono processes against fresh copies of
 * the built game folder. Each test then checks the files left behind, the game's output, or the
 * patched IL read back with Mono.Cecil. The cases are install, reinstall, a game update between
 * runs, uninstall, a second uninstall, and an install into an incomplete folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Xunit;

// The tests share the working directory and Mono's registry.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Takeover2PersianInstaller.Tests
{
    static class GameFolder
    {
        static readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Both paths climb four folders from the test output folder; the installer path reuses the
        /// name of the output folder's parent as its subfolder under src/bin.
        /// </summary>
        public static readonly string Built = Path.GetFullPath(Path.Combine(BaseDir, "../../../../stubs/bin/game"));
        public static readonly string Installer = Path.GetFullPath(Path.Combine(BaseDir, "../../../../src/bin",
            new DirectoryInfo(BaseDir).Parent.Name, "net48/Takeover2PersianInstaller.exe"));

        public static string NewTemp()
        {
            // The GUID makes each folder new, and the space in the name means every path given to
            // the installer must be quoted, as Run and RunInstaller do.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "Takeover 2 " + Guid.NewGuid().ToString("N"))).FullName;
        }

        /// <summary>A fresh copy of the built stand-in game folder.</summary>
        public static string Copy()
        {
            string target = NewTemp();
            foreach (string file in Directory.GetFiles(Built, "*", SearchOption.AllDirectories))
            {
                // Built has no trailing separator, so the rest of each path starts with one and
                // keeps the folder layout under the target.
                string to = target + file.Substring(Built.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(file, to);
            }
            return target;
        }

        public static string[] Files(string dir)
        {
            // Sorted so two listings compare equal whatever order the file system returns.
            return Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(f => f).ToArray();
        }

        public static int Run(string exe, string args, out string output)
        {
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            using (Process process = Process.Start(info))
            {
                // Output is read to the end before waiting, so a full pipe cannot stall the child.
                // UTF-8 matches the console encoding Game sets.
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        public static int RunInstaller(string command, string game)
        {
            return Run(Installer, command + " \"" + game + "\"", out _);
        }
    }

    public class InstallerTests
    {
        [Fact]
        public void SilentInstallMakesTheGameShowPersianThroughTheMod()
        {
            string game = GameFolder.Copy();
            // The installer must run with no Mono.Cecil.dll beside it.
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(GameFolder.Installer), "Mono.Cecil.dll")));

            Assert.Equal(0, GameFolder.RunInstaller("--silent-install", game));

            foreach (string file in new[] { "Managed/PersianMod.dll", "PersianMod/Persian.txt", "PersianMod/Vazirmatn-SemiBold.ttf",
                "Managed/Assembly-CSharp.dll.bak", "Managed/Unity.TextMeshPro.dll.bak" })
            {
                Assert.True(File.Exists(Path.Combine(game, "Takeover2_Data", file)), file);
            }
            Assert.Equal(0, GameFolder.Run(Path.Combine(game, "Takeover2.exe"), "", out string output));
            // The fallback's name is the full font path, because CreateFontAsset copies the Font's
            // name and Init builds that Font from a path.
            string fallbacks = " | fallbacks: " + Path.Combine(game, "Takeover2_Data/PersianMod/Vazirmatn-SemiBold.ttf");
            string[] lines = output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal("intro=.\uFEAA\uFBFE\uFEAA\uFEE3\uFE81 \uFEB5\uFEEE\uFEA7 \uFEAE\uFEEC\uFEB7 \uFEEA\uFE91" + fallbacks, lines[0]);
            // The exit line keeps its English text because it has no Persian letter. Its font
            // still gains the fallback, since OnParseInputText adds it for any text.
            Assert.Equal("exit=Press Escape to leave." + fallbacks, lines[3]);
        }

        [Fact]
        public void ReinstallDoesNotStackHooks()
        {
            string game = GameFolder.Copy();
            Assert.Equal(0, GameFolder.RunInstaller("--silent-install", game));
            Assert.Equal(0, GameFolder.RunInstaller("--silent-install", game));

            string managed = Path.Combine(game, "Takeover2_Data/Managed");
            // After two installs each count must still be one, so reinstalling adds no second
            // call.
            Assert.Equal(1, CallsTo(Path.Combine(managed, "Assembly-CSharp.dll"), "DialogueLocalizationManager", "Awake", "Init"));
            Assert.Equal(1, CallsTo(Path.Combine(managed, "Unity.TextMeshPro.dll"), "TMPro.TMP_Text", "set_text", "ProcessTmpText"));
        }

        [Fact]
        public void ReinstallAndUninstallKeepTheLibraryOfAGameUpdate()
        {
            string game = GameFolder.Copy();
            string library = Path.Combine(game, "Takeover2_Data/Managed/Assembly-CSharp.dll");
            void UpdateGame(string newType)
            {
                // Writes an unpatched copy of the library, plus one extra type, over the installed
                // one, as a game update would.
                using (AssemblyDefinition update = AssemblyDefinition.ReadAssembly(Path.Combine(GameFolder.Built, "Takeover2_Data/Managed/Assembly-CSharp.dll")))
                {
                    update.MainModule.Types.Add(new TypeDefinition("", newType, TypeAttributes.Public, update.MainModule.TypeSystem.Object));
                    update.Write(library);
                }
            }
            bool Holds(string type)
            {
                using (AssemblyDefinition assembly = AssemblyDefinition.ReadAssembly(library))
                    return assembly.MainModule.GetType(type) != null;
            }

            Assert.Equal(0, GameFolder.RunInstaller("--silent-install", game));
            UpdateGame("FirstUpdate");
            // Reinstalling after an update must keep the updated library, with its new type and a
            // single Init call in Awake.
            Assert.Equal(0, GameFolder.RunInstaller("--silent-install", game));
            Assert.True(Holds("FirstUpdate"));
            Assert.Equal(1, CallsTo(library, "DialogueLocalizationManager", "Awake", "Init"));

            UpdateGame("SecondUpdate");
            // Uninstalling after a later update must leave that updated library in place.
            Assert.Equal(0, GameFolder.RunInstaller("--silent-uninstall", game));
            Assert.True(Holds("SecondUpdate"));
        }

        static int CallsTo(string library, string type, string method, string callee)
        {
            using (AssemblyDefinition assembly = AssemblyDefinition.ReadAssembly(library))
            {
                // Only plain call instructions, matched by method name, are counted; First throws
                // if the method is absent.
                return assembly.MainModule.GetType(type).Methods.First(m => m.Name == method).Body.Instructions
                    .Count(i => i.OpCode == OpCodes.Call && ((MethodReference)i.Operand).Name == callee);
            }
        }

        [Fact]
        public void SilentUninstallRestoresTheGameAndFailsWhenNothingIsInstalled()
        {
            string game = GameFolder.Copy();
            Assert.Equal(0, GameFolder.RunInstaller("--silent-install", game));

            Assert.Equal(0, GameFolder.RunInstaller("--silent-uninstall", game));

            // The relative file list must match the built folder, so every backup and added file
            // is gone.
            Assert.Equal(GameFolder.Files(GameFolder.Built).Select(f => f.Substring(GameFolder.Built.Length)),
                GameFolder.Files(game).Select(f => f.Substring(game.Length)));
            foreach (string library in new[] { "Assembly-CSharp.dll", "Unity.TextMeshPro.dll" })
            {
                string relative = "Takeover2_Data/Managed/" + library;
                // Both patched libraries must come back byte for byte.
                Assert.Equal(File.ReadAllBytes(Path.Combine(GameFolder.Built, relative)), File.ReadAllBytes(Path.Combine(game, relative)));
            }
            Assert.False(Directory.Exists(Path.Combine(game, "Takeover2_Data/PersianMod")));

            string[] before = GameFolder.Files(game);
            // With nothing installed, uninstall fails with a nonzero exit and leaves every file as
            // it was.
            Assert.NotEqual(0, GameFolder.RunInstaller("--silent-uninstall", game));
            Assert.Equal(before, GameFolder.Files(game));
        }

        [Fact]
        public void InstallIntoAnIncompleteFolderFailsAndWritesNothing()
        {
            string game = GameFolder.Copy();
            File.Delete(Path.Combine(game, "Takeover2_Data/Managed/Unity.TextMeshPro.dll"));
            string[] before = GameFolder.Files(game);

            // Without Unity.TextMeshPro.dll the install must fail before writing anything,
            // including the PersianMod folder.
            Assert.NotEqual(0, GameFolder.RunInstaller("--silent-install", game));

            Assert.Equal(before, GameFolder.Files(game));
            Assert.False(Directory.Exists(Path.Combine(game, "Takeover2_Data/PersianMod")));
        }
    }
}
