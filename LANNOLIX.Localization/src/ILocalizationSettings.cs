/*
 * Declares the settings that steer lookups: debug switches for showing string ids or language
 * tags, marking of missing strings, a forced-language switch and integer fallback rules. It also
 * has methods that change the language and report the language tags in use. The two debug flags
 * can be set from outside, while the other switches are read-only here.
 */
namespace LANNOLIX.Localization
{
    /// <summary>
    /// Define a few settings to drive how localization is being accessed,
    /// e.g. settings used to change the display of language tags allowing
    /// you to debug which languages are being used to check visual QA for
    /// different script which may effect rendering / layout behaviour.
    /// </summary>
    public interface ILocalizationSettings
    {
        /// <summary>
        /// If the value is true, this flag will change the display of GetString to return the Resource ID rather than the localized string
        /// </summary>
        bool displayStringIds { get; set; }

        /// <summary>
        /// If the value is true, this flag will change the display of GetString to prefix each item with the language tag used to localize each item e.g. en-GB {resourceId}
        /// </summary>
        bool displayLanguageTagsInText { get; set; }

        /// <summary>
        /// If the value is true, this flag will cause strings to return <<MISSING: resourceId>> instead of the resourceID requested. This isn't changed by debugFlag and prefix, which only impact non missing strings.
        /// </summary>
        bool markMissingStrings { get; }

        /// <summary>
        /// Indicates whether an override language is used instead of the Steam client's setting
        /// </summary>
        bool useForceLanguage { get; }

        /// <summary>
        /// Fallback rules used to determing the order / which languages should be used for the fallback language.
        /// 
        /// The default rules can be found in LocalizationSettings.ctor
        /// </summary>
        int FallbackRules { get; }

        /// <summary>
        /// Takes the new language as a plain string, and this contract does not fix its format.
        /// </summary>
        void ChangeLanguage(string newLanguage);
        /// <summary>
        /// Returns the tag associated with the language used for fallback / missing resource ids etc
        /// </summary>
        string FallbackLanguageTag();
        /// <summary>
        /// Returns the tag of the language in use, as opposed to FallbackLanguageTag, which names
        /// the fallback one.
        /// </summary>
        string GetLanguageTag();
        /// <summary>
        /// Returns a substitute language tag chosen by a purpose string.
        /// </summary>
        string GetSubstitutionLanguageTag(string forPurpose);
        void InitSettings();
    }
}
