/*
 * Deck-building limits per deck format.
 */
using System.Collections.Generic;

namespace Rainier.Deck.DeckValidation
{
    public static class DeckValidationUtils
    {
        private static readonly Dictionary<string, int> maxNamedCardCounts = new Dictionary<string, int>
        {
            { "standard", 4 },
        };

        /// <summary>
        /// The most copies of one named card that a deck of the format may hold.
        /// </summary>
        public static int GetMaxNamedCardCount(string format) => maxNamedCardCounts[format];
    }
}
