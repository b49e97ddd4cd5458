/*
 * Round-trips values through IniFile. One test writes a settings file from nothing and reads it
 * back, including after the file is replaced on disk. The other reads a hand-written button file
 * with version keys, quotes, a comment and unparsable values.
 */
using System;
using System.IO;
using NordaVio.Applications.Helpers;
using Xunit;

namespace NordaVio.Applications.Tests
{
    /// <summary>
    /// xUnit makes a new instance for each test and disposes it afterwards, so each test gets its
    /// own folder, which is removed when it ends.
    /// </summary>
    public class IniFileTests : IDisposable
    {
        private readonly string m_Dir = Path.Combine(Path.GetTempPath(), "IniFileTests_" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // Directory.Delete throws on a path that does not exist, and a test may end before
            // anything is written.
            if (Directory.Exists(m_Dir))
            {
                Directory.Delete(m_Dir, true);
            }
        }

        [Fact]
        public void Settings_WrittenAndReadBack()
        {
            // As the settings pages do: the settings file (and its folder) may not exist yet.
            string file = Path.Combine(m_Dir, "Settings", "Product.ini");
            var ini = new IniFile(file);
            // Neither the file nor its folder exists yet, so the default true comes back.
            Assert.True(ini.ReadIniBool("General", "SaveAutoBackup", true));

            ini.WriteIniBool("General", "SaveAutoBackup", false);
            ini.WriteIniString("General", "TemplatesDir", @"C:\Templates");
            ini.WriteIniLong("KRL", "MaxLineWidth", 120);
            // Rewriting a key replaces its value in place, so the expected file below has a single
            // TemplatesDir line.
            ini.WriteIniString("General", "TemplatesDir", @"D:\Templates");

            string[] lines = File.ReadAllLines(file);
            // Sections and keys keep the order of their first write, false is stored as 0, and a
            // blank line separates the sections.
            Assert.Equal(new[] { "[General]", "SaveAutoBackup=0", @"TemplatesDir=D:\Templates", "", "[KRL]", "MaxLineWidth=120" }, lines);

            var again = new IniFile(file);
            // Section and key lookups ignore case.
            Assert.False(again.ReadIniBool("general", "saveautobackup", true));
            Assert.Equal(@"D:\Templates", again.ReadIniString("General", "TemplatesDir", ""));
            Assert.Equal(120, again.ReadIniLong("KRL", "MaxLineWidth", 80));

            // A file written by other code (as the job file by the generator) is read again after ClearCache.
            File.WriteAllLines(file, new[] { "[KRL]", "MaxLineWidth=100" });
            again.ClearCache();
            // After ClearCache the read sees 100 from the rewritten file, not the 120 read
            // earlier.
            Assert.Equal(100, again.ReadIniLong("KRL", "MaxLineWidth", 80));
        }

        [Fact]
        public void ButtonFile_VersionKeysAndBadValues()
        {
            Directory.CreateDirectory(m_Dir);
            string file = Path.Combine(m_Dir, "Lin.btn");
            File.WriteAllLines(file, new[]
            {
                "[Version]", "MajorVersion = 2", "MinorVersion = 3", "",
                "[Button]", "; a comment", "ToolTip = 'Linear move'", "Visibility = 1", "Name = yes",
                "[Tabs]", "Tab1Name=\"Position\"", "Tab1Width=wide", "Tab1Scale=0.5",
            });
            var btn = new IniFile(file);

            // The file's version is 2.3. A request for (2,2) passes, while (2,4) and (3,0) fail.
            Assert.True(btn.CheckVersion(2, 2));
            Assert.False(btn.CheckVersion(2, 4));
            Assert.False(btn.CheckVersion(3, 0));

            // Spaces around '=' are trimmed and single or double quotes are removed.
            Assert.Equal("Linear move", btn.ReadIniString("Button", "ToolTip", "?"));
            Assert.Equal("Position", btn.ReadIniString("Tabs", "Tab1Name", ""));
            Assert.True(btn.CheckIniLong("Button", "Visibility"));
            Assert.True(btn.ReadIniBool("Button", "Visibility", false));
            Assert.Equal(0.5, btn.ReadIniDouble("Tabs", "Tab1Scale", 1.0));

            // Missing key, key of another section, bad values: the defaults.
            Assert.False(btn.CheckIniString("Button", "ImageSvg"));
            Assert.Equal("none", btn.ReadIniString("Tabs", "ToolTip", "none"));
            Assert.False(btn.CheckIniLong("Tabs", "Tab1Width"));
            // "wide" is not a number, so the check fails and the read falls back to 7.
            Assert.Equal(7, btn.ReadIniLong("Tabs", "Tab1Width", 7));
            // With a default of true, this only shows that "yes" is not read as false.
            Assert.True(btn.ReadIniBool("Button", "Name", true));

            // A missing file reads as empty.
            Assert.False(new IniFile(Path.Combine(m_Dir, "none.btn")).CheckVersion(2, 2));
        }
    }
}
