/*
 * Calls the mod's entry methods directly in the test process. The translations come from a file
 * that the tests write before the first call.
 */
using System.Collections.Generic;
using System.IO;
using PersianMod;
using TMPro;
using UnityEngine;
using Xunit;

namespace Takeover2PersianInstaller.Tests
{
    public class BootstrapTests
    {
        static BootstrapTests()
        {
            // Init reads the PersianMod folder beside the folder that holds the mod library.
            string dataDir = Path.Combine(Path.GetDirectoryName(typeof(Bootstrap).Assembly.Location), "../PersianMod");
            // Init returns early once translations are loaded, so Persian.txt must exist before
            // its first call. The font path needs no file, because Font here only keeps the name
            // it is given.
            Directory.CreateDirectory(dataDir);
            File.WriteAllText(Path.Combine(dataDir, "Persian.txt"), "boss=سرکرده\nnew=تازه\n");
            Bootstrap.Init();
        }

        /// <summary>
        /// Trace of the first case: ب joins only forward (0xFE8F+2), س joins both ways (0xFEB1+3)
        /// and ت joins only back (0xFE95+1), and reversing gives the expected order. In "12 تا" the
        /// digits are reversed with the line and then reversed back.
        /// </summary>
        [Theory]
        [InlineData("بست", "\uFE96\uFEB4\uFE91")]
        [InlineData("سلام", "\uFEE1\uFE8E\uFEE0\uFEB3")]
        [InlineData("12 تا", "\uFE8E\uFE97 12")]
        [InlineData("با\nتا", "\uFE8E\uFE91\n\uFE8E\uFE97")]
        [InlineData("Hello 12", "Hello 12")]
        [InlineData("\uFE8E\uFE91", "\uFE8E\uFE91")]
        [InlineData(null, null)]
        public void ProcessTmpTextJoinsLettersAndReversesEachLine(string value, string expected)
        {
            Assert.Equal(expected, Bootstrap.ProcessTmpText(null, value));
        }

        [Fact]
        public void ApplyLanguageOverrideReplacesAndAddsKeys()
        {
            var table = new Dictionary<string, string> { { "boss", "Find the boss." }, { "exit", "Leave." } };
            // "exit" is not in the file, so it keeps its value, while "new" is added.
            Bootstrap.ApplyLanguageOverride("English", table);
            Assert.Equal("سرکرده", table["boss"]);
            Assert.Equal("تازه", table["new"]);
            Assert.Equal("Leave.", table["exit"]);
        }

        [Fact]
        public void OnParseInputTextAddsTheFontOnce()
        {
            var text = new TMP_Text { font = TMP_FontAsset.CreateFontAsset(new Font("Base")) };
            Bootstrap.OnParseInputText(text);
            Bootstrap.OnParseInputText(text);
            // CreateFontAsset copies the Font's name, which Init builds from the full path, so
            // only the file name is compared.
            Assert.Equal("Vazirmatn-SemiBold.ttf", Path.GetFileName(Assert.Single(text.font.fallbackFontAssetTable).name));
        }
    }
}
