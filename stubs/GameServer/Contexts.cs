/*
 * Stand-in for the game server's client SDK: the account, the inventory and the request contexts
 * the client sends. Nothing here reaches a server; see MatchServer.cs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MatchLogic;
using SharedLogicUtils.DataTypes;
using SharedSDKUtils;

namespace Platform.Sdk.Models
{
    public class SignedAccountId
    {
        public string accountId;
        public string signature;

        public override string ToString() => accountId;
    }
}

namespace SharedLogicUtils.source.Services.Query.Contexts
{
    public class MatchmakingContext
    {
        public GameplayType gameplayType;
        public GameMode gameMode;
        public string deckID;
        public List<string> sets;
        public List<string> cardDatabaseConfigs;
        public string outfitID;
        public string lobbyCode;
        public int currentSeason;
        public string cardDataVersion;
    }

    public class FriendDirectMatchContext
    {
        public GameMode gameMode;
        public string deckID;
        public List<string> sets;
        public List<string> cardDatabaseConfigs;
        public string outfitID;
        public string cardDataVersion;
    }
}

namespace RainierClientSDK
{
    /// <summary>
    /// The signed-in account; sign-in itself is not part of this stand-in, so the account is the
    /// machine user's.
    /// </summary>
    public class ClientHandler
    {
        public static readonly ClientHandler instance = new ClientHandler();
        public string accountID = Environment.UserName;
    }
}

namespace RainierClientSDK.source.SeasonRank
{
    public static class SeasonRank
    {
        public static int seasonIndex = 1;
    }
}

namespace RainierClientSDK.Inventory
{
    public class Outfit
    {
        public string id;
        public string collectionID;
    }

    /// <summary>
    /// Keeps the decks sent with UpdateCollection, per account.
    /// </summary>
    public class DeckCollectionService
    {
        private readonly Dictionary<string, Dictionary<string, DeckInfo>> decksByAccount = new Dictionary<string, Dictionary<string, DeckInfo>>();

        public void UpdateCollection(DeckInfo deck, Action<ErrorResponse> onError)
        {
            lock (decksByAccount)
            {
                var account = ClientHandler.instance.accountID;
                if (!decksByAccount.TryGetValue(account, out var decks))
                {
                    decksByAccount[account] = decks = new Dictionary<string, DeckInfo>();
                }
                decks[deck.id] = deck;
            }
            Console.WriteLine($"[InventoryService] UpdateCollection(deck {deck.id})");
        }

        public List<DeckInfo> GetCollection(string accountID)
        {
            lock (decksByAccount)
            {
                return decksByAccount.TryGetValue(accountID, out var decks) ? decks.Values.ToList() : new List<DeckInfo>();
            }
        }
    }

    public static class InventoryService
    {
        public static Outfit currentOutfit = new Outfit { id = "outfit-default", collectionID = "outfit-default" };
        public static readonly DeckCollectionService deck = new DeckCollectionService();
    }
}
