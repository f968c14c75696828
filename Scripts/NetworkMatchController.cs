/*
 * Runs online matchmaking and match setup as static state shared by the whole client, bridging
 * matchmaker and match-service callbacks to the Unity main thread. JoinMatchMaking,
 * ProposeDirectMatch and AcceptDirectMatch each record the gameplay type and mode and restart the
 * matchmaking stopwatch. The three entry points also gate on a card-database revision check, then
 * call MatchMaker and leave a handler in onMatchCreated. When the server reports a match,
 * OnMatchCreation fills currentMatch. Later match events are dropped unless their ID equals
 * currentMatchID, and the rest are queued onto the main thread through UnityMainThreadDispatcher.
 * Initialize must run before any of this so the handlers are subscribed, and StartVersusScene,
 * then StartMatch, load the scenes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using MatchLogic;
using Platform.Sdk.Models;
using RainierClientSDK;
using RainierClientSDK.Inventory;
using RainierClientSDK.source.Matchmaking;
using SharedLogicUtils.Config;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.Services.Query.Contexts;
using SharedSDKUtils;
using LANNOLIX.AssetBundleSystem;
using LANNOLIX.Commands;
using LANNOLIX.Coroutines;
using LANNOLIX.NewRelic;
using LANNOLIX.SceneManagement;
using LANNOLIX.Telemetry;
using LANNOLIX.UI;
using UnityEngine;

/// <summary>
/// This class is in charge of starting a match, talking to the server about board cards and such,
/// then starting VersusScreen and the Game itself.
/// </summary>
public static class NetworkMatchController
{
    /// <summary>
    /// Event names for New Relic insights sent through SendInsightsEvent; the three keys below are
    /// the attribute names attached to those events.
    /// </summary>
    private const string MatchMakeSuccessEvent = "MatchMakeSuccess";
    private const string MatchMakeErrorEvent = "MatchMakeError";
    private const string MatchMakeStartEvent = "MatchMakeStart";
    private const string MatchErrorEvent = "MatchError";
    private const string MatchStartSuccessEvent = "MatchStartSuccess";
    private const string VersusScreenStartSuccessEvent = "VersusScreenStartSuccess";
    private const string MatchModeEventKey = "matchmode";
    private const string MatchIDEventKey = "matchID";
    private const string MessageEventKey = "message";

    /// <summary>
    /// classes for holding the pending Match and current Match data
    /// </summary>
    
    public class MatchDetails
    {
        /// <summary>
        /// Indexed by seat: PreLoadCardSleeveBundles reads index 0 for player 1 and index 1 for
        /// player 2.
        /// </summary>
        public PlayerDetails[] players;
        /// <summary>
        /// currentMatchID returns this value, and every match-event handler compares incoming IDs
        /// against it.
        /// </summary>
        public string matchID = "";
        /// <summary>
        /// Overwritten by LoadMatchScene and LoadOfflineMatchScene from the current aspect ratio
        /// just before the match is handed to MatchManager.StartGame.
        /// </summary>
        public ScreenOrientation matchOrientation = ScreenOrientation.Portrait;
    }
    /// <summary>
    /// Whether the local account is currently in the matchmaking queue
    /// </summary>
    public static bool inMatchQueue => MatchMaker.InMatchmaking;

    /// <summary>
    /// Whether the player is connecting and/or currently engaged in a Match
    /// </summary>
    public static bool inGame => !string.IsNullOrEmpty(MatchService._gameID);

    /// <summary>
    /// The data of the current match
    /// </summary>
    public static MatchDetails currentMatch { get; private set; }

    /// <summary>
    /// The match info of the current match, null if not in a match
    /// </summary>
    public static MatchInfo currentMatchInfo => currentMatch != null ? MatchService.GetMatchInfo(currentMatch.matchID) : null;

    /// <summary>
    /// The current active match ID. empty if not in a match
    /// </summary>
    public static string currentMatchID => currentMatch != null ? currentMatch.matchID : "";

    /// <summary>
    /// Copied from MatchInfo in OnMatchCreation; it decides seat indexing in GetPlayerEntityID,
    /// CompareLocalPlayer and PreLoadCardSleeveBundles.
    /// </summary>
    public static bool isPlayer1 { get; private set; }

    /// <summary>
    /// Set by each join or direct-match call and left in place afterwards; telemetry,
    /// CancelMatchmaking and the timeout handlers read whatever the last attempt stored.
    /// </summary>
    public static GameplayType gameplayType = GameplayType.NotSet;
    public static GameMode gameMode = GameMode.NotSet;
    public static string lobbyCode = "";
    
    /// <summary>
    /// Set only by JoinMatchMaking; the direct-match paths use their own local deck and never touch
    /// it.
    /// </summary>
    private static DeckInfo activeDeck;

    /// <summary>
    /// Replaced after each request is sent, and invoked on the main thread from OnMatchCreation
    /// with the match's players.
    /// </summary>
    private static OnMatchCreated onMatchCreated;
    /// <summary>
    /// Error callback and context captured from JoinMatchMaking; the queue error callback in
    /// SendEnterMatchmaking hands them back together.
    /// </summary>
    private static Action<MatchmakeErrorContext, ErrorResponse> onJoinError;
    private static MatchmakeErrorContext errorContext;

    /// <summary>
    /// Friend of the pending challenge, kept so CancelMatchmaking can cancel that invite; cleared
    /// when a proposal fails.
    /// </summary>
    private static SignedAccountId directMatchOpponent = null;

    /// <summary>
    /// Result that OnMatchCancelled reports, so each caller assigns it right before calling
    /// OnMatchCancelled.
    /// </summary>
    private static MatchmakingResult matchMakingResult = MatchmakingResult.NotSet;

    /// <summary>
    /// Filled from the two decks' sleeve fields in PreLoadCardSleeveBundles.
    /// </summary>
    public static string playerCardBackName;
    public static string opponentCardBackName;
    /// <summary>
    /// Overwritten by StartVersusScene and by the direct-match creation handlers.
    /// </summary>
    public static PlayerDetails[] playerDetails;

    /// <summary>
    /// Null until InitializeMatchMakingStopWatch first runs; SendMatchmakingEndTelemetry
    /// dereferences it, so that method must have run before any end telemetry is sent.
    /// </summary>
    private static Stopwatch matchMakingTimeStopwatch;

    /// <summary>
    /// Receives the players array of the newly created match.
    /// </summary>
    public delegate void OnMatchCreated(PlayerDetails[] playerDetails);

    /// <summary>
    /// Each name is written verbatim into the matchmaking_result telemetry field via ToString, so
    /// renaming a member changes the reported value.
    /// </summary>
    private enum MatchmakingResult {
        NotSet = 0,
        MatchFound,
        PlayerCancelled,
        ServiceError,
        DirectMatchTimeout,
        MatchmakingOverlayCancelledByTimeout,
        DirectMatchmakingOverlayCancelledByTimeout,
        NoActiveDeck,
        RequeuedByTimeout
    }
    /// <summary>
    /// Carried through to error callbacks; the timeout handlers pass a default instance, whose
    /// action is null.
    /// </summary>
    public struct MatchmakeErrorContext 
    {
        public Action OnOutfitErrorAction;
    }
    /// <summary>
    /// Each call adds another subscription to every event, so calling it twice makes handlers run
    /// twice; Clear removes the same set.
    /// </summary>
    public static void Initialize()
    {
        currentMatch = null;
        isPlayer1 = false;

        MatchService.messageSent += OnMessageSent;
        MatchService.receiveMatchCreated += OnMatchCreation;
        MatchService.receiveMatchEnded += OnMatchEnded;
        MatchService.receiveMatchError += OnMatchError;
        MatchService.receiveEmoteMessage += OnReceiveEmote;
        MatchService.receivePlayerSelection += OnPlayerSelection;
        MatchService.receiveOpponentSelection += OnOpponentSelection;
        MatchService.receiveMatchOperationResult += OnMatchOperationResult;
        MatchService.receiveChangeBoardState += OnChangeBoardState;
        MatchService.receiveSaveStateString += OnSaveStateString;
        MatchService.receiveSaveOperationString += OnSaveOperationString;
        MatchService.receiveUpdateCardCount += OnUpdateCardCount;
        MatchService.receiveMatchReadyUp += OnReceiveMatchReadyUp;
        MatchErrorController.Initialize();
        MatchMaker.onDirectMatchTimeout += OnDirectMatchTimeout;
        MatchMaker.onCancelMatchmakeTimeout += OnCancelMatchmakeTimeout;
        MatchMaker.onReceiveMatchCreatedTimeout += OnReceiveMatchCreatedTimeout;
    }

    /// <summary>
    /// Unsubscribes the handlers added by Initialize but leaves currentMatch, isPlayer1 and the
    /// stored settings as they are.
    /// </summary>
    public static void Clear()
    {
        MatchService.messageSent -= OnMessageSent;
        MatchService.receiveMatchCreated -= OnMatchCreation;
        MatchService.receiveMatchEnded -= OnMatchEnded;
        MatchService.receiveMatchError -= OnMatchError;
        MatchService.receiveEmoteMessage -= OnReceiveEmote;
        MatchService.receivePlayerSelection -= OnPlayerSelection;
        MatchService.receiveOpponentSelection -= OnOpponentSelection;
        MatchService.receiveMatchOperationResult -= OnMatchOperationResult;
        MatchService.receiveChangeBoardState -= OnChangeBoardState;
        MatchService.receiveSaveStateString -= OnSaveStateString;
        MatchService.receiveSaveOperationString -= OnSaveOperationString;
        MatchService.receiveUpdateCardCount -= OnUpdateCardCount;
        MatchService.receiveMatchReadyUp -= OnReceiveMatchReadyUp;
        
        MatchMaker.onDirectMatchTimeout -= OnDirectMatchTimeout;
        MatchMaker.onCancelMatchmakeTimeout -= OnCancelMatchmakeTimeout;
        MatchMaker.onReceiveMatchCreatedTimeout -= OnReceiveMatchCreatedTimeout;
    }

    /// <summary>
    /// Creates the stopwatch on first use and restarts it on later attempts, so elapsed time always
    /// counts from the latest attempt.
    /// </summary>
    public static void InitializeMatchMakingStopWatch()
    {
        if (matchMakingTimeStopwatch == null)
        {
            matchMakingTimeStopwatch = Stopwatch.StartNew();
        }
        else
        {
            matchMakingTimeStopwatch.Restart();
        }
    }
    /// <summary>
    /// Stores all settings in static fields before anything asynchronous runs, so a second call
    /// before the first finishes overwrites the first call's deck, mode and callbacks.
    /// </summary>
    public static void JoinMatchMaking(
        DeckInfo selectedDeck,
        GameplayType joinGameplayType,
        GameMode joinGameMode,
        string joinLobbyCode,

        OnMatchCreated _onMatchCreated,
        MatchmakeErrorContext errorContext,
        Action<MatchmakeErrorContext, ErrorResponse> _onJoinError)
    {
        InitializeMatchMakingStopWatch();
        gameplayType = joinGameplayType;
        gameMode = joinGameMode;
        lobbyCode = joinLobbyCode;

        onJoinError = _onJoinError;
        NetworkMatchController.errorContext = errorContext;
        activeDeck = selectedDeck;

        // A forced debug error runs the normal failure path (error callback, overlay close, end
        // telemetry) without contacting the server.
        if (MatchErrorController.IsForcingDebugError())
        {
            onMatchCreated = null;
            onJoinError?.Invoke(NetworkMatchController.errorContext, MatchErrorController.debugErrorResponse);
            matchMakingResult = MatchmakingResult.ServiceError;
            OnMatchCancelled(MatchErrorController.debugErrorResponse);
            return;
        }

        // The cached revision is sent as cardDataVersion so the server sees which card database
        // this client holds.
        string revision = ConfigManager.GetRevisionFromCachedConfig(ConfigManager.ConfigDocumentType.card_databases_manifest);
        // With no deck selected, deckID and sets become null, and a missing outfit becomes an
        // empty string.
        var context = new MatchmakingContext
        {
            gameplayType = gameplayType,
            gameMode = gameMode,
            deckID = activeDeck?.id,
            sets = activeDeck?.GetSetIDs(),
            cardDatabaseConfigs = ManagerSingleton<CardDatabaseManager>.instance.cardDbConfigDocs.ToList(),
            outfitID = InventoryService.currentOutfit?.collectionID ?? "",
            lobbyCode = lobbyCode,
            currentSeason = RainierClientSDK.source.SeasonRank.SeasonRank.seasonIndex,
            
            //this is the card database deck version
            cardDataVersion = revision,
        };

        // Runs on the shared coroutine host because this class is static and cannot start
        // coroutines itself.
        AnywhereCoroutine.Instance.StartCoroutine(SendEnterMatchmaking(context, _onMatchCreated));
    }
    /// <summary>
    /// Polls the revision task once per frame rather than blocking, then sends the queue request
    /// only if the local card data is current.
    /// </summary>
    public static IEnumerator SendEnterMatchmaking(MatchmakingContext context, OnMatchCreated _onMatchCreated)
    {
        var fetchNewCardDatabasesTask = ConfigManager.IsNewerRevisionAvailable(ConfigManager.ConfigDocumentType.card_databases_manifest);
        while (!fetchNewCardDatabasesTask.IsCompleted)
        {
            yield return null;
        }

        // A failed check blocks queueing just like a newer revision does; the || short-circuit
        // keeps Result from being read on a faulted task.
        if (fetchNewCardDatabasesTask.IsFaulted || fetchNewCardDatabasesTask.Result)
        {
            MatchErrorController.OpenCardDataMismatchPopup();
            yield break;
        }

        // Start telemetry is sent only after the version check passes, so a blocked attempt leaves
        // no start event.
        SendMatchmakingStartTelemetry();

        // in general we should try to update when we queue for a match
        if (activeDeck != null)
        {
            // Records this deck as last played; OnInventoryServiceError discards any failure so
            // the queue request still goes out.
            activeDeck.SetLastPlayed(DateTime.UtcNow, HUBGameModeController.gameMode);
            InventoryService.deck.UpdateCollection(activeDeck, OnInventoryServiceError);
        }

        // Overlay and callback work from these callbacks is routed through the main-thread
        // dispatcher because it touches Unity objects.
        MatchMaker.EnterMatchmaking(
             context, 
             message => 
             {
                 UnityMainThreadDispatcher.Instance().Enqueue(ManagerSingleton<OverlayManager>.instance.matchmakingOverlay.OnJoinGame);
             }, 
             errorResponse =>
             {
                 UnityMainThreadDispatcher.Instance()?.Enqueue(() => { onJoinError?.Invoke(errorContext, errorResponse); });
                 UnityMainThreadDispatcher.Instance()?.Enqueue(() => { SendMatchMakeErrorInsight(HUBGameModeController.gameplayType.ToString(), errorResponse.ToString()); });
                 // The error callback reports PlayerCancelled as the matchmaking result before
                 // OnMatchCancelled sends it.
                 matchMakingResult = MatchmakingResult.PlayerCancelled;
                 OnMatchCancelled(errorResponse);
             }
         );
        // Clearing first drops any handler from an earlier attempt, so only this attempt's
        // callback runs on match creation.
        onMatchCreated = null;
        onMatchCreated += _onMatchCreated;
    }
    
    /// <summary>
    /// Sends a friend challenge in this order: card-data check, stopwatch restart, active-deck
    /// lookup, debug-error check, then the request. Failures before the request go to onFailure
    /// without contacting the server.
    /// </summary>
    public static IEnumerator ProposeDirectMatch(
        GameMode proposedMode,
        SignedAccountId friend,
        Action onSuccess,
        Action<ErrorResponse> onFailure) {
        var fetchNewCardDatabasesTask = ConfigManager.IsNewerRevisionAvailable(ConfigManager.ConfigDocumentType.card_databases_manifest);
        while (!fetchNewCardDatabasesTask.IsCompleted)
        {
            yield return null;
        }

        if (fetchNewCardDatabasesTask.IsFaulted || fetchNewCardDatabasesTask.Result)
        {
            MatchErrorController.OpenCardDataMismatchPopup();
            yield break;
        }

        InitializeMatchMakingStopWatch();

        // fetch the active deck for this game mode
        if (!DeckValidationManager.TryGetActiveDeck(proposedMode, out var deckInfo))
        {
            SendMatchmakingEndTelemetry(MatchmakingResult.NoActiveDeck);
            // The error response is built locally and passed to onFailure; no server call has been
            // made at this point.
            onFailure?.Invoke(new ErrorResponse(42060, "no active deck"));
            yield break;
        }

        // Set before the debug-error check, so telemetry from that path already reports the Direct
        // queue type.
        gameplayType = GameplayType.Direct;
        gameMode = proposedMode;

        if (MatchErrorController.IsForcingDebugError())
        {
            onMatchCreated = null;
            directMatchOpponent = null;
            matchMakingResult = MatchmakingResult.ServiceError;
            OnMatchCancelled(MatchErrorController.debugErrorResponse);
            onFailure?.Invoke(MatchErrorController.debugErrorResponse);
            yield break;
        }

        string revision = ConfigManager.GetRevisionFromCachedConfig(
            ConfigManager.ConfigDocumentType.card_databases_manifest);
        
        // Recorded before sending so CancelMatchmaking, which branches on gameplayType == Direct,
        // can cancel this invitation.
        directMatchOpponent = friend;
        var context = new FriendDirectMatchContext
        {
            gameMode = proposedMode,
            deckID = deckInfo.collectionID,
            sets = deckInfo.GetSetIDs(),
            cardDatabaseConfigs = ManagerSingleton<CardDatabaseManager>.instance.cardDbConfigDocs.ToList(),
            outfitID = InventoryService.currentOutfit?.id ?? "",

            //this is the card database deck version
            cardDataVersion = revision,
        };

        MatchMaker.SendDirectMatch(
            context,
            directMatchOpponent,
            message =>
            {
                UnityMainThreadDispatcher.Instance().Enqueue(ManagerSingleton<OverlayManager>.instance.matchmakingOverlay.OnJoinGame);
                UnityMainThreadDispatcher.Instance().Enqueue(() => onSuccess?.Invoke());
            },
            message =>
            {
                // Failure clears the opponent and reports PlayerCancelled before queuing onFailure
                // and the error insight.
                directMatchOpponent = null;
                matchMakingResult = MatchmakingResult.PlayerCancelled;
                OnMatchCancelled(message);

                UnityMainThreadDispatcher.Instance()?.Enqueue(() => onFailure?.Invoke(message));
                UnityMainThreadDispatcher.Instance()?
                    .Enqueue(() =>
                        SendMatchMakeErrorInsight(HUBGameModeController.gameplayType.ToString(), message.ToString()));
            }
        );

        // Direct matches handle creation here by storing the players and opening the versus scene;
        // queued matches use the caller's handler instead.
        onMatchCreated = null;
        onMatchCreated += details =>
        {
            playerDetails = details;
            StartVersusScene(playerDetails);
        };
    }

    /// <summary>
    /// Mirrors ProposeDirectMatch, except the context carries no game mode and the matchmaker takes
    /// two failure callbacks: the first reports PlayerCancelled and the second ServiceError.
    /// </summary>
    public static IEnumerator AcceptDirectMatch(
        GameMode proposedMode,
        SignedAccountId friend,
        Action onSuccess,
        Action<ErrorResponse> onFailure)
    {
        var fetchNewCardDatabasesTask = ConfigManager.IsNewerRevisionAvailable(ConfigManager.ConfigDocumentType.card_databases_manifest);
        while (!fetchNewCardDatabasesTask.IsCompleted)
        {
            yield return null;
        }

        if (fetchNewCardDatabasesTask.IsFaulted || fetchNewCardDatabasesTask.Result)
        {
            MatchErrorController.OpenCardDataMismatchPopup();
            yield break;
        }

        InitializeMatchMakingStopWatch();

        if (!DeckValidationManager.TryGetActiveDeck(proposedMode, out var deckInfo))
        {
            SendMatchmakingEndTelemetry(MatchmakingResult.NoActiveDeck);
            onFailure?.Invoke(new ErrorResponse(42060, "no active deck"));
            yield break;
        }

        gameplayType = GameplayType.Direct;
        gameMode = proposedMode;

        if (MatchErrorController.IsForcingDebugError())
        {
            onMatchCreated = null;
            matchMakingResult = MatchmakingResult.ServiceError;
            OnMatchCancelled(MatchErrorController.debugErrorResponse);
            onFailure?.Invoke(MatchErrorController.debugErrorResponse);
            yield break;
        }
        
        // Stored only after every local check passes, so early exits leave the previous opponent
        // value untouched.
        directMatchOpponent = friend;
        string revision = ConfigManager.GetRevisionFromCachedConfig(
            ConfigManager.ConfigDocumentType.card_databases_manifest);
        var context = new FriendDirectMatchContext
        {
            deckID = deckInfo.collectionID,
            sets = deckInfo.GetSetIDs(),
            cardDatabaseConfigs = ManagerSingleton<CardDatabaseManager>.instance.cardDbConfigDocs.ToList(),
            outfitID = InventoryService.currentOutfit?.id ?? "",

            //this is the card database deck version
            cardDataVersion = revision,
        };

        MatchMaker.AcceptDirectMatchInvitation(
            context,
            friend, 
            message =>
            {
                UnityMainThreadDispatcher.Instance().Enqueue(ManagerSingleton<OverlayManager>.instance.matchmakingOverlay.OnJoinGame);
                UnityMainThreadDispatcher.Instance().Enqueue(() => onSuccess?.Invoke());
            },
            message =>
            {
                matchMakingResult = MatchmakingResult.PlayerCancelled;
                OnMatchCancelled(message);
                
                UnityMainThreadDispatcher.Instance()?.Enqueue(() => onFailure?.Invoke(message));
            },
            response =>
            {
                matchMakingResult = MatchmakingResult.ServiceError;
                OnMatchCancelled(response);

                UnityMainThreadDispatcher.Instance()?.Enqueue(() => onFailure?.Invoke(response));
            }
        );

        onMatchCreated = null;
        onMatchCreated += details =>
        {
            playerDetails = details;
            StartVersusScene(playerDetails);
        };
    }

    /// <summary>
    /// Runs directly on the calling thread with no dispatcher: it reports DirectMatchTimeout,
    /// closes the overlay, and passes the error on with an empty context.
    /// </summary>
    private static void OnDirectMatchTimeout(ErrorResponse errorResponse)
    {
        SendMatchmakingEndTelemetry(MatchmakingResult.DirectMatchTimeout);
        ManagerSingleton<OverlayManager>.instance.CloseOverlay(ManagerSingleton<OverlayManager>.instance.matchmakingOverlay);
        MatchErrorController.HandleMatchmakeError(new MatchmakeErrorContext(), errorResponse);
    }

    /// <summary>
    /// Chooses the cancel call from the last stored gameplayType, so it cancels whichever kind of
    /// request was made most recently.
    /// </summary>
    public static void CancelMatchmaking()
    {
        if (gameplayType == GameplayType.Direct)//Cancel Direct
        {
            MatchMaker.CancelDirectMatch(directMatchOpponent);
        }
        else //cancel quickmatch or ranked
        {
            MatchMaker.RequestCancelMatchmaking();
        }
    }

    /// <summary>
    /// Reads matchMakingResult rather than taking it as a parameter, so callers must set that field
    /// first.
    /// </summary>
    private static void OnMatchCancelled(ErrorResponse message)
    {
        UnityMainThreadDispatcher.Instance()?.Enqueue(() => ManagerSingleton<OverlayManager>.instance.CloseOverlay(ManagerSingleton<OverlayManager>.instance.matchmakingOverlay));
        SendMatchmakingEndTelemetry(matchMakingResult);
    }

    /// <summary>
    /// Sends end telemetry at once, then closes the overlay on the main thread; with a null error
    /// it only closes the overlay.
    /// </summary>
    private static void OnCancelMatchmakeTimeout(ErrorResponse errorResponse = null)
    {
        if (gameplayType == GameplayType.Direct)
        {
            SendMatchmakingEndTelemetry(MatchmakingResult.DirectMatchmakingOverlayCancelledByTimeout);
        }
        else 
        {
            SendMatchmakingEndTelemetry(MatchmakingResult.MatchmakingOverlayCancelledByTimeout);
        }
        UnityMainThreadDispatcher.Instance()?.Enqueue(() =>
        {
            ManagerSingleton<OverlayManager>.instance.CloseOverlay(ManagerSingleton<OverlayManager>.instance.matchmakingOverlay);
            if (errorResponse != null) 
            {
                MatchErrorController.HandleMatchmakeError(new MatchmakeErrorContext(), errorResponse);
            }
        });
    }

    /// <summary>
    /// Direct matches end the attempt and close the overlay. Other queues report RequeuedByTimeout,
    /// restart the stopwatch, send a fresh start event and tell the overlay to requeue.
    /// </summary>
    private static void OnReceiveMatchCreatedTimeout(ErrorResponse errorResponse = null)
    {
        if (gameplayType == GameplayType.Direct)
        {
            UnityMainThreadDispatcher.Instance()?.Enqueue(() =>
            {
                SendMatchmakingEndTelemetry(MatchmakingResult.DirectMatchmakingOverlayCancelledByTimeout);
                ManagerSingleton<OverlayManager>.instance.CloseOverlay(ManagerSingleton<OverlayManager>.instance.matchmakingOverlay);
                if (errorResponse != null)
                {
                    MatchErrorController.HandleMatchmakeError(new MatchmakeErrorContext(), errorResponse);
                }
            });
        }
        else 
        {
            UnityMainThreadDispatcher.Instance()?.Enqueue(() =>
            {
                if (errorResponse != null)
                {
                    SendMatchMakeErrorInsight(gameplayType.ToString(), errorResponse.ToString());
                }
                SendMatchmakingEndTelemetry(MatchmakingResult.RequeuedByTimeout);
                InitializeMatchMakingStopWatch();
                SendMatchmakingStartTelemetry();
                ManagerSingleton<OverlayManager>.instance.matchmakingOverlay.OnRequeue();
            });
        }
    }

    /// <summary>
    /// Captures the stored mode and queue type at send time, so it must follow the assignments in
    /// the join methods.
    /// </summary>
    private static void SendMatchmakingStartTelemetry() 
    {
        Dictionary<string, object> eventData = new Dictionary<string, object>
        {
            { "player_id", ClientHandler.instance.accountID },
            { "deck_legality", gameMode.ToString() },
            { "queue_type", gameplayType.ToString() }
        };
        SendTelemetry("matchmaking-start", Verbosity.Standard, eventData);
    }

    /// <summary>
    /// Stops the stopwatch and formats seconds with up to two decimals: 83.456 s becomes "83.46"
    /// and 12 s becomes "12". match_id is "none" only while currentMatch is null, and only
    /// Initialize clears it here.
    /// </summary>
    private static void SendMatchmakingEndTelemetry(MatchmakingResult matchMakingResult)
    {
        Dictionary<string, object> eventData = new Dictionary<string, object>();

        matchMakingTimeStopwatch.Stop();
        var stopwatchTime = matchMakingTimeStopwatch.Elapsed;

        eventData["player_id"] = ClientHandler.instance.accountID;
        eventData["match_id"] = currentMatch?.matchID ?? "none";
        eventData["queue_type"] = gameplayType.ToString();
        eventData["deck_legality"] = gameMode.ToString();
        eventData["time_elapsed_in_seconds"] = stopwatchTime.TotalSeconds.ToString("0.##", CultureInfo.InvariantCulture);
        eventData["matchmaking_result"] = matchMakingResult.ToString();

        SendTelemetry("matchmaking-end", Verbosity.Standard, eventData);
    }

    /// <summary>
    /// Builds the event on the calling thread and sends it from the main thread, so callbacks from
    /// any thread can use it.
    /// </summary>
    private static void SendTelemetry(string eventName, Verbosity verbosity, Dictionary<string, object> data)
    {
        var eventToSend = new CustomEvent(eventName, verbosity, data);
        UnityMainThreadDispatcher.Instance().Enqueue(() => { ManagerSingleton<TelemetryManagerWrapper>.instance.manager.Send(eventToSend); });
    }

    /// <summary>
    /// Fills currentMatch synchronously, so events that follow already pass the match-ID filter.
    /// Main-thread work then runs in queue order: sleeve preload, the stored creation handler, then
    /// the overlay's MatchCreated.
    /// </summary>
    private static void OnMatchCreation(string matchID, MatchCreated matchCreated)
    {
        currentMatch = new MatchDetails()
        {
            matchID = matchCreated.matchId,
            players = matchCreated.players,
        };
        // currentMatchInfo looks up MatchService by the new ID, so MatchService must already hold
        // info for this match.
        isPlayer1 = currentMatchInfo.isPlayer1;
        currentMatchInfo.isUnityPlayer = true;

        // Queued before the creation handler so the sleeve bundles start loading before any scene
        // change.
        UnityMainThreadDispatcher.Instance().Enqueue(PreLoadCardSleeveBundles);

        //This must put lowest in the main thread because moving scenes will destroy coroutines
        if (onMatchCreated != null)
            UnityMainThreadDispatcher.Instance().Enqueue(() => onMatchCreated(currentMatch.players));

        //Close the Matchmaking overlay
        UnityMainThreadDispatcher.Instance().Enqueue(ManagerSingleton<OverlayManager>.instance.matchmakingOverlay.MatchCreated);
        // Sent synchronously with MatchFound, so elapsed time covers queueing up to match
        // creation.
        SendMatchmakingEndTelemetry(MatchmakingResult.MatchFound);
    }

    /// <summary>
    /// Answers ready-up only for the current match and calls straight through, with no main-thread
    /// hop.
    /// </summary>
    private static void OnReceiveMatchReadyUp(string gameID, string matchID)
    {
        if (currentMatchID.Equals(matchID)){
            MatchUserOperations.MatchReadyUp(matchID);
        }
    }

    /// <summary>
    /// Every match-ID handler below follows this pattern: events whose ID differs from
    /// currentMatchID are dropped, and matching ones are queued for the main thread. With no match,
    /// currentMatchID is "", so only an empty ID would pass.
    /// </summary>
    private static void OnMatchOperationResult(string matchID, MatchOperationResult operationResult, List<ActionModification> actionModifications)
    {
        if (currentMatchID.Equals(matchID))
        {
            UnityMainThreadDispatcher.Instance().Enqueue(() => MatchNetworkParser.QueueNetworkOperation(operationResult, actionModifications));
        }
    }

    /// <summary>
    /// Hands the full board state to MatchNetworkParser on the main thread.
    /// </summary>
    private static void OnChangeBoardState(string matchID, MatchBoard boardState)
    {
        if (currentMatchID.Equals(matchID))
        {
            UnityMainThreadDispatcher.Instance().Enqueue(() => MatchNetworkParser.ParseBoard(boardState));
        }
    }

    /// <summary>
    /// Forwards saved state data to the TestSetBoardState singleton for the current match only.
    /// </summary>
    private static void OnSaveStateString(string matchID, object[] info)
    {
        if (currentMatchID.Equals(matchID))
        {
            UnityMainThreadDispatcher.Instance().Enqueue(() => ManagerSingleton<TestSetBoardState>.instance.SetState(info));
        }
    }

    /// <summary>
    /// Forwards saved operation strings to the OperationSaver singleton for the current match only.
    /// </summary>
    private static void OnSaveOperationString(string matchID, string[] info)
    {
        if (currentMatchID.Equals(matchID))
        {
            UnityMainThreadDispatcher.Instance().Enqueue(() => ManagerSingleton<OperationSaver>.instance.SetOperation(info));
        }
    }

    /// <summary>
    /// Passes the per-deck card counts to MatchNetworkParser on the main thread.
    /// </summary>
    private static void OnUpdateCardCount(string matchID, int[] deckCounts)
    {
        if (currentMatchID.Equals(matchID))
        {
            UnityMainThreadDispatcher.Instance().Enqueue(() => MatchNetworkParser.UpdateCardCount(deckCounts));
        }
    }
    
    /// <summary>
    /// Passes a request for local player input to the parser.
    /// </summary>
    private static void OnPlayerSelection(string matchID, PlayerSelection playerSelection)
    {
        if (currentMatchID.Equals(matchID))
        {
            UnityMainThreadDispatcher.Instance().Enqueue(() => MatchNetworkParser.OnInputRequested(playerSelection));
        }
    }

    /// <summary>
    /// Passes the opponent's pending selection settings to the parser.
    /// </summary>
    private static void OnOpponentSelection(string matchID, OpponentSelectionInfo variableSelectionSettings)
    {
        if (currentMatchID.Equals(matchID))
        {
            UnityMainThreadDispatcher.Instance().Enqueue(() => MatchNetworkParser.OnOpponentInputRequested(variableSelectionSettings));
        }
    }

    /// <summary>
    /// Null arguments are replaced with empty strings. The insight is tagged with currentMatchID
    /// rather than the incoming ID, and ServiceError telemetry is sent at once.
    /// </summary>
    private static void OnMatchError(string matchID, string error)
    {
        matchID = matchID ?? "";
        error = error ?? "";

        UnityMainThreadDispatcher.Instance()?.Enqueue(() => SendMatchErrorInsight(error, currentMatchID));
        SendMatchmakingEndTelemetry(MatchmakingResult.ServiceError);
    }

    /// <summary>
    /// Queues the event and then triggers sending of the post queue, so each insight is flushed as
    /// it is raised.
    /// </summary>
    private static void SendInsightsEvent(IInsightsEvent insightsEvent)
    {
        ManagerSingleton<NewRelicManager>.instance.api.AddToPostQueue(insightsEvent);
        ManagerSingleton<NewRelicManager>.instance.api.SendPostQueueYield();
    }

    private static void SendMatchErrorInsight(string error, string matchID)
    {
        SendInsightsEvent(
            InsightsEvent.GetSESEvent(MatchErrorEvent)
                .Add(MessageEventKey, error)
                .Add(MatchIDEventKey, matchID)
        );
    }

    private static void SendVersusScreenStartSuccessInsight(GameplayType gameplayType, string matchID)
    {
        SendInsightsEvent(
            InsightsEvent.GetSESEvent(VersusScreenStartSuccessEvent)
                .Add(MatchModeEventKey, gameplayType.ToString())
                .Add(MatchIDEventKey, matchID)
        );
    }

    private static void SendMatchStartSuccessInsight(GameplayType gameplayType, string matchID)
    {
        SendInsightsEvent(
            InsightsEvent.GetSESEvent(MatchStartSuccessEvent)
                .Add(MatchModeEventKey, gameplayType.ToString())
                .Add(MatchIDEventKey, matchID)
        );
    }

    /// <summary>
    /// Used by the queue error callback and the requeue timeout; it carries no match ID.
    /// </summary>
    public static void SendMatchMakeErrorInsight(string mode, string error)
    {
        SendInsightsEvent(
            InsightsEvent.GetSESEvent(MatchMakeErrorEvent)
                .Add(MessageEventKey, error)
                .Add(MatchModeEventKey, mode)
        );
    }
    
    /// <summary>
    /// Uses the same MatchMakeError event name as SendMatchMakeErrorInsight and differs only by
    /// adding the current match ID.
    /// </summary>
    public static void SendMatchFailedErrorInsight(string mode, string error)
    {
        SendInsightsEvent(
            InsightsEvent.GetSESEvent(MatchMakeErrorEvent)
                .Add(MessageEventKey, error)
                .Add(MatchModeEventKey, mode)
                .Add(MatchIDEventKey, currentMatchID)
        );
    }

    /// <summary>
    /// Tags the success with currentMatchID, which is "" if no match has been created yet.
    /// </summary>
    public static void SendMatchMakeSuccessInsight(string mode)
    {
        SendInsightsEvent(
            InsightsEvent.GetSESEvent(MatchMakeSuccessEvent)
                .Add(MatchModeEventKey, mode)
                .Add(MatchIDEventKey, currentMatchID)
        );
    }

    public static void SendMatchMakeStartInsight(string mode)
    {
        SendInsightsEvent(
            InsightsEvent.GetSESEvent(MatchMakeStartEvent)
                .Add(MatchModeEventKey, mode)
        );
    }

    /// <summary>
    /// Emotes carry no match ID, so they are played without any match filtering.
    /// </summary>
    private static void OnReceiveEmote(string emoteName)
    {
        UnityMainThreadDispatcher.Instance().Enqueue(
            () => ManagerSingleton<AvatarManager>.instance.PlayEmote(emoteName)
        );
    }

    private static void OnMatchEnded(string obj)
    {
    }

    /// <summary>
    /// Reports outgoing messages for the current match to the parser on the main thread.
    /// </summary>
    private static void OnMessageSent(string matchID, string messageString, MessageType messageType)
    {
        if (currentMatchID.Equals(matchID))
        {
            UnityMainThreadDispatcher.Instance().Enqueue(() =>  MatchNetworkParser.MessageSent(messageString, messageType));
        }
    }

    /// <summary>
    /// Two seat flags pick the avatar: for LOCAL, player 1 reads LocalAvatar and player 2 reads
    /// OpponentAvatar; any other ID, UNKNOWN included, takes the swapped mapping. Each case returns
    /// the first entity at that position and needs an active match.
    /// </summary>
    public static string GetPlayerEntityID(PlayerID playerType)
    {
        if (playerType != PlayerID.LOCAL)
        {
            return !isPlayer1 ? currentMatchInfo.GetMatchEntities(BoardPos.LocalAvatar)[0].entityID : currentMatchInfo.GetMatchEntities(BoardPos.OpponentAvatar)[0].entityID;
        }

        return isPlayer1 ? currentMatchInfo.GetMatchEntities(BoardPos.LocalAvatar)[0].entityID : currentMatchInfo.GetMatchEntities(BoardPos.OpponentAvatar)[0].entityID;
    }

    /// <summary>
    /// True exactly when both flags are equal: isPlayer1 true with checkPlayer1 true gives true,
    /// and true with false gives false.
    /// </summary>
    public static bool CompareLocalPlayer(bool checkPlayer1)
    {
        return (isPlayer1 && checkPlayer1) || (!isPlayer1 && !checkPlayer1) ;
    }
    
    public static PlayerID GetPlayerIdFromIsPlayer1(bool isPlayer1)
    {
        return CompareLocalPlayer(isPlayer1) ? PlayerID.LOCAL : PlayerID.OPPONENT;
    }
    /// <summary>
    /// Returns UNKNOWN when no card exists for the entity; otherwise the card's seat flag decides
    /// local or opponent.
    /// </summary>
    public static PlayerID GetPlayerIdFromEntity(string entityId)
    {
        var card = CardInfo.Get(entityId);
        return card == null ? PlayerID.UNKNOWN : GetPlayerIdFromIsPlayer1(card.isPlayer1);
    }
    
    
#region SceneManagement
    // The next few functions deal with loading scenes
    
    public static void StartVersusScene(PlayerDetails[] details)
    {
        // Stored so the versus scene can read both players' details after it loads.
        playerDetails = details;
        AnywhereCoroutine.Instance.StartCoroutine(LoadVersusScene());
    }

    /// <summary>
    /// Pauses avatar cameras and sets battle-intro lighting and audio before loading the versus
    /// group additively, so existing scenes stay loaded. It waits one extra frame after the load
    /// before switching to full-body view and resuming cameras.
    /// </summary>
    private static IEnumerator LoadVersusScene()
    {
        ManagerSingleton<AvatarManager>.instance.PauseAvatarCameras();
        ManagerSingleton<AvatarManager>.instance.ParentAvatars();
        ManagerSingleton<RainierAudio>.instance.SetAmbientEvolveParamTimer(RainierAudioParam.EvolveOrTimerParam.Neither);
        ManagerSingleton<RainierAudio>.instance.SetParamEvolveTimerToAmbient();
        ManagerSingleton<AvatarManager>.instance.LoadLighting(false, AvatarLighting.BattleIntro);
        ManagerSingleton<AvatarManager>.instance.LoadLighting(true, AvatarLighting.BattleIntro);

        // The landscape variant is chosen from the aspect ratio now; LoadMatchScene later
        // recomputes the same choice when unloading.
        yield return SceneLoad.Instance.LoadSceneAdditiveAsync(GameManager.IsLandscapeAspectRatio() ? "VersusScreenGroup_L" : "VersusScreenGroup");
        yield return null;
        ManagerSingleton<AvatarManager>.instance.SetAvatarViewMode(AvatarCameraViewMode.FullBody);
        ManagerSingleton<AvatarManager>.instance.ResumeAvatarCameras(false);
        UnityMainThreadDispatcher.Instance()?.Enqueue(() =>
        {
            SendVersusScreenStartSuccessInsight(gameplayType, currentMatchID);
        });
    }

    /// <summary>
    /// Pass true to load the Match scene inside the fade; pass false to only unload the versus
    /// group.
    /// </summary>
    public static void StartMatch(bool instant)
    {
        AnywhereCoroutine.Instance.StartCoroutine(LoadMatchScene(instant));
    }

    /// <summary>
    /// Both branches run inside a fade transition, then wait for it to finish before
    /// MatchManager.StartGame. currentMatch must be set before this runs, because orientation is
    /// written into it.
    /// </summary>
    private static IEnumerator LoadMatchScene(bool instant)
    {
        ManagerSingleton<AvatarManager>.instance.PauseAvatarCameras();
        ManagerSingleton<AvatarManager>.instance.ParentAvatars();
        ManagerSingleton<AvatarManager>.instance.LoadLighting(false, AvatarLighting.Match);
        ManagerSingleton<AvatarManager>.instance.LoadLighting(true, AvatarLighting.Match);
        ManagerSingleton<AvatarManager>.instance.SetAvatarViewMode(AvatarCameraViewMode.Head);
        ManagerSingleton<RainierAudio>.instance.SetAmbientEvolveParamTimer(RainierAudioParam.EvolveOrTimerParam.Neither);
        ManagerSingleton<RainierAudio>.instance.SetParamEvolveTimerToAmbient();

        bool isLandscape = GameManager.IsLandscapeAspectRatio();
        currentMatch.matchOrientation = isLandscape ? ScreenOrientation.LandscapeLeft : ScreenOrientation.Portrait;

        if (instant)
        {
            
            // The instant path replaces scenes with a non-additive load, then resumes avatar
            // cameras once that load completes.
            ManagerSingleton<TransitionManager>.instance.PerformTransitionAction(TransitionType.FadeInOut, LoadMatchSceneAndResumeAvatars(isLandscape));
        }
        else
        {
            // Unloads the versus group using the current aspect ratio, so the name matches what
            // LoadVersusScene loaded only while the ratio is unchanged.
            ManagerSingleton<TransitionManager>.instance.PerformTransitionAction
            (
                TransitionType.FadeInOut, 
                SceneLoad.Instance.UnloadSceneAsync(isLandscape ? "VersusScreenGroup_L" : "VersusScreenGroup")
            );

            // Uses Unity's background loading priority setting for asynchronous loads.
            Application.backgroundLoadingPriority = ThreadPriority.Normal;
        }

        // StartGame must wait until the transition, and the scene operation it runs, has finished.
        while (ManagerSingleton<TransitionManager>.instance.InTransition())
        {
            yield return null;
        }
        
        MonoSingleton<MatchManager>.instance.StartGame(currentMatch);
                
        UnityMainThreadDispatcher.Instance()?.Enqueue(() =>
        {
            // The success insight is queued only after StartGame has been called.
            SendMatchStartSuccessInsight(gameplayType, currentMatchID);
        });
    }

    /// <summary>
    /// Resumes cameras only after the Match scene load yields completion, so they do not run during
    /// the load.
    /// </summary>
    private static IEnumerator LoadMatchSceneAndResumeAvatars(bool isLandscape)
    {
        yield return SceneLoad.Instance.LoadSceneAsync(isLandscape ? "Match_Landscape" : "Match");
        ManagerSingleton<AvatarManager>.instance.ResumeAvatarCameras(true);
    }

    public static void StartOfflineMatch()
    {
        AnywhereCoroutine.Instance.StartCoroutine(LoadOfflineMatchScene());
    }
    /// <summary>
    /// Works like the instant online path but also drives music: battle music starts now and
    /// switches to versus music after five seconds. It needs a non-null currentMatch.
    /// </summary>
    private static IEnumerator LoadOfflineMatchScene()
    {
        ManagerSingleton<AvatarManager>.instance.PauseAvatarCameras();
        ManagerSingleton<AvatarManager>.instance.ParentAvatars();
        ManagerSingleton<AvatarManager>.instance.LoadLighting(true, AvatarLighting.Match);
        ManagerSingleton<AvatarManager>.instance.SetAvatarViewMode(AvatarCameraViewMode.Head);
        ManagerSingleton<AvatarManager>.instance.ResumeAvatarCameras(true);

        bool isLandscape = GameManager.IsLandscapeAspectRatio();
        currentMatch.matchOrientation = isLandscape ? ScreenOrientation.LandscapeLeft : ScreenOrientation.Portrait;
        
        GlobalAudioCollection.instance.SetMusicState(GlobalAudioCollection.MusicState.ToBattleFromFrontEnd);
        AnywhereCoroutine.Instance.YieldForSeconds(5f).ThenExecute(Command.Obtain(() =>
            GlobalAudioCollection.instance.SetMusicState(GlobalAudioCollection.MusicState.VersusMusic)));

        ManagerSingleton<TransitionManager>.instance.PerformTransitionAction(
            TransitionType.FadeInOut, 
            SceneLoad.Instance.LoadSceneAsync(isLandscape ? "Match_Landscape" : "Match"));

        while (ManagerSingleton<TransitionManager>.instance.InTransition())
        {
            yield return null;
        }

        MonoSingleton<MatchManager>.instance.StartGame(currentMatch);
    }

    /// <summary>
    /// Keeps the text before the first '{', so "Red{123}" becomes "Red" and a name with no brace is
    /// returned whole. With a match, IDs other than LOCAL and OPPONENT give "Unknown"; without one,
    /// any non-LOCAL ID gives the opponent placeholder.
    /// </summary>
    public static string GetPlayerName(PlayerID pid)
    {
        if (currentMatchInfo != null)
        {
            if (pid == PlayerID.LOCAL)
            {
                return currentMatchInfo.myPlayerInfo.details.playerName.Split('{')[0];
            }
            else if (pid == PlayerID.OPPONENT)
            {
                return currentMatchInfo.opPlayerInfo.details.playerName.Split('{')[0];
            }
        }
        else
        {
            if (pid == PlayerID.LOCAL)
            {
                return "(NO MATCH)Player";
            }
            else
            {
                return "(NO MATCH)Opponent";
            }
        }

        return "Unknown";
    }
    
    /// <summary>
    /// Any ID other than LOCAL returns the opponent's info, and a null currentMatchInfo throws, so
    /// this needs an active match.
    /// </summary>
    public static PlayerInfo GetPlayerInfo(PlayerID id) => id != PlayerID.LOCAL ? currentMatchInfo.opPlayerInfo : currentMatchInfo.myPlayerInfo;
#endregion

    /// <summary>
    /// Picks each side's deck by seat, with index 0 for player 1, and starts two sleeve preloads
    /// with keepAlive set so the bundles stay loaded. The true and false arguments mark the local
    /// and opponent sleeve.
    /// </summary>
    private static void PreLoadCardSleeveBundles()
    {
        DeckInfo playerDeckInfo = currentMatch.players[isPlayer1 ? 0 : 1].deckInfo;
        DeckInfo opponentDeckInfo = currentMatch.players[isPlayer1 ? 1 : 0].deckInfo;

        playerCardBackName = playerDeckInfo.sleeve;
        opponentCardBackName = opponentDeckInfo.sleeve;

        AssetBundleManager.LoadParams playerPreWarmParams = new AssetBundleManager.LoadParams
        {
            bundleName = playerCardBackName,
            keepAlive = true,
            bundleKey = "Sleeve"
        };

        AssetBundleManager.LoadParams opponentPreWarmParams = new AssetBundleManager.LoadParams
        {
            bundleName = opponentCardBackName,
            keepAlive = true,
            bundleKey = "Sleeve"
        };

        AnywhereCoroutine.Instance.StartCoroutine(ManagerSingleton<ResourceManager>.instance.PreloadSleeves(playerPreWarmParams, true));
        AnywhereCoroutine.Instance.StartCoroutine(ManagerSingleton<ResourceManager>.instance.PreloadSleeves(opponentPreWarmParams, false));
    }

    /// <summary>
    /// Deliberately empty so a failed last-played deck update cannot stop the matchmaking request.
    /// </summary>
    private static void OnInventoryServiceError(ErrorResponse response)
    {
        // do nothing, dont fail flow
    }
}
