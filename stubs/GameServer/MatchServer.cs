/*
 * Stand-in for the game server and its match client: in-process, answering on another thread as a
 * network client does. A queued player is matched with a computer opponent, a sent challenge is
 * accepted by the friend, an accepted challenge creates the match; a cancel ends the pending
 * request so that no match is created. The local deck is the inventory deck the context names.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MatchLogic;
using Platform.Sdk.Models;
using RainierClientSDK.Inventory;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.Services.Query.Contexts;
using SharedSDKUtils;

namespace RainierClientSDK
{
    public enum MessageType
    {
        Operation,
        Selection,
    }

    public class MatchOperationResult
    {
        public string operation;
    }

    public class ActionModification
    {
        public string entityID;
    }

    public class PlayerSelection
    {
        public string prompt;
    }

    public class OpponentSelectionInfo
    {
        public int count;
    }

    public class MatchEntity
    {
        public string entityID;
        public bool isPlayer1;
    }

    public class MatchBoard
    {
        public List<MatchEntity> cards = new List<MatchEntity>();
    }

    public class PlayerInfo
    {
        public PlayerDetails details;
    }

    public class MatchCreated
    {
        public string matchId;
        public PlayerDetails[] players;
    }

    public class MatchInfo
    {
        public bool isPlayer1;
        public bool isUnityPlayer;
        public PlayerInfo myPlayerInfo;
        public PlayerInfo opPlayerInfo;
        internal readonly Dictionary<BoardPos, List<MatchEntity>> entities = new Dictionary<BoardPos, List<MatchEntity>>();

        public List<MatchEntity> GetMatchEntities(BoardPos pos) => entities[pos];
    }

    public static class MatchService
    {
        public static event Action<string, string, MessageType> messageSent;
        public static event Action<string, MatchCreated> receiveMatchCreated;
        public static event Action<string> receiveMatchEnded;
        public static event Action<string, string> receiveMatchError;
        public static event Action<string> receiveEmoteMessage;
        public static event Action<string, PlayerSelection> receivePlayerSelection;
        public static event Action<string, OpponentSelectionInfo> receiveOpponentSelection;
        public static event Action<string, MatchOperationResult, List<ActionModification>> receiveMatchOperationResult;
        public static event Action<string, MatchBoard> receiveChangeBoardState;
        public static event Action<string, object[]> receiveSaveStateString;
        public static event Action<string, string[]> receiveSaveOperationString;
        public static event Action<string, int[]> receiveUpdateCardCount;
        public static event Action<string, string> receiveMatchReadyUp;

        public static string _gameID;
        private static readonly ConcurrentDictionary<string, MatchInfo> matches = new ConcurrentDictionary<string, MatchInfo>();

        public static MatchInfo GetMatchInfo(string matchID) => matches.TryGetValue(matchID, out var info) ? info : null;

        /// <summary>
        /// Creates the match with both players' details, then asks the client to ready up.
        /// </summary>
        internal static void CreateMatch(PlayerDetails local, PlayerDetails opponent, bool localIsPlayer1)
        {
            var matchID = Guid.NewGuid().ToString("N");
            _gameID = "game-" + matchID;
            var players = localIsPlayer1 ? new[] { local, opponent } : new[] { opponent, local };
            var info = new MatchInfo
            {
                isPlayer1 = localIsPlayer1,
                myPlayerInfo = new PlayerInfo { details = local },
                opPlayerInfo = new PlayerInfo { details = opponent },
            };
            info.entities[BoardPos.LocalAvatar] = new List<MatchEntity> { new MatchEntity { entityID = matchID + "-avatar-1", isPlayer1 = true } };
            info.entities[BoardPos.OpponentAvatar] = new List<MatchEntity> { new MatchEntity { entityID = matchID + "-avatar-2", isPlayer1 = false } };
            matches[matchID] = info;
            Console.WriteLine($"[MatchService] match {matchID} created: {players[0].playerName} vs {players[1].playerName}");
            receiveMatchCreated?.Invoke(_gameID, new MatchCreated { matchId = matchID, players = players });
            receiveMatchReadyUp?.Invoke(_gameID, matchID);
        }
    }

    public static class MatchUserOperations
    {
        public static void MatchReadyUp(string matchID)
        {
            Console.WriteLine($"[MatchUserOperations] MatchReadyUp({matchID})");
        }
    }
}

namespace RainierClientSDK.source.Matchmaking
{
    public static class MatchMaker
    {
        /// <summary>
        /// How long the server takes to find an opponent or to hear back from a friend.
        /// </summary>
        public const int ResponseMilliseconds = 200;
        public const int DeckNotFoundCode = 40400;

        public static event Action<ErrorResponse> onDirectMatchTimeout;
        public static event Action<ErrorResponse> onCancelMatchmakeTimeout;
        public static event Action<ErrorResponse> onReceiveMatchCreatedTimeout;

        public static bool InMatchmaking { get; private set; }

        private static CancellationTokenSource pendingQueue = new CancellationTokenSource();
        private static readonly ConcurrentDictionary<string, CancellationTokenSource> pendingChallenges = new ConcurrentDictionary<string, CancellationTokenSource>();

        public static void EnterMatchmaking(MatchmakingContext context, Action<string> onSuccess, Action<ErrorResponse> onError)
        {
            Console.WriteLine($"[MatchMaker] EnterMatchmaking({context.gameplayType}, {context.gameMode}, deck {context.deckID}, card data {context.cardDataVersion})");
            pendingQueue = new CancellationTokenSource();
            var token = pendingQueue.Token;
            InMatchmaking = true;
            Answer(token, onSuccess, onError, context.deckID, new PlayerDetails { playerName = "Computer{cpu}", deckInfo = OpponentDeck("computer") }, true,
                () => InMatchmaking = false);
        }

        public static void SendDirectMatch(FriendDirectMatchContext context, SignedAccountId friend, Action<string> onSuccess, Action<ErrorResponse> onFailure)
        {
            Console.WriteLine($"[MatchMaker] SendDirectMatch({context.gameMode}, deck {context.deckID}, to {friend})");
            var pending = pendingChallenges[friend.accountId] = new CancellationTokenSource();
            Answer(pending.Token, onSuccess, onFailure, context.deckID, new PlayerDetails { playerName = friend.accountId, deckInfo = OpponentDeck(friend.accountId) }, true,
                () => pendingChallenges.TryRemove(friend.accountId, out _));
        }

        public static void AcceptDirectMatchInvitation(FriendDirectMatchContext context, SignedAccountId friend, Action<string> onSuccess, Action<ErrorResponse> onFailure, Action<ErrorResponse> onServiceError)
        {
            Console.WriteLine($"[MatchMaker] AcceptDirectMatchInvitation(deck {context.deckID}, from {friend})");
            Answer(CancellationToken.None, onSuccess, onFailure, context.deckID, new PlayerDetails { playerName = friend.accountId, deckInfo = OpponentDeck(friend.accountId) }, false, () => { });
        }

        public static void CancelDirectMatch(SignedAccountId friend)
        {
            Console.WriteLine($"[MatchMaker] CancelDirectMatch({friend})");
            if (friend != null && pendingChallenges.TryRemove(friend.accountId, out var pending))
            {
                pending.Cancel();
            }
        }

        public static void RequestCancelMatchmaking()
        {
            Console.WriteLine("[MatchMaker] RequestCancelMatchmaking()");
            pendingQueue.Cancel();
            InMatchmaking = false;
        }

        /// <summary>
        /// Acknowledges the request, then after the response time creates the match unless it was
        /// cancelled; a deck that the inventory does not hold is refused instead.
        /// </summary>
        private static void Answer(CancellationToken token, Action<string> onSuccess, Action<ErrorResponse> onError, string deckID,
            PlayerDetails opponent, bool localIsPlayer1, Action onDone)
        {
            Task.Run(async () =>
            {
                var deck = InventoryService.deck.GetCollection(ClientHandler.instance.accountID).FirstOrDefault(d => d.id == deckID || d.collectionID == deckID);
                if (deck == null)
                {
                    onDone();
                    onError(new ErrorResponse(DeckNotFoundCode, $"deck '{deckID}' is not in the collection"));
                    return;
                }
                onSuccess("accepted");
                await Task.Delay(ResponseMilliseconds);
                if (token.IsCancellationRequested)
                {
                    return;
                }
                onDone();
                var local = new PlayerDetails { playerName = ClientHandler.instance.accountID, deckInfo = deck };
                MatchService.CreateMatch(local, opponent, localIsPlayer1);
            });
        }

        private static DeckInfo OpponentDeck(string owner) => new DeckInfo { id = owner + "-deck", collectionID = owner + "-deck", sleeve = owner + "-sleeve" };
    }
}
