using NLog;
using PreferenceLibraryCore;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Example
{
    /// <summary>
    /// Does the calling program's part: opens the preferences of the folder given as the first
    /// argument, stores, reads back and removes a few, and prints Preferences.json.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Entry point: dotnet run --project example -- FOLDER
        /// </summary>
        public static async Task Main(string[] args)
        {
            LogManager.Setup().LoadConfiguration(builder => builder.ForLogger().WriteToConsole());

            var service = new PreferenceService(args[0]);
            var error = await service.LoadAsync();
            Console.WriteLine($"IsError: {error.IsError}, ErrorMessage: {error.ErrorMessage}");
            Console.WriteLine($"IsFilePreferencesJsonExists: {service.IsFilePreferencesJsonExists}");

            await service.AddOrUpdateAsync("Theme", "Dark", "Colour scheme of the window");
            await service.AddOrUpdateAsync("FontSize", 12);
            await service.AddOrUpdateAsync("Zoom", 1.25);
            await service.AddOrUpdateAsync("ShowToolbar", true);
            await service.AddOrUpdateAsync("RecentFiles", new List<string> { "a.txt", "b.txt" }, "Last opened files");

            Console.WriteLine($"Theme: {service.Get<string>("Theme")}");
            Console.WriteLine($"FontSize: {service.Get<int>("FontSize")}");
            Console.WriteLine($"Zoom: {service.Get<double>("Zoom")}");
            Console.WriteLine($"ShowToolbar: {service.Get<bool>("ShowToolbar")}");
            Console.WriteLine($"RecentFiles: {string.Join(", ", service.Get<List<string>>("RecentFiles"))}");

            await service.RemoveAsync("ShowToolbar");
            Console.WriteLine(File.ReadAllText(Path.Combine(args[0], "Preferences.json")));
        }
    }
}
