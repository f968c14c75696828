/*
 * Gives the strings of the language in use, with the fallback language's strings behind them, and
 * tells its listeners when the language changes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace LANNOLIX.Localization
{
    /// <summary>
    /// Building the instance blocks until both tables have loaded, and a table that fails to load
    /// is replaced by an empty dictionary, so lookups then just miss instead of throwing.
    /// </summary>
    public class LocalizationManager : ILocalizationManager
    {
        private static LocalizationManager instance;

        /// <summary>
        /// Initializes the settings and loads the tables of the language in use and the fallback
        /// language on first use.
        /// </summary>
        public static LocalizationManager Instance => instance ??= new LocalizationManager();

        private readonly LocalizationSettings settings = new LocalizationSettings();
        private readonly List<Action<LocalizationEvent>> listeners = new List<Action<LocalizationEvent>>();
        private readonly Dictionary<string, string> fallbackStrings;
        private Dictionary<string, string> strings;

        public ILocalizationSettings localizationSettings => settings;

        private LocalizationManager()
        {
            // InitSettings has to run first, because the tags asked for on the next lines come
            // from the settings file it reads.
            settings.InitSettings();
            settings.languageChanged += OnLanguageChanged;
            // The fallback table is loaded once for the instance's life, and a language change
            // replaces only strings.
            fallbackStrings = LoadStrings(settings.FallbackLanguageTag());
            strings = LoadStrings(settings.GetLanguageTag());
        }

        private static Dictionary<string, string> LoadStrings(string languageTag)
        {
            try
            {
                // Result blocks until the table's background load ends, and a missing language
                // file arrives wrapped in an AggregateException; each call makes a new table, so
                // no table is reused across language changes.
                return new LocalizationTable(languageTag).GetLocalizationsAsync(CancellationToken.None).Result;
            }
            catch (AggregateException e)
            {
                Debug.LogError(e.InnerException?.Message);
                return new Dictionary<string, string>();
            }
        }

        private void OnLanguageChanged(string languageTag)
        {
            strings = LoadStrings(languageTag);
            // The event goes out after strings has been replaced, so a listener that calls
            // GetString already gets the new language.
            Dispatch(new LocalizationEvent { name = LocalizationEvent.LOCALE_CHANGE });
        }

        public string GetString(string resourceID)
        {
            string languageTag;
            // Example: with language tags shown, a key found only in the fallback table "en" as
            // "OK" gives "en OK"; a key found in neither gives "<<MISSING: key>>" when marking is
            // on, even while string ids are shown.
            if (strings.TryGetValue(resourceID, out var text))
            {
                languageTag = settings.GetLanguageTag();
            }
            else if ((settings.FallbackRules & (int)LocalizationSettings.FallbackRule.MissingString) != 0
                     && fallbackStrings.TryGetValue(resourceID, out text))
            {
                languageTag = settings.FallbackLanguageTag();
            }
            else
            {
                return settings.markMissingStrings ? $"<<MISSING: {resourceID}>>" : resourceID;
            }

            if (settings.displayStringIds)
            {
                return resourceID;
            }
            return settings.displayLanguageTagsInText ? $"{languageTag} {text}" : text;
        }

        public bool GetFontAsset(string fontAssetName, out UnityEngine.Object asset)
        {
            asset = Resources.Load<UnityEngine.Object>("Fonts/" + fontAssetName);
            // The implicit bool conversion of a Unity object is false when Resources found no
            // asset.
            return asset;
        }

        public void AddListener(Action<LocalizationEvent> listener) => listeners.Add(listener);

        public void RemoveListener(Action<LocalizationEvent> listener) => listeners.Remove(listener);

        public void Dispatch(LocalizationEvent evt)
        {
            // Iterating over a copy lets a listener add or remove listeners during the dispatch
            // without breaking the loop.
            foreach (var listener in listeners.ToArray())
            {
                listener(evt);
            }
        }
    }
}
