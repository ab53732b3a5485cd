/*
 * Each named string is looked up by its key on every access, in the current thread's UI culture.
 */
using System.Resources;

namespace Flow.Core.Localization
{
    /// <summary>Flow's strings, from LocalizableStrings.resx (English) and its satellite cultures.</summary>
    public static class LocalizableStrings
    {
        /// <summary>
        /// The base name comes from this type's full name. GetString without a culture uses
        /// CurrentUICulture, falls back through parent cultures to the neutral resources, and
        /// returns null for a missing key.
        /// </summary>
        public static readonly ResourceManager ResourceManager = new ResourceManager(typeof(LocalizableStrings));

        public static class NamedStrings
        {
            public static string SA_MusicMode
            {
                get
                {
                    return ResourceManager.GetString("SA_MusicMode");
                }
            }

            public static string SA_VoiceMode
            {
                get
                {
                    return ResourceManager.GetString("SA_VoiceMode");
                }
            }

            public static string SA_MovieMode
            {
                get
                {
                    return ResourceManager.GetString("SA_MovieMode");
                }
            }
        }
    }
}
