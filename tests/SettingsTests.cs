/*
 * Each test gets its own empty temporary folder, made in the constructor and deleted with its
 * contents in Dispose, since xUnit builds a new class instance per test. The tests check that
 * MySettings keeps a CIV address and manual flag per radio serial, that it falls back to defaults
 * on a missing or broken file, and that a ModelData round trip through model.xml keeps every
 * field.
 */
using System;
using System.IO;
using TimeAdjustTool;
using Xunit;

namespace TimeAdjustTool.Tests
{
    public class SettingsTests : IDisposable
    {
        /// <summary>
        /// A GUID in "N" format (32 hex digits, no hyphens) keeps parallel or leftover folders
        /// apart.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "TimeAdjustToolTests" + Guid.NewGuid().ToString("N"));

        public SettingsTests() => Directory.CreateDirectory(folder);

        public void Dispose() => Directory.Delete(folder, true);

        [Fact]
        public void AddressModeAndLanguageLastPerRadio()
        {
            var path = Path.Combine(folder, "Settings.xml");
            // No Save is called on settings, yet the second Load sees every change, so the
            // setters' values reach what Load reads from path.
            var settings = MySettings.Load(path, new MySettings());
            settings.SetCivAddress("IC-705 12345678", 0x70, false);
            // A second call for the same serial replaces both address and mode: 0x70 automatic
            // becomes 0x42 manual.
            settings.SetCivAddress("IC-705 12345678", 0x42, true);
            settings.SetCivAddress("IC-7300 02001234", 0x94, false);
            settings.Language = "English";

            var again = MySettings.Load(path, new MySettings());

            Assert.Equal(0x42, again.GetCivAddress("IC-705 12345678"));
            Assert.True(again.IsManual("IC-705 12345678"));
            Assert.Equal(0x94, again.GetCivAddress("IC-7300 02001234"));
            Assert.False(again.IsManual("IC-7300 02001234"));
            // A serial that was never set reads as address 0 and not manual.
            Assert.Equal(0, again.GetCivAddress("IC-9700 12000001"));
            Assert.False(again.IsManual("IC-9700 12000001"));
            Assert.Equal("English", again.Language);
        }

        [Fact]
        public void MissingOrUnreadableFileGivesTheDefaults()
        {
            var missing = Path.Combine(folder, "missing.xml");
            var broken = Path.Combine(folder, "broken.xml");
            // Truncated XML that cannot be parsed.
            File.WriteAllText(broken, "<settings><radio serial=");

            foreach (var path in new[] { missing, broken })
            {
                var settings = MySettings.Load(path, new MySettings());

                Assert.Null(settings.Language);
                Assert.Equal(0, settings.GetCivAddress("IC-705 12345678"));
                // the file now holds the defaults: a later Load reads it instead of its own defaults
                Assert.Null(MySettings.Load(path, new MySettings { Language = "Japanese" }).Language);
            }
        }

        [Fact]
        public void ModelFileIsCreatedAndReadsBackWhole()
        {
            var path = Path.Combine(folder, "model.xml");
            var models = ModelData.Load(path, new ModelData());
            // Load writes the default when no file exists, so the file appears before any Save.
            Assert.True(File.Exists(path));
            Assert.Empty(models.Setting);

            models.Setting.Add(new Model
            {
                Name = "IC-7100",
                RadioId = 0x88,
                SerialReg = "^IC-7100\\s+((\\d+\\sA)|\\d+)$",
                BaudRateList = new int[] { 19200, 9600, 4800, 1200, 300 },
                CmdDate = new byte[] { 0x1A, 0x05, 0x01, 0x20 },
                CmdTime = new byte[] { 0x1A, 0x05, 0x01, 0x21 },
            });
            // Save writes the added model so that the Load below, a fresh instance, can read it
            // back from the file.
            models.Save();

            var model = Assert.Single(ModelData.Load(path, new ModelData()).Setting);
            Assert.Equal("IC-7100", model.Name);
            Assert.Equal(0x88, model.RadioId);
            Assert.Equal("^IC-7100\\s+((\\d+\\sA)|\\d+)$", model.SerialReg);
            Assert.Equal(new int[] { 19200, 9600, 4800, 1200, 300 }, model.BaudRateList);
            Assert.Equal(new byte[] { 0x1A, 0x05, 0x01, 0x20 }, model.CmdDate);
            Assert.Equal(new byte[] { 0x1A, 0x05, 0x01, 0x21 }, model.CmdTime);
        }
    }
}
