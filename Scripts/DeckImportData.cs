/*
 * Holds deck-import rules deserialized from configuration: a card limit, regular expressions that
 * recognise card lines, and tables that map set codes and energy indices to internal card ids.
 * TryImportDeck keeps only the pasted lines that match the line pattern and wraps each one in an
 * ImportedCard. It validates every card against the card database and checks the total against the
 * limit, and only then asks the caller for a DeckInfo to fill. Export goes the other way: each id
 * and quantity pair becomes an ExportedCard, and the cards are grouped by category under localized
 * headers. The mappings, the id pattern and both builders are static and shared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using CardDatabase.DataAccess;
using MatchLogic;
using Newtonsoft.Json;
using SharedLogicUtils.source.DataTypes;
using SharedSDKUtils;
using LANNOLIX.Localization;
using UnityEngine;

[Serializable]
public class DeckImportData
{
    /// <summary>
    /// Upper bound on the summed quantities of all imported lines; going over it gives
    /// TOO_MANY_CARDS.
    /// </summary>
    [JsonProperty] private int numCardsLimit;
    /// <summary>
    /// Lines that fail this filter are dropped without being reported as invalid.
    /// </summary>
    [JsonProperty] private string cardLinePattern;
    /// <summary>
    /// Tried first on each kept line, and it must define the quantity, setId, cardNumber and
    /// optional phFlag groups that ImportedCard reads.
    /// </summary>
    [JsonProperty] private string nonBasicEnergyCapturePattern;
    /// <summary>
    /// Tried only when the non-basic pattern fails, and it must supply the quantity and energyIndex
    /// groups.
    /// </summary>
    [JsonProperty] private string energyCapturePattern;

    /// <summary>
    /// Keys are set codes as written in deck text and values are internal set ids; import looks up
    /// by key, while export searches the values ignoring case.
    /// </summary>
    [JsonProperty] private static Dictionary<string, string> setIdMappings;
    /// <summary>
    /// Maps a captured energyIndex straight to a complete internal card id.
    /// </summary>
    [JsonProperty] private static Dictionary<string, string> energyNameMappings;

    /// <summary>
    /// Applied to internal ids on export and must define the setId and cardNum groups.
    /// </summary>
    [JsonProperty] private static string internalCardIDCapture;
    [JsonIgnore] private static readonly StringBuilder cardIDBuilder = new StringBuilder();
    [JsonIgnore] private static readonly StringBuilder exportTextBuilder = new StringBuilder();

    /// <summary>
    /// States are checked in this order and the first failure is returned: NO_CARDS, INVALID_CARDS,
    /// TOO_MANY_CARDS; createDeckCallback runs only when all of them pass.
    /// </summary>
    public ImportedDeckInfo TryImportDeck(string importText, Func<DeckInfo> createDeckCallback)
    {
        if (createDeckCallback == null)
        {
            throw new InvalidOperationException("Invalid call to TryImportDeck because parameter 'createDeckCallback' is null");
        }

        // Splitting on both characters with RemoveEmptyEntries handles CRLF text without producing
        // empty lines.
        var cardLines = importText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Where(e => Regex.Match(e, cardLinePattern).Success);

        var validImportData = new List<ImportedCard>();
        foreach (var cardLine in cardLines)
        {
            var nonBasicEnergyMatch = Regex.Match(cardLine, nonBasicEnergyCapturePattern);
            // The non-basic pattern wins, so a line matching both patterns is never treated as
            // basic energy.
            if (nonBasicEnergyMatch.Success)
            {
                validImportData.Add(new ImportedCard(nonBasicEnergyMatch, false));
                continue;
            }

            // A line that passed the filter but matches neither capture pattern is silently
            // skipped.
            var energyMatch = Regex.Match(cardLine, energyCapturePattern);
            if (energyMatch.Success)
            {
                validImportData.Add(new ImportedCard(energyMatch, true));
            }
        }

        if (validImportData.Count == 0)
        {
            return new ImportedDeckInfo { deckImportState = ImportedDeckInfo.DeckImportState.NO_CARDS };
        }

        //gather cards validation failures
        var invalidCards = validImportData.Where(e => e.GetCardImportState() != CardImportState.VALID_CARD).ToList();
        // Every card is validated, not just up to the first failure, so the caller gets the full
        // list of bad lines.
        if (invalidCards.Count > 0)
        {
            return new ImportedDeckInfo
            {
                deckImportState = ImportedDeckInfo.DeckImportState.INVALID_CARDS,
                deckInfo = null,
                invalidCards = invalidCards
            };
        }

        //gather import deck data 
        if (validImportData.Sum(e => e.Quantity()) > numCardsLimit)
        {
            // Quantities are summed before duplicates are merged, so lines of 3 and 2 copies of
            // one card count 5 toward the limit.
            return new ImportedDeckInfo { deckImportState = ImportedDeckInfo.DeckImportState.TOO_MANY_CARDS };
        }

        // The caller supplies the deck shell, and any cards it already held are replaced by a new
        // dictionary.
        var myDeckInfo = createDeckCallback.Invoke();
        myDeckInfo.cards = new Dictionary<string, int>();
        foreach (var validCard in validImportData)
        {
            var rainierCardID = validCard.RainierCardID();

            // Lines that resolve to the same id are merged, so 2 copies and then 1 copy give one
            // entry of 3.
            if (!myDeckInfo.cards.ContainsKey(rainierCardID))
            {
                myDeckInfo.cards.Add(rainierCardID, validCard.Quantity());
            }
            else
            {
                myDeckInfo.cards[rainierCardID] += validCard.Quantity();
            }
        }

        return new ImportedDeckInfo
        {
            deckImportState = ImportedDeckInfo.DeckImportState.VALID_IMPORTED,
            deckInfo = myDeckInfo,
            invalidCards = null
        };
    }

    public string ExportDeckToText(DeckRecipe deckRecipe)
    {
        return ExportCardsToText(deckRecipe.cards);
    }

    public string ExportDeckToText(DeckInfo deckInfo)
    {
        return ExportCardsToText(deckInfo.cards);
    }

    /// <summary>
    /// Each header string is used as a format with the count as argument. Category headers count
    /// distinct entries while the total sums copies, so one entry of 4 copies shows 1 under its
    /// header and 4 in the total.
    /// </summary>
    private string ExportCardsToText(Dictionary<string, int> cards)
    {
        // The static builder is cleared first so the result holds only this deck.
        exportTextBuilder.Clear();

        var receivedCards = cards.Select(e => new ExportedCard(e));
        var exportCategoryCards = new Dictionary<CardCategory, List<ExportedCard>>();

        foreach (var e in receivedCards)
        {
            // Ids missing from the database are left out of both the listing and the total.
            if (e.dbCard == null)
            {
                continue;
            }
            
            var category = e.dbCard.GetCardCategory();
            if (exportCategoryCards.ContainsKey(category))
            {
                exportCategoryCards[category].Add(e);
            }
            else
            {
                exportCategoryCards.Add(category, new List<ExportedCard> { e });
            }
        }

        var pokemonHeader = LocalizationManager.Instance.GetString("ui_deck_export_pokemon");
        var trainerHeader = LocalizationManager.Instance.GetString("ui_deck_export_trainer");
        var energyHeader = LocalizationManager.Instance.GetString("ui_deck_export_energy");
        var totalCardsHeader = LocalizationManager.Instance.GetString("ui_deck_export_total_cards");

        // A category with no cards leaves its list null, so its header shows 0 and PrintCardsList
        // returns early.
        exportCategoryCards.TryGetValue(CardCategory.Pokemon, out var pokemonCards);
        exportCategoryCards.TryGetValue(CardCategory.Trainer, out var trainerCards);
        exportCategoryCards.TryGetValue(CardCategory.Energy, out var energyCards);

        exportTextBuilder.AppendFormat(pokemonHeader, pokemonCards?.Count ?? 0).Append('\n');
        PrintCardsList(pokemonCards, exportTextBuilder);
        exportTextBuilder.Append('\n').AppendFormat(trainerHeader, trainerCards?.Count ?? 0).Append('\n');
        PrintCardsList(trainerCards, exportTextBuilder);
        exportTextBuilder.Append('\n').AppendFormat(energyHeader, energyCards?.Count ?? 0).Append('\n');
        PrintCardsList(energyCards, exportTextBuilder);
        // The total sums every grouped category, including any beyond the three printed.
        exportTextBuilder.Append('\n').AppendFormat(totalCardsHeader, exportCategoryCards.Sum(e => e.Value.Sum(c => c.quantity))).Append('\n');

        return exportTextBuilder.ToString();
    }

    /// <summary>
    /// Each line is the quantity, English name, set code and card number, with " PH" added for
    /// parallel holo cards.
    /// </summary>
    private void PrintCardsList(IEnumerable<ExportedCard> cards, StringBuilder builder)
    {
        if (cards == null)
        {
            return;
        }

        foreach (var card in cards)
        {
            builder.Append(card.quantity)
                .Append(' ').Append(card.dbCard.EnglishCardName)
                .Append(' ').Append(card.setID)
                .Append(' ').Append(card.cardNumber)
                .Append(card.dbCard.IsParallelHolo ? " PH" : string.Empty)
                .Append('\n');
        }
    }

    /// <summary>
    /// Resolves the database row and the text set code once, when it is constructed.
    /// </summary>
    private struct ExportedCard
    {
        private readonly KeyValuePair<string, int> cardData;
        private readonly Match setIdAndCardNumMatch;

        public readonly CardDataRow dbCard;
        public readonly string setID;

        public int quantity => this.cardData.Value;
        public string cardId => this.cardData.Key;
        private string rainierSetId => this.setIdAndCardNumMatch.Groups["setId"].Value;
        public string cardNumber => this.setIdAndCardNumMatch.Groups["cardNum"].Value;

        public ExportedCard(KeyValuePair<string, int> card)
        {
            this.cardData = card;
            this.dbCard = null;
            this.setID = null;

            // If the id does not match, the named groups read as empty strings and no set mapping
            // value will compare equal unless one is empty.
            this.setIdAndCardNumMatch = Regex.Match(this.cardData.Key, internalCardIDCapture);

            this.dbCard = CardDatabaseManager.instance.TryGetCardFromDatabase(this.cardId);

            // Reverse lookup: the first key whose value matches ignoring case wins, and if several
            // keys share a value the dictionary's enumeration order decides.
            foreach (var setIdReMap in setIdMappings)
            {
                if (string.Compare(this.rainierSetId, setIdReMap.Value, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    this.setID = setIdReMap.Key;
                    break;
                }
            }
            
            // Falls back to the lowercased database set id, and stays null when the card is not in
            // the database.
            if (this.setID == null)
            {
                this.setID = this.dbCard?.CardSetID.ToLower();
            }
        }
    }

    /// <summary>
    /// Reads all fields from named groups of its own match and caches the validation result in
    /// importState.
    /// </summary>
    public class ImportedCard
    {
        private readonly Match match;
        private readonly bool isBasicEnergy;

        /// <summary>
        /// Starts at NOT_VALIDATED, the enum default, and is set once by GetCardImportState.
        /// </summary>
        private CardImportState importState;

        private string quantity => match.Groups["quantity"].Value;
        private string energyIndex => match.Groups["energyIndex"].Value;
        private string setId => match.Groups["setId"].Value;
        private string cardNumber => match.Groups["cardNumber"].Value;
        private string phFlag => match.Groups["phFlag"].Value;

        public string ImportLine => match.Value;

        public ImportedCard(Match regexMatch, bool basicEnergy)
        {
            match = regexMatch ?? throw new InvalidOperationException("Constructing ImportedCard: regexMatch is null.");
            isBasicEnergy = basicEnergy;
        }

        /// <summary>
        /// For a non-basic card, a set code mapped to "ABC" with number "12" and a captured phFlag
        /// gives "abc_12_ph". For basic energy the mapped name is used unchanged.
        /// </summary>
        public string RainierCardID()
        {
            cardIDBuilder.Clear();

            if (isBasicEnergy)
            {
                // Both dictionary lookups throw for unmapped keys, so this is only called once the
                // mapping check in GetCardImportState has passed.
                cardIDBuilder.Append(energyNameMappings[energyIndex]);
            }
            else
            {
                cardIDBuilder.Append(setIdMappings[setId].ToLower()).Append("_").Append(cardNumber);
                if (!string.IsNullOrEmpty(phFlag))
                {
                    cardIDBuilder.Append("_ph");
                }
            }

            return cardIDBuilder.ToString();
        }

        /// <summary>
        /// int.Parse throws on non-numeric text and is only reached for cards already validated.
        /// </summary>
        public int Quantity() => int.Parse(quantity);


        /// <summary>
        /// Checks run in order and the first failure wins; a card that trips no check becomes
        /// VALID_CARD at the end.
        /// </summary>
        public CardImportState GetCardImportState()
        {
            if (importState != CardImportState.NOT_VALIDATED)
            {
                return importState;
            }

            // For basic energy only the mapping and a parseable quantity are checked, with no
            // upper limit and zero allowed.
            if (isBasicEnergy)
            {
                if (!energyNameMappings.ContainsKey(energyIndex))
                {
                    importState = CardImportState.INVALID_ENERGY_INDEX;
                }
                else if (!int.TryParse(quantity, out var _))
                {
                    importState = CardImportState.INVALID_CARD_QUANTITY;
                }
            }
            else
            {
                if (!setIdMappings.ContainsKey(setId))
                {
                    importState = CardImportState.INVALID_SET_ID;
                }
                else
                {
                    var card = CardDatabaseManager.instance.TryGetCardFromDatabase(RainierCardID());
                    if (card == null)
                    {
                        importState = CardImportState.CARD_NOT_FOUND;
                    }
                    else if (!int.TryParse(quantity, out var q))
                    {
                        importState = CardImportState.INVALID_CARD_QUANTITY;
                    }
                    else if (!card.IsSpecialEnergy() && card.GetCardCategory() == CardCategory.Energy)
                    {
                        // Non-special energy found through the non-basic pattern skips the
                        // per-name copy limit.
                        importState = CardImportState.VALID_CARD;
                    }
                    else if (q > Rainier.Deck.DeckValidation.DeckValidationUtils.GetMaxNamedCardCount(DeckFormat.standard.ToString().ToLower())
                             || q == 0)
                    {
                        // Other cards need between 1 and the standard-format maximum copies, so if
                        // that maximum were 4, a quantity of 5 or 0 would fail.
                        importState = CardImportState.INVALID_CARD_QUANTITY;
                    }
                }
            }

            // Branches that set no state fall through to VALID_CARD here, and later calls return
            // the cached value.
            importState = importState == CardImportState.NOT_VALIDATED ? CardImportState.VALID_CARD : importState;
            return importState;
        }
    }

    public enum CardImportState
    {
        NOT_VALIDATED,
        VALID_CARD,
        INVALID_CARD_QUANTITY,
        INVALID_ENERGY_INDEX,
        INVALID_SET_ID,
        CARD_NOT_FOUND,
    }

    /// <summary>
    /// deckInfo is set only for VALID_IMPORTED and invalidCards only for INVALID_CARDS; the others
    /// leave both null.
    /// </summary>
    public struct ImportedDeckInfo
    {
        public enum DeckImportState
        {
            VALID_IMPORTED,
            TOO_MANY_CARDS,
            NO_CARDS,
            INVALID_CARDS,
        }

        public DeckImportState deckImportState;
        public DeckInfo deckInfo;
        /// <summary>
        /// Each entry exposes ImportLine so the offending text can be shown.
        /// </summary>
        public List<ImportedCard> invalidCards;
    }
}
