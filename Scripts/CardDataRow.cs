/*
 * One card of a card database document.
 */
using System;

namespace CardDatabase.DataAccess
{
    public enum CardCategory
    {
        Pokemon,
        Trainer,
        Energy,
    }

    [Serializable]
    public class CardDataRow
    {
        public string CardID;
        public string EnglishCardName;
        public string CardSetID;
        public bool IsParallelHolo;
        /// <summary>
        /// A CardCategory name.
        /// </summary>
        public string CardType;
        /// <summary>
        /// "Basic" or "Special" for energy cards.
        /// </summary>
        public string EnergyType;

        public CardCategory GetCardCategory() => Enum.Parse<CardCategory>(CardType);

        public bool IsSpecialEnergy() => GetCardCategory() == CardCategory.Energy && EnergyType == "Special";
    }
}
