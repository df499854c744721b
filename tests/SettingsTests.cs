/*
 * Checks how Settings defaults, reads and writes values under the test key, which Fresh empties
 * before each test. Stored and Store open that key directly. A test can compare what Settings
 * wrote with what it holds in memory, or plant values behind its back.
 */
using Microsoft.Win32;
using Xunit;

namespace ISAConfiguration.Tests
{
    public class SettingsTests
    {
        public SettingsTests()
        {
            Fresh.Registry();
        }

        private static object Stored(string name)
        {
            // OpenSubKey returns null for a missing key; each test builds a Settings first, which
            // creates it.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Fresh.Key))
            {
                return key.GetValue(name);
            }
        }

        private static void Store(string name, object value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Fresh.Key))
            {
                key.SetValue(name, value);
            }
        }

        [Fact]
        public void FirstRunWritesTheDefaultsAndReadsThemBack()
        {
            Settings settings = new Settings();
            // A first run writes defaults at once; SSL is stored as the integer 1.
            Assert.Equal(8080, Stored("Port"));
            Assert.Equal(1, Stored("SSL"));
            Assert.Equal(8080, settings.Port);
            Assert.Equal("localhost", settings.Server);
            Assert.True(settings.SSL);
            Assert.False(settings.UsePassword);
            Assert.Empty(settings.GetHostNames());
            Assert.Equal(FilterRegistrationType.NotRegistered, settings.RegType);
            // Writing the defaults does not leave the object dirty.
            Assert.False(settings.IsDirty);
        }

        [Fact]
        public void ChangesAreWrittenOnlyWhenDirtyOrForced()
        {
            Settings settings = new Settings();
            // Changed behind the object's back; a save that is neither dirty nor forced leaves it.
            Store("Server", "elsewhere");
            settings.SaveSettings();
            Assert.Equal("elsewhere", Stored("Server"));
            // Forcing writes the in-memory server value back over it.
            settings.SaveSettings(true);
            Assert.Equal("localhost", Stored("Server"));

            // Setting a property marks the object dirty, so the plain save writes it.
            settings.Port = 9090;
            Assert.True(settings.IsDirty);
            settings.SaveSettings();
            settings = new Settings();
            Assert.Equal(9090, settings.Port);

            // Adding a host name also marks it dirty, and a new instance reads the name back.
            settings.AddHostName("owa.example");
            Assert.True(settings.IsDirty);
            settings.SaveSettings();
            Assert.Equal(new[] { "owa.example" }, new Settings().GetHostNames());
        }

        [Fact]
        public void StoredValuesOfTheWrongKindReadAsDefaults()
        {
            // Creates the key with defaults, so the Store calls below overwrite existing values.
            new Settings();
            // 7 lies outside the enum's values 0 to 4, and SSL stored as a string is the wrong
            // kind; both read as defaults.
            Store("RegistrationType", 7);
            Store("SSL", "0");
            Settings settings = new Settings();
            Assert.Equal(FilterRegistrationType.NotRegistered, settings.RegType);
            Assert.True(settings.SSL);
        }
    }
}
