/*
 * Checks ReadIniFile against a file in a temporary folder. Reading before the file exists throws,
 * and repeated writes create the section and keys and overwrite a repeated key in place. A write
 * to one section also leaves other sections and unrelated lines untouched. xUnit builds a new
 * instance per test, so each test gets its own folder, created in the constructor and deleted with
 * its contents in Dispose.
 */
using System;
using System.IO;
using preprocess.CommonClass;
using Xunit;

namespace FanCondrol.Tests
{
    public class ReadIniFileTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public ReadIniFileTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        [Fact]
        public void SettingsSaveAndLoadAsMainWindowDoes()
        {
            string path = Path.Combine(dir, "Config_Data.Dat");
            // ThrowsAny also accepts derived types, so the FileNotFoundException from
            // File.ReadAllLines passes.
            Assert.ThrowsAny<IOException>(() => new ReadIniFile(path).IniReadValue("COM_PARAM", "LANGUAGE"));

            ReadIniFile save = new ReadIniFile(path);
            save.IniWriteValue("COM_PARAM", "LANGUAGE", "Chinese");
            save.IniWriteValue("COM_PARAM", "DISPCONTENT", "2");
            save.IniWriteValue("COM_PARAM", "TIMESELECT", "1");
            save.IniWriteValue("COM_PARAM", "AUTOSTART", "False");
            // The second LANGUAGE write replaces the first line rather than adding another.
            save.IniWriteValue("COM_PARAM", "LANGUAGE", "English");

            ReadIniFile load = new ReadIniFile(path);
            Assert.Equal("English", load.IniReadValue("COM_PARAM", "LANGUAGE"));
            Assert.Equal("2", load.IniReadValue("COM_PARAM", "DISPCONTENT"));
            Assert.Equal("1", load.IniReadValue("COM_PARAM", "TIMESELECT"));
            Assert.Equal("False", load.IniReadValue("COM_PARAM", "AUTOSTART"));
            Assert.Null(load.IniReadValue("COM_PARAM", "NEVERWRITTEN"));
            Assert.Null(load.IniReadValue("OTHER", "LANGUAGE"));
        }

        [Fact]
        public void WriteKeepsOtherSectionsAndLines()
        {
            string path = Path.Combine(dir, "Config_Data.Dat");
            File.WriteAllLines(path, new[] { "; kept", "[COM_PARAM]", "LANGUAGE=Chinese", "[OTHER]", "TIMESELECT=7" });

            ReadIniFile ini = new ReadIniFile(path);
            // TIMESELECT exists only under OTHER, and FindKey stops at the next section, so the
            // new key is inserted just before [OTHER].
            ini.IniWriteValue("COM_PARAM", "TIMESELECT", "3");

            Assert.Equal("3", ini.IniReadValue("COM_PARAM", "TIMESELECT"));
            Assert.Equal("7", ini.IniReadValue("OTHER", "TIMESELECT"));
            Assert.Equal("Chinese", ini.IniReadValue("COM_PARAM", "LANGUAGE"));
            // The line before any section survives the rewrite.
            Assert.Equal("; kept", File.ReadAllLines(path)[0]);
        }
    }
}
