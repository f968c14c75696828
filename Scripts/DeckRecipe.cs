/*
 * A deck's card list alone: card id to copies.
 */
using System.Collections.Generic;

namespace SharedLogicUtils.source.DataTypes
{
    public class DeckRecipe
    {
        public Dictionary<string, int> cards = new Dictionary<string, int>();
    }
}
