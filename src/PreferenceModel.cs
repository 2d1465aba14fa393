using System;

namespace PreferenceLibraryCore
{
    /// <summary>
    /// One entry in Preferences.json. Value holds simple types as given and other types as JSON
    /// text.
    /// </summary>
    public class PreferenceModel
    {
        /// <summary>
        /// Preference name
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Preference value
        /// </summary>
        public object Value { get; set; }
        /// <summary>
        /// Explanation for the preference
        /// </summary>
        public String Comment { get; set; }
    }
}
