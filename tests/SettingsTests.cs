/*
 * Checks the settings files and the helpers around them: device settings saved encrypted and read
 * back, recovery of a damaged file from a .tmp or .old copy, an incomplete common file filled in
 * and rewritten, imperial conversion and labels, date formats, and the encryption round trip. Each
 * test keeps the singleton or field it changes and puts it back in finally, saving again where a
 * file was written, because the singletons live for the whole test process.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using Solvira.Device.Platform.Internal.StaticVR;
using Solvira.PatientManager;
using Solvira.PatientManager.Settings;
using Xunit;

namespace Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Reading Rig.WorkDir runs Rig's static constructor, which makes the working folder and
        /// sets XDG_DATA_HOME and the current folder before FileLoader's folders are used.
        /// </summary>
        public SettingsTests()
        {
            // Rig's set-up: its working folder and XDG_DATA_HOME.
            _ = Rig.WorkDir;
        }

        private static string DevicesFile => FileLoader.SolviraLocalFolder + "/devices.settings";

        [Fact]
        public void DeviceSettingsAreSavedEncryptedAndReadBack()
        {
            DeviceSettings saved = DeviceSettings.Singleton;
            try
            {
                DeviceSettings.Singleton = new DeviceSettings();
                DeviceSettings.Singleton.devices.forcePlate = "amti";
                DeviceSettings.Singleton.room.ceilingHeight = 2.5f;
                DeviceSettings.Singleton.KFORCE.leftBaseline = new TickInformation(1, 2, 3, 4);
                FileLoader.SaveDeviceSettings();
                // The plain value must not appear in the file, so what is written is encrypted.
                Assert.DoesNotContain("amti", File.ReadAllText(DevicesFile));

                DeviceSettings.Singleton = new DeviceSettings();
                Assert.True(FileLoader.ImportDeviceSettings());
                Assert.Equal(ForcePlateDevice.AMTI, DeviceSettings.GetForcePlateDevice());
                Assert.Equal(2.5f, DeviceSettings.Singleton.room.ceilingHeight);
                // The third value given to TickInformation comes back as rearLeft.
                Assert.Equal(3f, DeviceSettings.Singleton.KFORCE.leftBaseline.rearLeft);
            }
            finally
            {
                DeviceSettings.Singleton = saved;
                // Saving again puts the kept settings back on disk.
                FileLoader.SaveDeviceSettings();
            }
        }

        [Theory]
        [InlineData(".tmp")]
        [InlineData(".old")]
        public void ADamagedFileIsRecoveredFromItsCopy(string copy)
        {
            DeviceSettings saved = DeviceSettings.Singleton;
            try
            {
                DeviceSettings.Singleton = new DeviceSettings();
                DeviceSettings.Singleton.room.ceilingHeight = 3f;
                FileLoader.SaveDeviceSettings();
                // The good file now exists only under the copy's name, and the main file can no
                // longer be read.
                File.Move(DevicesFile, DevicesFile + copy);
                File.WriteAllText(DevicesFile, "damaged");

                DeviceSettings.Singleton = new DeviceSettings();
                Assert.True(FileLoader.ImportDeviceSettings());
                Assert.Equal(3f, DeviceSettings.Singleton.room.ceilingHeight);
                // Import used the copy, then removed it and rewrote the main file; decrypting that
                // file shows the recovered height of 3.
                Assert.False(File.Exists(DevicesFile + copy));
                Assert.Equal(3f, (float)JObject.Parse(Encryption.Decrypt(File.ReadAllText(DevicesFile)))["room"]["ceilingHeight"]);
            }
            finally
            {
                DeviceSettings.Singleton = saved;
                FileLoader.SaveDeviceSettings();
            }
        }

        [Fact]
        public void AnIncompleteFileIsLoadedAndWrittenBackWhole()
        {
            CommonSettings saved = CommonSettings.Singleton;
            string path = FileLoader.SolviraDataFolder + "/common.settings";
            string before = File.Exists(path) ? File.ReadAllText(path) : null;
            try
            {
                // Only unitSystem is given; the other keys are left for import to fill in.
                File.WriteAllText(path, Encryption.Encrypt("{\"unitSystem\": \"imperial\"}"));
                Assert.True(FileLoader.ImportCommonSettings());
                Assert.Equal(UnitSystem.IMPERIAL, CommonSettings.GetUnitSystem());

                JObject written = JObject.Parse(Encryption.Decrypt(File.ReadAllText(path)));
                Assert.Equal("imperial", (string)written["unitSystem"]);
                // The written file now holds the missing keys too, here dateFormat "dmy" and
                // language "English".
                Assert.Equal("dmy", (string)written["dateFormat"]);
                Assert.Equal("English", (string)written["language"]);
            }
            finally
            {
                CommonSettings.Singleton = saved;
                // The file is put back as it was found, or deleted if there was none.
                if (before == null)
                    File.Delete(path);
                else
                    File.WriteAllText(path, before);
            }
        }

        [Theory]
        [InlineData(180f, Units.Length_cm, 5.90551f, "5 ft 10.9 inch")]
        [InlineData(-180f, Units.Length_cm, -5.90551f, "-5 ft 10.9 inch")]
        [InlineData(2f, Units.Speed_ms, 6.56168f, "6.6 ft/s")]
        [InlineData(70f, Units.Mass_kg, 154.3234f, "154.3 lbs")]
        public void ImperialConvertsAndLabels(float metric, Units unit, float imperial, string text)
        {
            string saved = CommonSettings.Singleton.unitSystem;
            CommonSettings.Singleton.unitSystem = "imperial";
            try
            {
                // For 180 cm: 5.90551 ft is 5 ft plus 0.90551 × 12 = 10.87 inch, shown with 1
                // decimal as 10.9; for -180, the sign goes on the feet only.
                Assert.Equal(imperial, Conversion.ConvertToCurrentUnitSystem(metric, unit), 3);
                Assert.Equal(metric, Conversion.ConvertFromCurrentUnitSystem(imperial, unit), 3);
                Assert.Equal(text, Conversion.ConvertToCurrentUnitSystemToString(metric, unit, 1));
            }
            finally
            {
                CommonSettings.Singleton.unitSystem = saved;
            }
        }

        [Theory]
        [InlineData("dmy", "07/03/2024")]
        [InlineData("mdy", "03/07/2024")]
        [InlineData("ymd", "2024/03/07")]
        public void DateToStringFollowsTheDateFormat(string format, string text)
        {
            string saved = CommonSettings.Singleton.dateFormat;
            CommonSettings.Singleton.dateFormat = format;
            try
            {
                // 7 March 2024 is written with day, month and year in the order the format names,
                // using slashes and a two-digit day and month.
                Assert.Equal(text, Conversion.DateToString(new DateTime(2024, 3, 7)));
            }
            finally
            {
                CommonSettings.Singleton.dateFormat = saved;
            }
        }

        [Fact]
        public void EncryptionRoundTripsAndLetsPlainJsonThrough()
        {
            string message = "{\"language\": \"Français\"}";
            string encrypted = Encryption.Encrypt(message);
            Assert.DoesNotContain("language", encrypted);
            Assert.Equal(message, Encryption.Decrypt(encrypted));
            // Decrypt hands plain JSON back unchanged; the ç checks that non-ASCII text survives
            // the round trip.
            Assert.Equal(message, Encryption.Decrypt(message));
        }
    }
}
