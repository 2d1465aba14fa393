using System;

namespace PreferenceLibraryCore
{
    /// <summary>
    /// Result of LoadAsync. IsError stays false when the file loads or does not exist.
    /// </summary>
    public class ErrorModel
    {
        /// <summary>
        /// Is there an unhandled error?
        /// </summary>
        public bool IsError { get; set; }
        /// <summary>
        /// Error messge
        /// </summary>
        public String ErrorMessage { get; set; }

    }
}
