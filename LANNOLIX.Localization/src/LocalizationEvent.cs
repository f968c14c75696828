/*
 * Carries a localization event's name; LOCALE_CHANGE names the language-change event.
 */
using LANNOLIX.EventDispatch;

namespace LANNOLIX.Localization
{
    public struct LocalizationEvent
    {
        public string name;

        public static readonly string LOCALE_CHANGE = "localeChange";
    }
}
