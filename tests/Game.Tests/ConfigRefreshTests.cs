using System.IO;
using UnityEngine;
using Xunit;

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
        EngineLoop.RunFrames((int)(61 / EngineLoop.FrameSeconds));
        var refreshed = 0;
        var before = manager.CardFilters;
        manager.StartCoroutine(manager.RequestCardFiltersData(() => refreshed++));
        EngineLoop.RunUntil(() => refreshed == 1);
        Assert.NotSame(before, manager.CardFilters);

        var first = manager.CardFilters;
        var soon = manager.StartCoroutine(manager.RequestCardFiltersData(() => refreshed++));
        EngineLoop.RunUntil(() => soon.isDone);
        Assert.Equal(1, refreshed);
        Assert.Same(first, manager.CardFilters);
    }

    [Fact]
    public void ServerErrorKeepsEarlierDataAndSkipsCallback()
    {
        Harness.EnsureScene();
        var manager = DeckImportDataManager.instance;
        var before = manager.DeckImportInfo;
        var refreshed = false;
        Harness.WithConfig(dir => File.Delete(Path.Combine(dir, "deckImportData.json")), () =>
        {
            EngineLoop.RunFrames((int)(61 / EngineLoop.FrameSeconds));
            var request = manager.StartCoroutine(manager.RequestDeckImportData(() => refreshed = true));
            EngineLoop.RunUntil(() => request.isDone);
        });
        Assert.False(refreshed);
        Assert.Same(before, manager.DeckImportInfo);
    }
}
