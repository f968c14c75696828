/*
 * Finds the deck that the player plays in a game mode: of the decks in the player's inventory, the
 * one last played in that mode.
 */
using System.Linq;
using MatchLogic;
using RainierClientSDK;
using RainierClientSDK.Inventory;
using SharedSDKUtils;

public static class DeckValidationManager
{
    public static bool TryGetActiveDeck(GameMode mode, out DeckInfo deckInfo)
    {
        deckInfo = InventoryService.deck.GetCollection(ClientHandler.instance.accountID)
            .Where(d => d.lastPlayed.ContainsKey(mode))
            .OrderByDescending(d => d.lastPlayed[mode])
            .FirstOrDefault();
        return deckInfo != null;
    }
}
