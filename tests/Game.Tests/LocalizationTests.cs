/*
 * Checks the localization manager and its settings: string lookup with the debug display flags,
 * language changes sent to listeners with fallback to en-US, a forced language read from the
 * settings file, and per-language tables. The shared instance is changed in place, so every flag
 * and language set here is reset before the test ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using LANNOLIX.Localization;
using SharedSDKUtils;
using Xunit;

public class LocalizationTests
{
    private static LocalizationManager Manager => LocalizationManager.Instance;

    [Fact]
    public void LooksUpStringsIdsTagsAndFonts()
    {
        var settings = Manager.localizationSettings;
        Assert.Equal("en-US", settings.GetLanguageTag());
        Assert.Equal("Creatures: {0}", Manager.GetString("ui_deck_export_pokemon"));
        // An unknown id comes back as the id itself.
        Assert.Equal("ui_unknown", Manager.GetString("ui_unknown"));
        settings.displayLanguageTagsInText = true;
        // With language tags on, the text is prefixed by the tag and a space; the next flag shows
        // the id in place of the text.
        Assert.Equal("en-US Creatures: {0}", Manager.GetString("ui_deck_export_pokemon"));
        settings.displayLanguageTagsInText = false;
        settings.displayStringIds = true;
        Assert.Equal("ui_deck_export_pokemon", Manager.GetString("ui_deck_export_pokemon"));
        settings.displayStringIds = false;
        Assert.Equal("en-US", settings.GetSubstitutionLanguageTag("font"));
        // The font is checked through Unity's implicit bool conversion; an unknown font name gives
        // false.
        Assert.True(Manager.GetFontAsset("DefaultFont", out var font) && font);
        Assert.False(Manager.GetFontAsset("NoSuchFont", out _));
    }

    [Fact]
    public void LanguageChangeReachesListenersAndFallsBack()
    {
        var events = new List<string>();
        Manager.AddListener(e => events.Add(e.name));
        try
        {
            Manager.localizationSettings.ChangeLanguage("fr-FR");
            Assert.Equal(new[] { LocalizationEvent.LOCALE_CHANGE }, events);
            // After the change, the listener has received exactly one LOCALE_CHANGE event.
            Assert.Equal("Créatures : {0}", Manager.GetString("ui_deck_export_pokemon"));
            Manager.localizationSettings.displayLanguageTagsInText = true;
            // This id comes back in English under the en-US tag while French is selected, so a
            // string missing from French falls back to English.
            Assert.Equal("en-US Total cards: {0}", Manager.GetString("ui_deck_export_total_cards"));
            Manager.localizationSettings.displayLanguageTagsInText = false;

            Harness.EnsureScene();
            var text = DeckImportDataManager.instance.DeckImportInfo.ExportDeckToText(new DeckInfo { cards = new Dictionary<string, int> { { "sky1_1", 1 } } });
            // The exported headers follow the language, and an empty category still gets its
            // header with 0.
            Assert.StartsWith("Créatures : 1\n1 Emberfox SKY 1\n\nTactiques : 0", text);

            Manager.localizationSettings.ChangeLanguage("xx-XX");
            // An unknown language leaves en-US in effect.
            Assert.Equal("en-US", Manager.localizationSettings.GetLanguageTag());
        }
        finally
        {
            // Restored in finally so other tests read English.
            Manager.localizationSettings.ChangeLanguage("en-US");
        }
    }

    [Fact]
    public void ForcedLanguageAndMarkedMissingStringsFollowTheSettingsFile()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Resources", "LocalizationSettings.json");
        var shipped = File.ReadAllText(path);
        // Edits the shipped settings file in place; each Replace needs the exact shipped text, and
        // the finally block writes the original back.
        File.WriteAllText(path, shipped.Replace("\"forceLanguage\": \"en-US\"", "\"forceLanguage\": \"fr-FR\"")
            .Replace("\"useForceLanguage\": false", "\"useForceLanguage\": true").Replace("\"markMissingStrings\": false", "\"markMissingStrings\": true"));
        try
        {
            // A new manager made through the non-public constructor reads the edited file, while
            // the shared Instance keeps its settings.
            var manager = (LocalizationManager)Activator.CreateInstance(typeof(LocalizationManager), true);
            Assert.Equal("fr-FR", manager.localizationSettings.GetLanguageTag());
            Assert.Equal("Tactiques : {0}", manager.GetString("ui_deck_export_trainer"));
            manager.localizationSettings.displayStringIds = true;
            // With markMissingStrings on, a missing id is wrapped in the marker even though
            // displayStringIds is set.
            Assert.Equal("<<MISSING: ui_unknown>>", manager.GetString("ui_unknown"));
        }
        finally
        {
            File.WriteAllText(path, shipped);
        }
    }

    [Fact]
    public void TableLoadsItsLanguageAndFailsForAMissingOne()
    {
        var table = new LocalizationTable("fr-FR");
        Assert.Equal(LoadingStatus.NotLoaded, table.Status);
        // Status stays NotLoaded until the load is awaited; the French table has 3 entries.
        Assert.Equal(3, table.GetLocalizationsAsync(CancellationToken.None).Result.Count);
        Assert.Equal(LoadingStatus.Loaded, table.Status);

        var missing = new LocalizationTable("xx-XX");
        // Result wraps the load failure in an AggregateException, and the table records Failed.
        Assert.Throws<System.AggregateException>(() => missing.GetLocalizationsAsync(CancellationToken.None).Result);
        Assert.Equal(LoadingStatus.Failed, missing.Status);
    }
}
