/*
 * Runs PreferenceService against a real Preferences.json in a temporary folder. Each test builds a
 * service on that folder and drives it through LoadAsync, AddOrUpdateAsync, RemoveAsync and Get.
 * It then checks both the values in memory and the file itself, read with JArray. The tests fix
 * these rules: a missing file is not an error, bad JSON or repeated names fail the load but keep
 * earlier entries, a write replaces an entry of the same name whole, and values read back as their
 * type both in memory and after a reload.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace PreferenceLibraryCore.Tests
{
    /// <summary>
    /// Each test gets its own instance, and so its own fresh temporary folder.
    /// </summary>
    public class PreferenceServiceTests
    {
        private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

        /// <summary>
        /// This is the file name the service reads and writes, so tests can seed it or inspect it
        /// directly.
        /// </summary>
        private string FilePath => Path.Combine(_dir, "Preferences.json");

        [Fact]
        public async Task LoadAsync_ReadsPreferencesOfTheFolder()
        {
            // The Comment is null here, which shows that a null comment is accepted on load.
            File.WriteAllText(FilePath, "[{\"Name\":\"Theme\",\"Value\":\"Dark\",\"Comment\":null}]");
            var service = new PreferenceService(_dir);
            var result = await service.LoadAsync();
            Assert.False(result.IsError);
            Assert.True(service.IsFilePreferencesJsonExists);
            Assert.Equal("Dark", service.Get<string>("Theme"));
        }

        [Fact]
        public async Task LoadAsync_WithoutFile_KeepsEntriesAndReportsNoError()
        {
            var service = new PreferenceService(_dir);
            // This write creates the file, which is then deleted so that LoadAsync finds a folder
            // without one while the entry in memory must survive.
            await service.AddOrUpdateAsync("Theme", "Dark");
            File.Delete(FilePath);
            var result = await service.LoadAsync();
            Assert.False(result.IsError);
            Assert.False(service.IsFilePreferencesJsonExists);
            Assert.Equal("Dark", service.Get<string>("Theme"));
        }

        /// <summary>
        /// The first case is cut off and is not valid JSON. The second is valid JSON but names
        /// Theme twice, and the load must reject it too.
        /// </summary>
        [Theory]
        [InlineData("[{\"Name\":")]
        [InlineData("[{\"Name\":\"Theme\",\"Value\":\"Light\"},{\"Name\":\"Theme\",\"Value\":\"Blue\"}]")]
        public async Task LoadAsync_WithBadJsonOrDuplicateNames_ReportsErrorAndKeepsPreviousEntries(string json)
        {
            var service = new PreferenceService(_dir);
            // Dark is stored first so the test can show that a failed load leaves it in place,
            // even though the file now holds other values.
            await service.AddOrUpdateAsync("Theme", "Dark");
            File.WriteAllText(FilePath, json);
            var result = await service.LoadAsync();
            Assert.True(result.IsError);
            Assert.False(string.IsNullOrEmpty(result.ErrorMessage));
            Assert.Equal("Dark", service.Get<string>("Theme"));
        }

        [Fact]
        public async Task NullOrEmptyPath_UsesProgramDirectory()
        {
            // Without a folder the file lands beside the test binaries, so it is deleted in
            // finally and later runs do not read it.
            var file = Path.Combine(AppContext.BaseDirectory, "Preferences.json");
            try
            {
                // A null folder on write and an empty one on read must resolve to the same place,
                // or Get would find nothing.
                await new PreferenceService(null).AddOrUpdateAsync("Theme", "Dark");
                var service = new PreferenceService("");
                await service.LoadAsync();
                Assert.Equal("Dark", service.Get<string>("Theme"));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public async Task AddOrUpdateAsync_WritesFileAndReplacesEntryOfSameName()
        {
            var service = new PreferenceService(_dir);
            await service.AddOrUpdateAsync("Theme", "Dark", "Colour scheme");
            // The second write has no comment, and the null Comment below shows that the entry was
            // replaced whole rather than merged.
            await service.AddOrUpdateAsync("Theme", "Light");
            var entry = Assert.Single(JArray.Parse(File.ReadAllText(FilePath)));
            Assert.Equal("Light", (string)entry["Value"]);
            Assert.Null((string)entry["Comment"]);
            Assert.Equal("Light", service.Get<string>("Theme"));
        }

        [Fact]
        public async Task RemoveAsync_DropsEntryAndRewritesFile()
        {
            var service = new PreferenceService(_dir);
            await service.AddOrUpdateAsync("Theme", "Dark");
            await service.AddOrUpdateAsync("Size", 12);
            await service.RemoveAsync("Theme");
            Assert.Null(service.Get<string>("Theme"));
            // The rewrite must keep the other entry, so the file holds exactly one item, and its
            // name is Size.
            var entry = Assert.Single(JArray.Parse(File.ReadAllText(FilePath)));
            Assert.Equal("Size", (string)entry["Name"]);
        }

        [Fact]
        public async Task Get_ReturnsStoredValuesAsTheirType_InMemoryAndAfterLoad()
        {
            // A comma culture shows that decimal and double are parsed with "." as the separator.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            var when = new DateTime(2026, 12, 14, 10, 30, 0);
            var service = new PreferenceService(_dir);
            // Price is stored as the text "3.5" but must read back as decimal and double, so Get
            // converts from text.
            await service.AddOrUpdateAsync("Price", "3.5");
            await service.AddOrUpdateAsync("Zoom", 1.25);
            await service.AddOrUpdateAsync("Tiny", 1e-7);
            await service.AddOrUpdateAsync("Count", 7);
            await service.AddOrUpdateAsync("Enabled", true);
            await service.AddOrUpdateAsync("When", when);
            await service.AddOrUpdateAsync("Data", new byte[] { 1, 2, 3 });
            var sizes = await service.AddOrUpdateAsync("Sizes", new List<int> { 1, 2 });
            await service.AddOrUpdateAsync("Empty", "");
            // The stored Value of the list is a string, and Get<List<int>> still has to return the
            // numbers.
            Assert.IsType<string>(sizes.Value);
            // A second service on the same folder sees only what reached the disk, so every check
            // below runs once against memory and once against the file.
            var loaded = new PreferenceService(_dir);
            await loaded.LoadAsync();
            foreach (var reader in new[] { service, loaded })
            {
                Assert.Equal(3.5m, reader.Get<decimal>("Price"));
                Assert.Equal(3.5, reader.Get<double>("Price"));
                Assert.Equal(1.25m, reader.Get<decimal>("Zoom"));
                Assert.Equal(1.25, reader.Get<double>("Zoom"));
                Assert.Equal(1e-7, reader.Get<double>("Tiny"));
                Assert.Equal(7, reader.Get<int>("Count"));
                Assert.True(reader.Get<bool>("Enabled"));
                Assert.Equal(when, reader.Get<DateTime>("When"));
                Assert.Equal(new byte[] { 1, 2, 3 }, reader.Get<byte[]>("Data"));
                Assert.Equal(new List<int> { 1, 2 }, reader.Get<List<int>>("Sizes"));
                // An empty string read as int gives 0 instead of throwing.
                Assert.Equal(0, reader.Get<int>("Empty"));
                Assert.Null(reader.Get<string>("Missing"));
            }
        }

        [Fact]
        public async Task ChangeOnDisk_IsReloadedAfterLoad()
        {
            File.WriteAllText(FilePath, "[{\"Name\":\"Theme\",\"Value\":\"Dark\"}]");
            var service = new PreferenceService(_dir);
            await service.LoadAsync();
            // Reloading after an edit happens in the background, so the test polls for up to ten
            // seconds instead of checking once.
            var deadline = DateTime.Now.AddSeconds(10);
            while (service.Get<string>("Theme") != "Light" && DateTime.Now < deadline)
            {
                // A change within 1000 ms of the last reload is ignored, so the edit is repeated.
                File.WriteAllText(FilePath, "[{\"Name\":\"Theme\",\"Value\":\"Light\"}]");
                await Task.Delay(200);
            }
            Assert.Equal("Light", service.Get<string>("Theme"));

            // An entry added while a reload runs is kept.
            for (var i = 0; i < 500; i++)
            {
                // Task.Run lets the add overlap the LoadAsync below.
                var add = Task.Run(() => service.AddOrUpdateAsync("P" + i, i));
                await service.LoadAsync();
                await add;
                // Whichever of the two finished first, the added value must be present. The 500
                // rounds give the overlap many chances to occur.
                Assert.Equal(i, service.Get<int>("P" + i));
            }
        }
    }
}
