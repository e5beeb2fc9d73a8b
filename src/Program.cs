/*
 * Starts either a window or a silent command-line install or uninstall, and the engine below does
 * the real work: it finds a valid game folder, extracts embedded resources and rewrites two
 * managed libraries with Mono.Cecil. Install extracts the mod library, a text file and a font,
 * then PatchAssemblies backs up each library while it is unpatched and always patches from that
 * backup, so a repeated install does not stack hooks. The patches insert calls to the mod's
 * Bootstrap methods at the start of some game methods and before the final return of another.
 * Uninstall copies the backups back over the patched libraries, then deletes the backups, the mod
 * library and the mod data folder. Mono.Cecil itself is loaded on demand from an embedded resource.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Microsoft.Win32;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace Takeover2PersianInstaller
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // This is registered before InstallerEngine is reached, because the first method that
            // uses Mono.Cecil types triggers its load, and this handler supplies it from the
            // embedded copy.
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;

            // The window is skipped only when there are two or more arguments and the first is a
            // known command; the second argument is the game folder. Any other input, including an
            // unknown command, falls through to the UI.
            if (args != null && args.Length >= 2)
            {
                string cmd = args[0];
                string dir = args[1];

                if (cmd == "--silent-install")
                {
                    // The log callback discards every message, and nothing catches here, so a
                    // failure leaves Main as an unhandled exception.
                    InstallerEngine.Install(dir, msg => { });
                    return;
                }
                else if (cmd == "--silent-uninstall")
                {
                    InstallerEngine.Uninstall(dir, msg => { });
                    return;
                }
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }

        /// <summary>
        /// Compares only the short name, case-insensitively, so version and culture are ignored.
        /// Every other name gets null, so normal resolution failure applies.
        /// </summary>
        private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            string shortName = new AssemblyName(args.Name).Name;
            if (string.Equals(shortName, "Mono.Cecil", StringComparison.OrdinalIgnoreCase))
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Mono.Cecil.dll"))
                {
                    if (stream == null) return null;
                    // The buffer is sized from stream.Length. The loop keeps reading because Read
                    // may return fewer bytes than asked, and it stops early if the stream ends,
                    // which leaves zeros at the tail.
                    byte[] buffer = new byte[stream.Length];
                    int totalRead = 0;
                    while (totalRead < buffer.Length)
                    {
                        int read = stream.Read(buffer, totalRead, buffer.Length - totalRead);
                        if (read <= 0) break;
                        totalRead += read;
                    }
                    return Assembly.Load(buffer);
                }
            }
            return null;
        }
    }

    static class InstallerEngine
    {
        /// <summary>
        /// Builds an ordered list of candidates and returns the full path of the first one that
        /// passes IsValidGameFolder, or an empty string if none does. Order decides ties: the
        /// installer's own folder and the working directory come before the fixed drive guesses,
        /// which come before folders found through the Steam registry value and library file.
        /// </summary>
        public static string DetectGameFolder()
        {
            List<string> candidates = new List<string>();

            candidates.Add(AppDomain.CurrentDomain.BaseDirectory);
            candidates.Add(Environment.CurrentDirectory);

            candidates.Add(@"D:\Games\Takeover 2");
            candidates.Add(@"C:\Games\Takeover 2");
            candidates.Add(@"C:\Program Files (x86)\Steam\steamapps\common\Takeover 2");
            candidates.Add(@"D:\SteamLibrary\steamapps\common\Takeover 2");
            candidates.Add(@"E:\SteamLibrary\steamapps\common\Takeover 2");

            // Any failure while reading the registry or the library file is swallowed, so
            // detection goes on with the candidates already gathered.
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"))
                {
                    if (key != null)
                    {
                        string steamPath = key.GetValue("SteamPath") as string;
                        if (!string.IsNullOrEmpty(steamPath))
                        {
                            // The registry value can hold forward slashes, so they are normalized
                            // to this system's separator before Path.Combine builds a path.
                            steamPath = steamPath.Replace('/', Path.DirectorySeparatorChar);
                            candidates.Add(Path.Combine(steamPath, @"steamapps/common/Takeover 2"));

                            string libraryVdf = Path.Combine(steamPath, @"steamapps/libraryfolders.vdf");
                            if (File.Exists(libraryVdf))
                            {
                                string vdfText = File.ReadAllText(libraryVdf);
                                // Captures each quoted value after a "path" key. For example, a
                                // line "path" "D:\\Lib" yields D:\\Lib, and the next step
                                // collapses the escaped backslashes to D:\Lib.
                                MatchCollection matches = Regex.Matches(vdfText, "\"path\"\\s+\"([^\"]+)\"");
                                foreach (Match m in matches)
                                {
                                    string libPath = m.Groups[1].Value.Replace(@"\\", @"\");
                                    candidates.Add(Path.Combine(libPath, @"steamapps/common/Takeover 2"));
                                }
                            }
                        }
                    }
                }
            }
            catch { }

            foreach (string dir in candidates)
            {
                if (IsValidGameFolder(dir))
                {
                    return Path.GetFullPath(dir);
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// A folder counts only if the executable and both libraries that PatchAssemblies rewrites
        /// are present. A null or empty path returns false before any disk access.
        /// </summary>
        public static bool IsValidGameFolder(string dir)
        {
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return false;
            string exePath = Path.Combine(dir, "Takeover2.exe");
            string csharpPath = Path.Combine(dir, @"Takeover2_Data/Managed/Assembly-CSharp.dll");
            string tmproPath = Path.Combine(dir, @"Takeover2_Data/Managed/Unity.TextMeshPro.dll");
            return File.Exists(exePath) && File.Exists(csharpPath) && File.Exists(tmproPath);
        }

        /// <summary>
        /// Requires the mod library, the text file and the Assembly-CSharp backup. The TextMeshPro
        /// backup and the font are not checked.
        /// </summary>
        public static bool IsInstalled(string dir)
        {
            if (!IsValidGameFolder(dir)) return false;
            string modDll = Path.Combine(dir, @"Takeover2_Data/Managed/PersianMod.dll");
            string txtFile = Path.Combine(dir, @"Takeover2_Data/PersianMod/Persian.txt");
            string csharpBackupPath = Path.Combine(dir, @"Takeover2_Data/Managed/Assembly-CSharp.dll.bak");
            return File.Exists(modDll) && File.Exists(txtFile) && File.Exists(csharpBackupPath);
        }

        /// <summary>
        /// Creates the parent folder if needed and overwrites any existing file. A missing resource
        /// throws after the folder is created but before the target file is opened.
        /// </summary>
        private static void ExtractResourceToFile(string resourceName, string targetPath)
        {
            string dir = Path.GetDirectoryName(targetPath);
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    throw new InvalidOperationException("Embedded resource missing: " + resourceName);
                }
                using (FileStream fs = new FileStream(targetPath, FileMode.Create, FileAccess.Write))
                {
                    stream.CopyTo(fs);
                }
            }
        }

        /// <summary>
        /// Copies when no backup exists yet, or when the live file is no longer patched because the
        /// game has replaced it since, so the backup is always the game's current unpatched file
        /// and is never replaced by a patched copy.
        /// </summary>
        private static string EnsureBackup(string path)
        {
            string backupPath = path + ".bak";
            if (!File.Exists(backupPath) || !IsPatched(path))
            {
                File.Copy(path, backupPath, true);
            }
            return backupPath;
        }

        /// <summary>
        /// Every hook calls into the mod library, so a patched library references it.
        /// </summary>
        private static bool IsPatched(string path)
        {
            using (ModuleDefinition module = ModuleDefinition.ReadModule(path))
            {
                return module.AssemblyReferences.Any(r => r.Name == "PersianMod");
            }
        }

        /// <summary>
        /// Resources are extracted before patching because PatchAssemblies reads the Bootstrap
        /// methods from the extracted mod library.
        /// </summary>
        public static void Install(string gameDir, Action<string> log)
        {
            if (!IsValidGameFolder(gameDir))
            {
                throw new InvalidOperationException("پوشه انتخاب\u200Cشده شامل فایل\u200Cهای بازی Takeover 2 نیست.");
            }

            string managedDir = Path.Combine(gameDir, @"Takeover2_Data/Managed");
            string modDataDir = Path.Combine(gameDir, @"Takeover2_Data/PersianMod");

            log("در حال استخراج فایل\u200Cهای فارسی\u200Cساز و فونت...");
            string modDllPath = Path.Combine(managedDir, "PersianMod.dll");
            ExtractResourceToFile("PersianMod.dll", modDllPath);
            ExtractResourceToFile("Persian.txt", Path.Combine(modDataDir, "Persian.txt"));
            ExtractResourceToFile("Vazirmatn-SemiBold.ttf", Path.Combine(modDataDir, "Vazirmatn-SemiBold.ttf"));

            log("در حال تهیه نسخه پشتیبان و پچ فایل\u200Cهای بازی...");
            PatchAssemblies(managedDir, modDllPath);

            log("نصب فارسی\u200Cساز با موفقیت به پایان رسید!");
        }

        /// <summary>
        /// Both target libraries are read from their .bak copies and the results are written over
        /// the live files, so each run starts from the unpatched code instead of adding a second
        /// set of hooks. The resolver searches the managed folder so that references between the
        /// game libraries and the mod can resolve.
        /// </summary>
        private static void PatchAssemblies(string managedDir, string modDllPath)
        {
            DefaultAssemblyResolver resolver = new DefaultAssemblyResolver();
            resolver.AddSearchDirectory(managedDir);

            using (AssemblyDefinition modAsm = AssemblyDefinition.ReadAssembly(modDllPath, new ReaderParameters { AssemblyResolver = resolver }))
            {
                TypeDefinition bootstrapType = modAsm.MainModule.GetType("PersianMod.Bootstrap");
                // First throws if any expected method is missing, which aborts before any backup
                // is made or any library is written.
                MethodDefinition initMethod = bootstrapType.Methods.First(m => m.Name == "Init");
                MethodDefinition applyOverrideMethod = bootstrapType.Methods.First(m => m.Name == "ApplyLanguageOverride");
                MethodDefinition processTmpMethod = bootstrapType.Methods.First(m => m.Name == "ProcessTmpText");
                MethodDefinition onParseMethod = bootstrapType.Methods.First(m => m.Name == "OnParseInputText");

                string csharpPath = Path.Combine(managedDir, "Assembly-CSharp.dll");
                string csharpBackupPath = EnsureBackup(csharpPath);
                byte[] patchedCSharp;
                // Reading from the backup leaves the live file closed. The patched bytes are built
                // in memory and written to disk only after the reader has been disposed.
                using (AssemblyDefinition csharpAsm = AssemblyDefinition.ReadAssembly(csharpBackupPath, new ReaderParameters { AssemblyResolver = resolver }))
                {
                    ModuleDefinition csharpModule = csharpAsm.MainModule;
                    TypeDefinition locManager = csharpModule.GetType("DialogueLocalizationManager");
                    FieldDefinition dialogueTableField = locManager.Fields.First(f => f.Name == "dialogueTable");

                    MethodDefinition awakeMethod = locManager.Methods.First(m => m.Name == "Awake");
                    ILProcessor awakeIL = awakeMethod.Body.GetILProcessor();
                    // The Init call is placed before the original first instruction, so it runs at
                    // the start of every Awake. Nothing is pushed before the call.
                    Instruction firstInst = awakeMethod.Body.Instructions[0];
                    awakeIL.InsertBefore(firstInst, awakeIL.Create(OpCodes.Call,
                        csharpModule.ImportReference(initMethod)));

                    MethodDefinition loadLangMethod = locManager.Methods.First(m => m.Name == "LoadLanguageFile");
                    ILProcessor loadLangIL = loadLangMethod.Body.GetILProcessor();
                    // Only the last ret is rewritten. It becomes a nop, so existing branches that
                    // target it fall into the appended sequence instead of returning. Any earlier
                    // ret still returns without the override.
                    Instruction retInst = loadLangMethod.Body.Instructions.Last(i => i.OpCode == OpCodes.Ret);
                    retInst.OpCode = OpCodes.Nop;
                    Instruction insertPoint = retInst;
                    // Pushes the first argument and this.dialogueTable, calls
                    // ApplyLanguageOverride with them, then returns. Each instruction is inserted
                    // after the previous one to keep this order.
                    foreach (Instruction newInst in new Instruction[] {
                        loadLangIL.Create(OpCodes.Ldarg_1),
                        loadLangIL.Create(OpCodes.Ldarg_0),
                        loadLangIL.Create(OpCodes.Ldfld, dialogueTableField),
                        loadLangIL.Create(OpCodes.Call, csharpModule.ImportReference(applyOverrideMethod)),
                        loadLangIL.Create(OpCodes.Ret)
                    })
                    {
                        loadLangIL.InsertAfter(insertPoint, newInst);
                        insertPoint = newInst;
                    }

                    using (MemoryStream ms = new MemoryStream())
                    {
                        csharpAsm.Write(ms);
                        patchedCSharp = ms.ToArray();
                    }
                }
                File.WriteAllBytes(csharpPath, patchedCSharp);

                string tmproPath = Path.Combine(managedDir, "Unity.TextMeshPro.dll");
                string tmproBackupPath = EnsureBackup(tmproPath);
                byte[] patchedTMP;
                using (AssemblyDefinition tmproAsm = AssemblyDefinition.ReadAssembly(tmproBackupPath, new ReaderParameters { AssemblyResolver = resolver }))
                {
                    ModuleDefinition tmproModule = tmproAsm.MainModule;
                    TypeDefinition tmpText = tmproModule.GetType("TMPro.TMP_Text");

                    MethodReference processTmpRef = tmproModule.ImportReference(processTmpMethod);
                    MethodReference onParseRef = tmproModule.ImportReference(onParseMethod);

                    // Both methods get the same prologue: load this and the string argument, pass
                    // them to ProcessTmpText, and store the result back into the argument, so the
                    // rest of the method sees the processed text.
                    foreach (string targetMethodName in new string[] { "set_text", "SetTextInternal" })
                    {
                        // The filter picks the overload that has a single string parameter. If
                        // none matches, First throws, and by then the patched Assembly-CSharp is
                        // already on disk.
                        MethodDefinition targetMethod = tmpText.Methods.First(m => m.Name == targetMethodName && m.Parameters.Count == 1 && m.Parameters[0].ParameterType.FullName == "System.String");
                        ILProcessor tmpIL = targetMethod.Body.GetILProcessor();
                        Instruction first = targetMethod.Body.Instructions[0];
                        tmpIL.InsertBefore(first, tmpIL.Create(OpCodes.Ldarg_0));
                        tmpIL.InsertBefore(first, tmpIL.Create(OpCodes.Ldarg_1));
                        tmpIL.InsertBefore(first, tmpIL.Create(OpCodes.Call, processTmpRef));
                        tmpIL.InsertBefore(first, tmpIL.Create(OpCodes.Starg_S, targetMethod.Parameters[0]));
                    }

                    // The parameterless ParseInputText gets a call to OnParseInputText, with this
                    // as its argument, before its original body runs.
                    MethodDefinition parseMethod = tmpText.Methods.First(m => m.Name == "ParseInputText" && m.Parameters.Count == 0);
                    ILProcessor parseIL = parseMethod.Body.GetILProcessor();
                    Instruction parseFirst = parseMethod.Body.Instructions[0];
                    parseIL.InsertBefore(parseFirst, parseIL.Create(OpCodes.Ldarg_0));
                    parseIL.InsertBefore(parseFirst, parseIL.Create(OpCodes.Call, onParseRef));

                    using (MemoryStream ms = new MemoryStream())
                    {
                        tmproAsm.Write(ms);
                        patchedTMP = ms.ToArray();
                    }
                }
                File.WriteAllBytes(tmproPath, patchedTMP);
            }
        }

        /// <summary>
        /// Checks that both backups exist before changing anything. It then overwrites the patched
        /// game libraries from the backups and deletes the backups, the mod library and the whole
        /// mod data folder with its contents.
        /// </summary>
        public static void Uninstall(string gameDir, Action<string> log)
        {
            if (!IsValidGameFolder(gameDir))
            {
                throw new InvalidOperationException("پوشه انتخاب\u200Cشده شامل فایل\u200Cهای بازی Takeover 2 نیست.");
            }

            string managedDir = Path.Combine(gameDir, @"Takeover2_Data/Managed");
            string modDataDir = Path.Combine(gameDir, @"Takeover2_Data/PersianMod");

            string csharpPath = Path.Combine(managedDir, "Assembly-CSharp.dll");
            string csharpBackupPath = csharpPath + ".bak";

            string tmproPath = Path.Combine(managedDir, "Unity.TextMeshPro.dll");
            string tmproBackupPath = tmproPath + ".bak";

            if (!File.Exists(csharpBackupPath) || !File.Exists(tmproBackupPath))
            {
                throw new InvalidOperationException("فایل\u200Cهای پشتیبان (.bak) پیدا نشدند؛ امکان بازگردانی خودکار وجود ندارد.");
            }

            log("در حال بازگردانی فایل\u200Cهای اصلی بازی...");
            // A library that the game has replaced since the install is no longer patched and is
            // newer than its backup, so it is kept.
            if (IsPatched(csharpPath)) File.Copy(csharpBackupPath, csharpPath, true);
            if (IsPatched(tmproPath)) File.Copy(tmproBackupPath, tmproPath, true);
            // The backups are deleted only after both copies succeed, so a failing copy throws and
            // leaves them in place for another attempt.
            File.Delete(csharpBackupPath);
            File.Delete(tmproBackupPath);

            string modDll = Path.Combine(managedDir, "PersianMod.dll");
            if (File.Exists(modDll))
            {
                File.Delete(modDll);
            }

            if (Directory.Exists(modDataDir))
            {
                Directory.Delete(modDataDir, true);
            }

            log("فارسی\u200Cساز حذف شد و بازی به حالت اصلی بازگشت.");
        }
    }
}
