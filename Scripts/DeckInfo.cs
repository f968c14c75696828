/*
 * A player's deck: its ids, the copies of each card, its sleeve, and when it was last played in
 * each game mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MatchLogic;

namespace SharedSDKUtils
{
    public class DeckInfo
    {
        public string id;
        public string collectionID;
        public Dictionary<string, int> cards = new Dictionary<string, int>();
        public string sleeve;
        public Dictionary<GameMode, DateTime> lastPlayed = new Dictionary<GameMode, DateTime>();

        /// <summary>
        /// The distinct set ids of the deck's cards that the card database holds.
        /// </summary>
        public List<string> GetSetIDs()
        {
            return cards.Keys
                .Select(cardId => CardDatabaseManager.instance.TryGetCardFromDatabase(cardId)?.CardSetID)
                .Where(setId => setId != null)
                .Distinct()
                .ToList();
        }

        public void SetLastPlayed(DateTime time, GameMode mode)
        {
            lastPlayed[mode] = time;
        }
    }
}
