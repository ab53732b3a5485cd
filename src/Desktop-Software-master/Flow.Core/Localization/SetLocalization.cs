using System.Globalization;
using System.Threading;

namespace Flow.Core.Localization
{
    public class SetLocalization
    {
        public const string FallbackCulture = "en-US";

        /// <summary>
        /// Sets the thread's UI culture to the culture when Flow has strings for it or for one of its
        /// first parentLevels parents (de-AT through de), else to the fallback culture.
        /// </summary>
        public void SetLocale(string culture, int parentLevels)
        {
            CultureInfo chosen = new CultureInfo(FallbackCulture);
            try
            {
                CultureInfo requested = new CultureInfo(culture);
                CultureInfo candidate = requested;
                for (int level = 0; level <= parentLevels && !candidate.Equals(CultureInfo.InvariantCulture); level++)
                {
                    if (candidate.TwoLetterISOLanguageName == chosen.TwoLetterISOLanguageName ||
                        LocalizableStrings.ResourceManager.GetResourceSet(candidate, true, false) != null)
                    {
                        chosen = requested;
                        break;
                    }
                    candidate = candidate.Parent;
                }
            }
            catch (CultureNotFoundException)
            {
            }
            Thread.CurrentThread.CurrentUICulture = chosen;
        }
    }
}
