/*
 * Builds the scene once as the example does, and runs code with the console captured, so that
 * tests read what the stand-ins print.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using MatchLogic;
using RainierClientSDK.Inventory;
using SharedSDKUtils;
using UnityEngine;
using Xunit;

// The engine loop runs on one thread, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public static class Harness
{
    private static bool built;

    public static void EnsureScene()
    {
        if (built)
        {
            return;
        }
        built = true;
        new GameObject("UnityMainThreadDispatcher").AddComponent<UnityMainThreadDispatcher>();
        new GameObject("CardDatabaseManager").AddComponent<CardDatabaseManager>();
        new GameObject("CardFiltersDataManager").AddComponent<CardFiltersDataManager>();
        new GameObject("DeckImportDataManager").AddComponent<DeckImportDataManager>();
        new GameObject("MatchManager").AddComponent<MatchManager>();
        NetworkMatchController.Initialize();
        EngineLoop.RunUntil(() => CardDatabaseManager.instance.cardDbConfigDocs != null
            && CardFiltersDataManager.instance.CardFilters?.optionStates != null
            && DeckImportDataManager.instance.DeckImportInfo != null);
        HUBGameModeController.gameMode = GameMode.GOMARAE;
    }

    /// <summary>
    /// Runs the action, then frames until the printed text satisfies until (if given), then a few
    /// more frames; gives what was printed meanwhile.
    /// </summary>
    public static string Capture(Action action, Func<string, bool> until = null, int frames = 5)
    {
        EnsureScene();
        var writer = new StringWriter();
        var console = Console.Out;
        Console.SetOut(TextWriter.Synchronized(writer));
        try
        {
            action();
            if (until != null)
            {
                EngineLoop.RunUntil(() => until(writer.ToString()), 3000);
            }
            EngineLoop.RunFrames(frames);
        }
        finally
        {
            Console.SetOut(console);
        }
        return writer.ToString();
    }

    /// <summary>
    /// Raises a static event of a stand-in service, as its server would.
    /// </summary>
    public static void Raise(Type type, string eventName, params object[] args)
    {
        var handlers = (Delegate)type.GetField(eventName, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        handlers?.DynamicInvoke(args);
    }

    /// <summary>
    /// A deck held by the inventory and last played in GOMARAE.
    /// </summary>
    public static DeckInfo PlayedDeck(string id)
    {
        var deck = new DeckInfo { id = id, collectionID = id, sleeve = id + "-sleeve", cards = new Dictionary<string, int> { { "sky1_1", 4 } } };
        deck.SetLastPlayed(DateTime.UtcNow, GameMode.GOMARAE);
        InventoryService.deck.UpdateCollection(deck, null);
        return deck;
    }

    public static void EnsureMatch()
    {
        if (NetworkMatchController.currentMatch == null)
        {
            Capture(() => NetworkMatchController.JoinMatchMaking(PlayedDeck("deck-q"), GameplayType.QuickMatch, GameMode.GOMARAE, "",
                null, new NetworkMatchController.MatchmakeErrorContext(), null), s => s.Contains("MatchReadyUp"));
        }
    }

    /// <summary>
    /// Points the config server at a copy of the shipped documents, changed by edit, for the
    /// duration of action.
    /// </summary>
    public static void WithConfig(Action<string> edit, Action action)
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "config")))
        {
            File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
        }
        edit(dir);
        Environment.SetEnvironmentVariable("CONFIG_SERVER_DIR", dir);
        try
        {
            action();
        }
        finally
        {
            Environment.SetEnvironmentVariable("CONFIG_SERVER_DIR", null);
            Directory.Delete(dir, true);
        }
    }
}
