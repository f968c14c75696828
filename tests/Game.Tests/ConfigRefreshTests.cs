/*
 * Checks how the card-filter and deck-import managers get their documents from the config server:
 * the first load at scene start, the sixty-second limit on refreshes, a missing document, a failed
 * request, and changed documents. Harness.WithConfig serves an edited copy of the shipped
 * documents while its action runs. Game time passes only as the engine loop runs frames, so
 * (int)(61 / EngineLoop.FrameSeconds) frames stand for just over sixty seconds.
 */
using System;
using System.IO;
using SharedSDKUtils;
using UnityEngine;
using Xunit;
using State = DeckImportData.ImportedDeckInfo.DeckImportState;

public class ConfigRefreshTests
{
    [Fact]
    public void StartLoadsBothDocumentsWithFilterStatesForTheMode()
    {
        Harness.EnsureScene();
        var states = CardFiltersDataManager.instance.CardFilters.optionStates;
        Assert.True(states["owned_only"]);
        Assert.False(states["parallel_holo_only"]);
        Assert.NotNull(DeckImportDataManager.instance.DeckImportInfo);
    }

    [Fact]
    public void RefreshReplacesDataOnlyOnceInSixtySeconds()
    {
        Harness.EnsureScene();
        var manager = CardFiltersDataManager.instance;
        // Lets over sixty seconds pass since the last load, so this request is not turned away and
        // must replace the CardFilters object.
        EngineLoop.RunFrames((int)(61 / EngineLoop.FrameSeconds));
        var refreshed = 0;
        var before = manager.CardFilters;
        manager.StartCoroutine(manager.RequestCardFiltersData(() => refreshed++));
        EngineLoop.RunUntil(() => refreshed == 1);
        Assert.NotSame(before, manager.CardFilters);

        var first = manager.CardFilters;
        // Sent at once after the first refresh, this request completes without a callback and
        // keeps the same object.
        var soon = manager.StartCoroutine(manager.RequestCardFiltersData(() => refreshed++));
        EngineLoop.RunUntil(() => soon.isDone);
        Assert.Equal(1, refreshed);
        Assert.Same(first, manager.CardFilters);
    }

    [Fact]
    public void StartWithoutFilterDataRunsThrough()
    {
        Harness.EnsureScene();
        var shipped = CardFiltersDataManager.instance;
        var errors = new StringWriter();
        var console = Console.Error;
        Console.SetError(errors);
        try
        {
            // The manager added here loads from a copy without cardFilters.json; the test runs
            // frames until standard error gets text or the limit of 300 is reached, then expects
            // no data.
            Harness.WithConfig(dir => File.Delete(Path.Combine(dir, "cardFilters.json")), () =>
            {
                var manager = new GameObject("CardFiltersDataManager").AddComponent<CardFiltersDataManager>();
                EngineLoop.RunUntil(() => errors.ToString().Length > 0, 300);
                Assert.Null(manager.CardFilters);
            });
        }
        finally
        {
            Console.SetError(console);
            // Adding a component above made a second manager; the scene's manager is put back as
            // instance because later tests share the scene.
            typeof(MonoSingleton<CardFiltersDataManager>).GetProperty("instance").SetValue(null, shipped);
        }
        // Standard error is restored first, so this check runs with the console back in place.
        Assert.Empty(errors.ToString());
    }

    [Fact]
    public void ServerErrorKeepsEarlierDataAndSkipsCallback()
    {
        Harness.EnsureScene();
        var manager = DeckImportDataManager.instance;
        var before = manager.DeckImportInfo;
        var refreshed = false;
        // Without deckImportData.json the request fails, so the callback must not run and the
        // earlier object must stay.
        Harness.WithConfig(dir => File.Delete(Path.Combine(dir, "deckImportData.json")), () =>
        {
            EngineLoop.RunFrames((int)(61 / EngineLoop.FrameSeconds));
            var request = manager.StartCoroutine(manager.RequestDeckImportData(() => refreshed = true));
            EngineLoop.RunUntil(() => request.isDone);
        });
        Assert.False(refreshed);
        Assert.Same(before, manager.DeckImportInfo);
    }

    [Fact]
    public void RefreshDropsSetCodesTheNewRulesNoLongerHave()
    {
        Harness.EnsureScene();
        var manager = DeckImportDataManager.instance;
        State Refresh()
        {
            EngineLoop.RunFrames((int)(61 / EngineLoop.FrameSeconds));
            var refreshed = false;
            manager.StartCoroutine(manager.RequestDeckImportData(() => refreshed = true));
            EngineLoop.RunUntil(() => refreshed);
            return manager.DeckImportInfo.TryImportDeck("4 Emberfox SK 1\n", () => new DeckInfo()).deckImportState;
        }
        Harness.WithConfig(dir =>
        {
            var path = Path.Combine(dir, "deckImportData.json");
            // Adds SK beside SKY, both mapping to SKY1; this works only while the shipped text
            // holds "SKY": "SKY1", exactly.
            File.WriteAllText(path, File.ReadAllText(path).Replace("\"SKY\": \"SKY1\",", "\"SK\": \"SKY1\", \"SKY\": \"SKY1\","));
        }, () => Assert.Equal(State.VALID_IMPORTED, Refresh()));
        // Back on the shipped documents, the refresh drops SK, so the same line is now an invalid
        // card.
        Assert.Equal(State.INVALID_CARDS, Refresh());
    }
}
