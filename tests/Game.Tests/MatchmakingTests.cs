using System.Collections.Generic;
using System.IO;
using LANNOLIX.Coroutines;
using MatchLogic;
using Platform.Sdk.Models;
using RainierClientSDK;
using RainierClientSDK.Inventory;
using RainierClientSDK.source.Matchmaking;
using SharedLogicUtils.DataTypes;
using Xunit;

public class MatchmakingTests
{
    private static readonly NetworkMatchController.MatchmakeErrorContext NoContext = new NetworkMatchController.MatchmakeErrorContext();

    /// <summary>
    /// Queues a four-card deck for a GOMARAE quick match, running frames until the ready-up or a
    /// popup is printed, and returns the captured text.
    /// </summary>
    private static string Join(string deckId, NetworkMatchController.OnMatchCreated onCreated = null)
    {
        var deck = new SharedSDKUtils.DeckInfo { id = deckId, collectionID = deckId, sleeve = "blue", cards = new Dictionary<string, int> { { "sky1_1", 4 } } };
        return Harness.Capture(() => NetworkMatchController.JoinMatchMaking(deck, GameplayType.QuickMatch, GameMode.GOMARAE, "", onCreated, NoContext, null),
            s => s.Contains("MatchReadyUp") || s.Contains("Popup"));
    }

    [Fact]
    public void QueueingCreatesAMatchWithBothPlayers()
    {
        PlayerDetails[] players = null;
        var output = Join("deck-join", p => players = p);

        Assert.Contains("[Telemetry] matchmaking-start", output);
        Assert.Contains("matchmaking_result=MatchFound", output);
        // Both sleeves are preloaded and kept alive: the local player's from the deck and the
        // computer opponent's.
        Assert.Contains("PreloadSleeves(Sleeve/blue, keepAlive True, local True)", output);
        Assert.Contains("PreloadSleeves(Sleeve/computer-sleeve, keepAlive True, local False)", output);
        Assert.Equal(2, players.Length);
        // The player who queued is player 1, and the match keeps the same players the callback
        // got.
        Assert.True(NetworkMatchController.isPlayer1);
        Assert.Equal(players, NetworkMatchController.currentMatch.players);
        // Joining records the deck's last play in GOMARAE in the inventory collection of this
        // account.
        Assert.Contains(InventoryService.deck.GetCollection(ClientHandler.instance.accountID), d => d.id == "deck-join" && d.lastPlayed.ContainsKey(GameMode.GOMARAE));

        Assert.Equal(ClientHandler.instance.accountID, NetworkMatchController.GetPlayerName(PlayerID.LOCAL));
        Assert.Equal("Computer", NetworkMatchController.GetPlayerName(PlayerID.OPPONENT));
        // A PlayerID with no player gives the name Unknown.
        Assert.Equal("Unknown", NetworkMatchController.GetPlayerName(PlayerID.UNKNOWN));
        Assert.Equal("blue", NetworkMatchController.GetPlayerInfo(PlayerID.LOCAL).details.deckInfo.sleeve);
        // Entity ids end in -avatar-1 for the local player and -avatar-2 for the opponent, as the
        // local player is player 1.
        Assert.EndsWith("-avatar-1", NetworkMatchController.GetPlayerEntityID(PlayerID.LOCAL));
        Assert.EndsWith("-avatar-2", NetworkMatchController.GetPlayerEntityID(PlayerID.OPPONENT));
    }

    [Fact]
    public void NewerCardDataOnTheServerOpensThePopupInsteadOfQueueing()
    {
        string output = null;
        Harness.WithConfig(dir =>
        {
            var manifest = Path.Combine(dir, "cardDatabasesManifest.json");
            // Raising the manifest revision on the server makes the local card data outdated, so
            // joining stops at the popup and never enters matchmaking.
            File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("\"revision\": \"1\"", "\"revision\": \"2\""));
        }, () => output = Join("deck-stale"));
        Assert.Contains("OpenCardDataMismatchPopup", output);
        Assert.DoesNotContain("EnterMatchmaking", output);
    }

    [Fact]
    public void DirectMatchesReachTheVersusSceneOrFailWithoutADeck()
    {
        // The deck last played in GOMARAE is the one the challenge sends, as the printed
        // SendDirectMatch line shows.
        Harness.PlayedDeck("deck-direct");
        var friend = new SignedAccountId { accountId = "friend-1" };
        var proposed = Harness.Capture(() => AnywhereCoroutine.Instance.StartCoroutine(
            NetworkMatchController.ProposeDirectMatch(GameMode.GOMARAE, friend, null, null)), s => s.Contains("VersusScreenStartSuccess"));
        Assert.Contains("SendDirectMatch(GOMARAE, deck deck-direct, to friend-1)", proposed);
        Assert.Contains("VersusScreenStartSuccess matchmode=Direct", proposed);
        Assert.True(NetworkMatchController.isPlayer1);

        // A player who wears no outfit can still accept.
        var outfit = InventoryService.currentOutfit;
        InventoryService.currentOutfit = null;
        var accepted = Harness.Capture(() => AnywhereCoroutine.Instance.StartCoroutine(
            NetworkMatchController.AcceptDirectMatch(GameMode.GOMARAE, friend, null, null)), s => s.Contains("VersusScreenStartSuccess"));
        InventoryService.currentOutfit = outfit;
        Assert.Contains("VersusScreenStartSuccess", accepted);
        // The accepting side is not player 1, so a false isPlayer1 maps to the local player.
        Assert.False(NetworkMatchController.isPlayer1);
        Assert.Equal(PlayerID.LOCAL, NetworkMatchController.GetPlayerIdFromIsPlayer1(false));

        ErrorResponse failure = null;
        Harness.Capture(() => AnywhereCoroutine.Instance.StartCoroutine(
            NetworkMatchController.AcceptDirectMatch(GameMode.NotSet, friend, null, e => failure = e)), s => s.Contains("NoActiveDeck"));
        Assert.Equal("42060: no active deck", failure.ToString());
    }

    [Fact]
    public void CancelEndsThePendingQueueOrChallenge()
    {
        // A match is needed first because cancelling must leave currentMatchID unchanged.
        Harness.EnsureMatch();
        var matchID = NetworkMatchController.currentMatchID;
        var deck = Harness.PlayedDeck("deck-cancel");
        Harness.Capture(() => NetworkMatchController.JoinMatchMaking(deck, GameplayType.QuickMatch, GameMode.GOMARAE, "", null, NoContext, null),
            s => s.Contains("EnterMatchmaking"));
        // 300 frames give the cancel time to finish; afterwards matchmaking is off and no match
        // was created.
        var queue = Harness.Capture(NetworkMatchController.CancelMatchmaking, frames: 300);
        Assert.Contains("RequestCancelMatchmaking()", queue);
        Assert.False(MatchMaker.InMatchmaking);

        Harness.Capture(() => AnywhereCoroutine.Instance.StartCoroutine(NetworkMatchController.ProposeDirectMatch(GameMode.GOMARAE,
            new SignedAccountId { accountId = "friend-2" }, null, null)), s => s.Contains("SendDirectMatch"));
        // A pending challenge is cancelled by friend id rather than through the queue.
        var challenge = Harness.Capture(NetworkMatchController.CancelMatchmaking, frames: 300);
        Assert.Contains("CancelDirectMatch(friend-2)", challenge);
        Assert.DoesNotContain("created", queue + challenge);
        Assert.Equal(matchID, NetworkMatchController.currentMatchID);
    }

    [Fact]
    public void TimeoutsEndTheAttemptOrRequeue()
    {
        Harness.EnsureMatch();
        var error = new ErrorResponse(408, "timed out");
        // Each timeout event is raised by reflection, as the server would raise it.
        var direct = Harness.Capture(() => Harness.Raise(typeof(MatchMaker), "onDirectMatchTimeout", error));
        Assert.Contains("matchmaking_result=DirectMatchTimeout", direct);
        Assert.Contains("CloseOverlay", direct);
        Assert.Contains("HandleMatchmakeError(408: timed out)", direct);

        // The cancel timeout is raised while the gameplay type is QuickMatch.
        NetworkMatchController.gameplayType = GameplayType.QuickMatch;
        var cancel = Harness.Capture(() => Harness.Raise(typeof(MatchMaker), "onCancelMatchmakeTimeout", error));
        Assert.Contains("matchmaking_result=MatchmakingOverlayCancelledByTimeout", cancel);
        Assert.Contains("HandleMatchmakeError(408: timed out)", cancel);

        // A match-created timeout queues again, logging a fresh matchmaking-start.
        var requeue = Harness.Capture(() => Harness.Raise(typeof(MatchMaker), "onReceiveMatchCreatedTimeout", error));
        Assert.Contains("matchmaking_result=RequeuedByTimeout", requeue);
        Assert.Contains("[Telemetry] matchmaking-start", requeue);
        Assert.Contains("OnRequeue()", requeue);
    }

    [Fact]
    public void OnlyEventsOfTheCurrentMatchAreHandled()
    {
        Harness.EnsureMatch();
        var output = Harness.Capture(() =>
        {
            // Each event is raised once for another match id and once for the current one; only
            // the current one may reach the handlers.
            foreach (var id in new[] { "other-match", NetworkMatchController.currentMatchID })
            {
                // The board carries one card, so the handled event logs ParseBoard(1 cards).
                Harness.Raise(typeof(MatchService), "receiveChangeBoardState", id, new MatchBoard { cards = { new MatchEntity { entityID = id + "-card" } } });
                Harness.Raise(typeof(MatchService), "receiveSaveStateString", id, new object[] { id });
                Harness.Raise(typeof(MatchService), "receiveSaveOperationString", id, new[] { id });
                Harness.Raise(typeof(MatchService), "receiveMatchReadyUp", "game", id);
            }
            // Emotes carry no match id and are handled as they come.
            Harness.Raise(typeof(MatchService), "receiveEmoteMessage", "wave");
        });
        var current = NetworkMatchController.currentMatchID;
        Assert.DoesNotContain("other-match", output);
        Assert.Contains("ParseBoard(1 cards)", output);
        Assert.Contains($"SetState({current})", output);
        Assert.Contains($"SetOperation({current})", output);
        Assert.Contains($"MatchReadyUp({current})", output);
        Assert.Contains("PlayEmote(wave)", output);
    }

    [Fact]
    public void PublicInsightsAreSent()
    {
        var output = Harness.Capture(() => NetworkMatchController.SendMatchMakeStartInsight("QuickMatch"));
        Assert.Contains("[Insights] MatchMakeStart matchmode=QuickMatch", output);
    }
}
