/*
 * Keeps named preferences in memory and stores them as an indented JSON list in Preferences.json
 * in a chosen directory, reloading them when that file changes. LoadAsync fills a concurrent
 * dictionary keyed by name from the file and starts a file watcher whose handler calls LoadAsync
 * again. AddOrUpdateAsync and RemoveAsync change the dictionary and rewrite the whole file while
 * holding the same semaphore that a reload takes. Get<T> turns a stored value back into the
 * requested type. Load errors are logged and returned in an ErrorModel, and save errors are only
 * logged.
 */
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PreferenceLibraryCore
{
    public class PreferenceService
    {
        /// <summary>
        /// Is a file containing the preferences saved?
        /// </summary>
        public bool IsFilePreferencesJsonExists { get; private set; }

        private readonly string _path;
        private const  string PrefFileName = "Preferences.json";
        /// <summary>
        /// Not readonly because LoadAsync replaces the whole dictionary with a new one instead of
        /// editing it.
        /// </summary>
        private ConcurrentDictionary<string, PreferenceModel> _prefs;
        private readonly JsonSerializerSettings _jsonSettings;
        private FileSystemWatcher _watcher;
        // A reload and an add or remove with its save run one at a time, so a reload never swaps in
        // file content that misses a newer entry.
        private readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Local time of the last reload started by the watcher, compared with DebounceTime so that
        /// several Changed events from one write cause one reload.
        /// </summary>
        DateTime _lastRead = DateTime.MinValue;
        static readonly TimeSpan DebounceTime = TimeSpan.FromMilliseconds(1000);
        private readonly Logger _log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// A null or empty path falls back to the application base directory; TypeNameHandling.None
        /// keeps type names out of the JSON.
        /// </summary>
        public PreferenceService(string path = null)
        {
            _path = string.IsNullOrEmpty(path) ? AppContext.BaseDirectory : path;
            _prefs = new ConcurrentDictionary<string, PreferenceModel>();
            _jsonSettings = new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.None,
                Formatting = Formatting.Indented
            };
        }
        /// <summary>
        /// If the file is missing, this returns an ErrorModel with IsError false and leaves the
        /// dictionary and IsFilePreferencesJsonExists unchanged.
        /// </summary>
        public async Task<ErrorModel> LoadAsync()
        {
            var errorModel = new ErrorModel();
            var fullPath = Path.Combine(_path, PrefFileName);
            
            if (File.Exists(fullPath))
            {
                //Sets up a file system watcher to listen for changes in Json Files
                CheckChangeOnPreferenceJsonFile();
                IsFilePreferencesJsonExists = true;
                await _lock.WaitAsync();
                try
                {
                    using var reader = new StreamReader(fullPath, Encoding.UTF8);
                    var content = await reader.ReadToEndAsync();
                    // An empty file or the text "null" gives a null list, so the current
                    // dictionary is kept.
                    var preferenceList = JsonConvert.DeserializeObject<List<PreferenceModel>>(content, _jsonSettings);
                    if (preferenceList != null)
                    {
                        // Duplicate or null names make ToDictionary throw; the general catch
                        // reports it and the old dictionary stays in place.
                        _prefs = new ConcurrentDictionary<string, PreferenceModel>(preferenceList.ToDictionary(p => p.Name, p => p));
                    }
                }
                catch (JsonReaderException ex)
                {
                    _log.Error(ex, $"PreferenceLibrary Json Error: {ex.Message}");
                    errorModel.IsError = true;
                    errorModel.ErrorMessage = ex.Message;
                }
                catch (IOException ex)
                {
                    _log.Error(ex, $"PreferenceLibrary IO Error: {ex.Message}");
                    errorModel.IsError = true;
                    errorModel.ErrorMessage = ex.Message;
                }
                catch (Exception ex)
                {
                    _log.Error(ex, $"PreferenceLibrary Error: {ex.Message}");
                    errorModel.IsError = true;
                    errorModel.ErrorMessage = ex.Message;
                }
                finally
                {
                    _lock.Release();
                }
            }
            return errorModel;
        }

        /// <summary>
        /// Values of the listed simple types are stored as given; any other value is stored as its
        /// JSON text, so a long 5 becomes the string "5" and a list becomes an indented JSON array
        /// string.
        /// </summary>
        public async Task<PreferenceModel> AddOrUpdateAsync(string name, object value, string comment = null)
        {
            var pref = new PreferenceModel 
            { 
                Name = name, 
                Value = value is string || value is double || value is decimal || value is int ||
                        value is float  || value is DateTime || value is char || value is byte[] || value is bool ? value : 
                        JsonConvert.SerializeObject(value, _jsonSettings), 
                Comment = comment 
            };
            await _lock.WaitAsync();
            try
            {
                // An existing entry of the same name is replaced whole, so its comment becomes
                // null unless a new one is passed.
                _prefs.AddOrUpdate(name, pref, (key, oldValue) => pref);
                // The save runs inside the lock, so a watcher reload cannot read the file while it
                // is half written.
                await SaveAsync();
            }
            finally
            {
                _lock.Release();
            }
            return pref;
        }

        public async Task RemoveAsync(string name)
        {
            await _lock.WaitAsync();
            try
            {
                // A name that is not present still causes the file to be rewritten.
                _prefs.TryRemove(name, out _);
                await SaveAsync();
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Save Json preferences
        /// </summary>
        private async Task SaveAsync()
        {
            // Callers must hold _lock. A failed write is only logged, so the in-memory change
            // stays even though the file lacks it.
            try
            {
                var fullPath = Path.Combine(_path, PrefFileName);
                // Creates or overwrites the file, but a file created here sets neither
                // IsFilePreferencesJsonExists nor the watcher.
                await using var writer = new StreamWriter(fullPath, false, Encoding.UTF8);
                var json = JsonConvert.SerializeObject(_prefs.Values, _jsonSettings);
                await writer.WriteAsync(json);
            }
            catch(IOException ex)
            {
                _log.Error(ex, $"PreferenceLibrary IO Error: {ex.Message}");
            }
            catch(Exception ex)
            {
                _log.Error(ex, $"PreferenceLibrary Error: {ex.Message}");
            }
        }

        /// <summary>
        /// A missing name, a null value or a value that prints as an empty string gives default(T);
        /// a value that cannot be converted, such as "abc" read as int, throws to the caller.
        /// </summary>
        public T Get<T>(string name)
        {
            if (_prefs.TryGetValue(name, out var pref))
            {
                var valueStr = Convert.ToString(pref.Value);
                if (!string.IsNullOrEmpty(valueStr))
                {
                    T result;
                    var type = typeof(T);
                    switch (type)
                    {
                        // Decimal and double are written and parsed with "." as the separator, so
                        // "3.5" and 3.5 give 3.5 in any culture.
                        case var _ when type == typeof(decimal) || type == typeof(double):
                            var decimalSeperator = new NumberFormatInfo { NumberDecimalSeparator = "." };
                            // Example: a stored 3.5 prints as "3.5" with this format and converts
                            // back to 3.5.
                            result = (T)Convert.ChangeType(Convert.ToString(pref.Value, decimalSeperator), typeof(T), decimalSeperator);
                            break;

                        case var _ when type.IsPrimitive || type == typeof(string):
                            // Uses the current culture, so "42" read as int gives 42.
                            result = (T)Convert.ChangeType(valueStr, typeof(T));
                            break;

                        // DateTime and byte[] are kept as given, so they are read back through
                        // their JSON form.
                        case var _ when type == typeof(DateTime) || type == typeof(byte[]):
                            result = JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(pref.Value, _jsonSettings), _jsonSettings);
                            break;

                        default:
                            // Other types, such as a list, are read from the JSON text that
                            // AddOrUpdateAsync stored for them.
                            result = JsonConvert.DeserializeObject<T>(valueStr, _jsonSettings);
                            break;
                    }
                    return result;
                }
            }
            return default!;
        }

        /// <summary>
        /// Checks whether a change has taken place in the file Preferences.Json
        /// </summary>
        private void CheckChangeOnPreferenceJsonFile()
        {
            // Only one watcher is created per service, however often LoadAsync runs.
            if (_watcher != null) { return; }
            // Watches only Preferences.json in _path, for write-time and access-time changes.
            var watcher = new FileSystemWatcher
            {
                Path = _path,
                NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.LastAccess,
                Filter = PrefFileName
            };
            watcher.Changed += OnChanged;
            watcher.EnableRaisingEvents = true;
            _watcher = watcher;
        }

        /// <summary>
        /// Event will be triggered if a change has occurred in "Preferences.json"
        /// </summary>
        private async void OnChanged(object source, FileSystemEventArgs e)
        {
            // Example: events at 0 ms and 300 ms cause one reload, and a later event at 1200 ms
            // causes a second.
            if (DateTime.Now - _lastRead < DebounceTime) {return;}
            _lastRead = DateTime.Now;
            _log.Info("Preferences.json file has been changed! Reloading...");
            // The handler is async void, so exceptions are caught here instead of reaching the
            // caller.
            try
            {
                // The service's own SaveAsync also triggers this reload; it waits on the lock
                // until the save has finished.
                var errorModel = await LoadAsync();
                if (errorModel.IsError)
                {
                    _log.Error("An error occurred when loading the file: " + errorModel.ErrorMessage);
                }
            }
            catch(Exception ex)
            {
                _log.Error($"Exception occurred: {ex.Message}"); 
            }
        }


    }
}
