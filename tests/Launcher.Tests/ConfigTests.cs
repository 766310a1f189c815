using System;
using System.Globalization;
using System.IO;
using System.Threading;
using Valdemex.Launcher;
using Valdemex.Localization;
using Valdemex.Utils;
using Xunit;

namespace Launcher.Tests
{
    public class ConfigTests
    {
        internal static readonly string Dir = Path.GetDirectoryName(typeof(Config).Assembly.Location);
        internal static readonly string LanguageFile = Path.Combine(Dir, "Languages.loc");

        [Fact]
        public void IniFileParsesValuesThroughTheCasts()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "; comment\n\n[APPLICATION]\n FILE = Game.exe \n[TORRENT]\nPORT=6881\nDelay=1.5\n[BLOOMBERG]\nCRASH_ENABLE=0\nLOG=TRUE\nBAD=yes\n");
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            try
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                IniFile ini = new IniFile(path);
                Assert.True(ini.Load());
                Assert.Equal("Game.exe", (string)ini.GetValue("APPLICATION", "FILE", ""));
                Assert.Equal(6881, (int)ini.GetValue("TORRENT", "PORT", "0"));
                Assert.Equal(1.5, (double)ini.GetValue("TORRENT", "Delay", "60"));
                Assert.False((bool)ini.GetValue("BLOOMBERG", "CRASH_ENABLE", "1"));
                Assert.True((bool)ini.GetValue("BLOOMBERG", "LOG", "0"));
                Assert.Throws<FormatException>(() => (bool)ini.GetValue("BLOOMBERG", "BAD", "0"));
                Assert.Equal(15360, (int)ini.GetValue("TORRENT", "Missing", "15360"));
                Assert.Equal("x", (string)ini.GetValue("NOSECTION", "FILE", "x"));
                Assert.False(new IniFile(path + ".missing").Load());
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
                File.Delete(path);
            }
        }

        [Fact]
        public void InitLoadsShippedFilesAndSetsWorkingDir()
        {
            Environment.CurrentDirectory = Dir;
            Config config = new Config();

            Assert.True(config.Init(), config.ErrorMessage);
            Assert.Equal(Dir + "\\PatchData\\", config.WorkingDir);
            // No Patch_Dir in either registry hive here.
            Assert.Equal(Dir + "\\GameData\\", config.GameDir);
            Assert.Equal("http://localhost:8000/game/version.txt", (string)config.ConfigFile.GetValue("NET", "VERSION_URL", ""));
        }

        [Fact]
        public void SetLanguageFallsBackToEnglish()
        {
            // Started from another folder: the language file is still the one beside the launcher.
            Environment.CurrentDirectory = Path.GetTempPath();
            Assert.True(Translator.Load(LanguageFile, "French"));
            Assert.Equal("OUI", Translator.GetText(StringId.LAUNCHER_UCASE_YES));

            Assert.True(new Config().SetLanguage("Klingon"));
            Assert.Equal("YES", Translator.GetText(StringId.LAUNCHER_UCASE_YES));
        }

        [Fact]
        public void TranslatorLoadsOneLanguage()
        {
            Assert.True(Translator.Load(LanguageFile, "English"));
            Assert.Equal("Crown of Embers", Translator.GetText(StringId.LAUNCHER_GAMETITLE));
            Assert.Equal("", Translator.GetText(0));
            Assert.Equal("Could not delete game.dat. Retry?", Translator.GetTextWithArgs(StringId.LAUNCHER_SETUP_DELETEFAILEDRETRYPROMPT, "game.dat"));
            Assert.False(Translator.Load(LanguageFile, "Klingon"));
            Assert.False(Translator.Load(LanguageFile + ".missing", "English"));
        }

        [Fact]
        public void TestUrlAnswersForReachableFilesOnly()
        {
            Assert.True(Diagnose.TestURL(new Uri(LanguageFile).AbsoluteUri));
            Assert.False(Diagnose.TestURL(new Uri(LanguageFile + ".missing").AbsoluteUri));
            Assert.False(Diagnose.TestURL(""));
        }
    }
}
