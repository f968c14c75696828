/*
 * Reads the LocalizationSettings file from Resources and keeps the language in use: the forced
 * language when it is used, else the system's UI language, either falling back to the fallback
 * language when it has no table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using UnityEngine;

namespace LANNOLIX.Localization
{
    public class LocalizationSettings : ILocalizationSettings
    {
        /// <summary>
        /// Bits of FallbackRules.
        /// </summary>
        [Flags]
        public enum FallbackRule
        {
            None = 0,
            /// <summary>
            /// A language with no table is replaced by the fallback language.
            /// </summary>
            MissingLanguage = 1,
            /// <summary>
            /// A string missing in the language in use is taken from the fallback language.
            /// </summary>
            MissingString = 2,
        }

        private class SettingsFile
        {
            public string forceLanguage;
            public bool useForceLanguage;
            public bool markMissingStrings;
            public string fallbackLanguage;
            public Dictionary<string, string> substitutionLanguageTags = new Dictionary<string, string>();
        }

        private SettingsFile file = new SettingsFile();
        private string languageTag;

        /// <summary>
        /// Raised by ChangeLanguage with the tag of the language now in use.
        /// </summary>
        public event Action<string> languageChanged;

        public bool displayStringIds { get; set; }
        public bool displayLanguageTagsInText { get; set; }
        public bool markMissingStrings => file.markMissingStrings;
        public bool useForceLanguage => file.useForceLanguage;
        public int FallbackRules { get; }

        public LocalizationSettings()
        {
            FallbackRules = (int)(FallbackRule.MissingLanguage | FallbackRule.MissingString);
        }

        public void InitSettings()
        {
            file = JsonConvert.DeserializeObject<SettingsFile>(Resources.Load<TextAsset>("LocalizationSettings").text);
            languageTag = Resolve(useForceLanguage ? file.forceLanguage : CultureInfo.CurrentUICulture.Name);
        }

        public void ChangeLanguage(string newLanguage)
        {
            languageTag = Resolve(newLanguage);
            languageChanged?.Invoke(languageTag);
        }

        public string FallbackLanguageTag() => file.fallbackLanguage;

        public string GetLanguageTag() => languageTag;

        public string GetSubstitutionLanguageTag(string forPurpose)
        {
            return file.substitutionLanguageTags.TryGetValue(forPurpose, out var tag) ? tag : languageTag;
        }

        private string Resolve(string tag)
        {
            var hasTable = Resources.Load<TextAsset>(LocalizationTable.ResourcePath(tag)) != null;
            return hasTable || (FallbackRules & (int)FallbackRule.MissingLanguage) == 0 ? tag : file.fallbackLanguage;
        }
    }
}
