/*
 * The start: does the Unity player's part. It builds the scene's objects, runs frames until the
 * managers have loaded their documents, then, as the hub screen would, imports the deck file named
 * on the command line, exports it back to text, queues for a match with it and starts the match.
 */
using System;
using System.IO;
using System.Linq;
using LANNOLIX.Coroutines;
using MatchLogic;
using SharedLogicUtils.Config;
using SharedSDKUtils;
using UnityEngine;

/// <summary>
/// Exit codes: 0 when the match was started, 1 for a bad argument or documents that did not load, 2
/// for an invalid import, and 3 when no match was made.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        string deckText;
        try
        {
            // A missing argument throws IndexOutOfRangeException here, which is handled together
            // with the file errors below.
            deckText = File.ReadAllText(args[0]);
        }
        catch (Exception e) when (e is IndexOutOfRangeException || e is IOException || e is UnauthorizedAccessException)
        {
            Console.Error.WriteLine("usage: Example DECK_FILE (a readable deck text file)");
            return 1;
        }

        // The components exist before any frame runs, so each manager's instance lookup finds them
        // in the scene instead of creating another object.
        new GameObject("UnityMainThreadDispatcher").AddComponent<UnityMainThreadDispatcher>();
        new GameObject("CardDatabaseManager").AddComponent<CardDatabaseManager>();
        new GameObject("CardFiltersDataManager").AddComponent<CardFiltersDataManager>();
        new GameObject("DeckImportDataManager").AddComponent<DeckImportDataManager>();
        new GameObject("MatchManager").AddComponent<MatchManager>();
        NetworkMatchController.Initialize();

        // The card database list is set only after every listed database has been read, and the
        // filter states exist only once the runtime data has been built, so this waits for all
        // three documents.
        var loaded = EngineLoop.RunUntil(() => CardDatabaseManager.instance.cardDbConfigDocs != null
            && CardFiltersDataManager.instance.CardFilters?.optionStates != null
            && DeckImportDataManager.instance.DeckImportInfo != null);
        if (!loaded)
        {
            Console.Error.WriteLine("The configuration documents did not load.");
            return 1;
        }
        EngineLoop.RunFrames(2);
        foreach (ConfigManager.ConfigDocumentType type in Enum.GetValues(typeof(ConfigManager.ConfigDocumentType)))
        {
            // A type whose document was never fetched has no cached revision and prints an empty
            // revision.
            Console.WriteLine($"Loaded {type} revision {ConfigManager.GetRevisionFromCachedConfig(type)}");
        }
        Console.WriteLine("Card databases: " + string.Join(", ", CardDatabaseManager.instance.cardDbConfigDocs));
        Console.WriteLine("Card filters for GOMARAE: " + string.Join(", ", CardFiltersDataManager.instance.CardFilters.optionStates.Select(s => $"{s.Key}={s.Value}")));

        var import = DeckImportDataManager.instance.DeckImportInfo.TryImportDeck(deckText,
            () => new DeckInfo { id = "deck-1", collectionID = "deck-1", sleeve = "sleeve-blue" });
        Console.WriteLine($"Import: {import.deckImportState}");
        // invalidCards can be null, so an empty sequence is used in its place.
        foreach (var card in import.invalidCards ?? Enumerable.Empty<DeckImportData.ImportedCard>())
        {
            Console.WriteLine($"  {card.ImportLine} -> {card.GetCardImportState()}");
        }
        if (import.deckImportState != DeckImportData.ImportedDeckInfo.DeckImportState.VALID_IMPORTED)
        {
            return 2;
        }
        Console.WriteLine("Exported deck:");
        Console.Write(DeckImportDataManager.instance.DeckImportInfo.ExportDeckToText(import.deckInfo));

        HUBGameModeController.gameMode = GameMode.GOMARAE;
        HUBGameModeController.gameplayType = GameplayType.QuickMatch;
        // players stays null until the success callback assigns it, which is what the wait below
        // checks; the error callback only logs, so failed matchmaking ends in exit code 3.
        PlayerDetails[] players = null;
        NetworkMatchController.JoinMatchMaking(import.deckInfo, GameplayType.QuickMatch, GameMode.GOMARAE, "",
            details => players = details, new NetworkMatchController.MatchmakeErrorContext(),
            (context, error) => Console.WriteLine($"Matchmaking failed: {error}"));
        if (!EngineLoop.RunUntil(() => players != null))
        {
            Console.Error.WriteLine("No match was created.");
            return 3;
        }
        Console.WriteLine($"Match {NetworkMatchController.currentMatchID}: {string.Join(" vs ", players.Select(p => p.playerName))}");

        NetworkMatchController.StartVersusScene(players);
        EngineLoop.RunFrames(10);
        NetworkMatchController.StartMatch(false);
        EngineLoop.RunUntil(() => MatchManager.instance.startedMatch != null);
        EngineLoop.RunFrames(2);
        return 0;
    }
}
