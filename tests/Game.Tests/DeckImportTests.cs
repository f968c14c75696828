/*
 * Imports deck text and exports decks through the DeckImportData that the scene's manager loaded,
 * checking the card ids produced, the rejection states and the text written per category.
 */
using System.Collections.Generic;
using System.Linq;
using SharedLogicUtils.source.DataTypes;
using SharedSDKUtils;
using Xunit;
using State = DeckImportData.ImportedDeckInfo.DeckImportState;

public class DeckImportTests
{
    private static DeckImportData.ImportedDeckInfo Import(string text)
    {
        Harness.EnsureScene();
        // The factory gives the DeckInfo that a valid import fills.
        return DeckImportDataManager.instance.DeckImportInfo.TryImportDeck(text, () => new DeckInfo { id = "imported" });
    }

    [Fact]
    public void ImportsEveryCategoryMergingLinesOfOneCard()
    {
        // The header line adds no card; the two Emberfox lines merge into sky1_1 = 2 + 1 = 3, the
        // PH suffix becomes sky1_2_ph, and Flame Power becomes nrg_1 with 10 copies.
        var result = Import("Creatures: 2\r\n2 Emberfox SKY 1\r\n1 Emberfox SKY 1\r\n1 Tidecrab SKY 2 PH\r\n4 Field Medic RVR 10\r\n2 Prism RVR 20\r\n10 Flame Power\r\n");
        Assert.Equal(State.VALID_IMPORTED, result.deckImportState);
        Assert.Equal(new Dictionary<string, int> { { "sky1_1", 3 }, { "sky1_2_ph", 1 }, { "rvr1_10", 4 }, { "rvr1_20", 2 }, { "nrg_1", 10 } }, result.deckInfo.cards);
    }

    [Fact]
    public void RejectsTextWithoutCardsBadCardsAndTooManyCards()
    {
        Assert.Equal(State.NO_CARDS, Import("Creatures: 0\nno cards here\n").deckImportState);
        Assert.Equal(State.TOO_MANY_CARDS, Import("4 Emberfox SKY 1\n57 Flame Power\n").deckImportState);

        // Each bad line is reported in input order with its state; the last line is valid and
        // unlisted, yet no DeckInfo is given. Five copies of one card are refused, while ten of an
        // energy pass above.
        var invalid = Import("1 Emberfox ZZZ 1\n1 Ghost SKY 99\n0 Emberfox SKY 1\n5 Field Medic RVR 10\n3 Shadow Power\n4 Emberfox SKY 1\n");
        Assert.Equal(State.INVALID_CARDS, invalid.deckImportState);
        Assert.Null(invalid.deckInfo);
        Assert.Equal(new[]
        {
            ("1 Emberfox ZZZ 1", DeckImportData.CardImportState.INVALID_SET_ID),
            ("1 Ghost SKY 99", DeckImportData.CardImportState.CARD_NOT_FOUND),
            ("0 Emberfox SKY 1", DeckImportData.CardImportState.INVALID_CARD_QUANTITY),
            ("5 Field Medic RVR 10", DeckImportData.CardImportState.INVALID_CARD_QUANTITY),
            ("3 Shadow Power", DeckImportData.CardImportState.INVALID_ENERGY_INDEX),
        }, invalid.invalidCards.Select(c => (c.ImportLine, c.GetCardImportState())));
    }

    [Fact]
    public void ExportsDeckInfoAndRecipeByCategory()
    {
        Harness.EnsureScene();
        // The unknown card is left out: each header counts its cards (Creatures: 2 for sky1_1 and
        // sky1_2_ph), while the total adds quantities, 4 + 1 + 2 + 8 = 15, without unknown_1's 3.
        var cards = new Dictionary<string, int> { { "sky1_1", 4 }, { "sky1_2_ph", 1 }, { "rvr1_11", 2 }, { "nrg_2", 8 }, { "unknown_1", 3 } };
        var data = DeckImportDataManager.instance.DeckImportInfo;
        var expected = "Creatures: 2\n4 Emberfox SKY 1\n1 Tidecrab SKY 2 PH\n\nTactics: 1\n2 Lucky Charm RVR 11\n\nPower: 1\n8 Tide NRG 2\n\nTotal cards: 15\n";
        Assert.Equal(expected, data.ExportDeckToText(new DeckInfo { cards = cards }));
        // A DeckRecipe with the same cards gives the same text.
        Assert.Equal(expected, data.ExportDeckToText(new DeckRecipe { cards = cards }));
    }
}
