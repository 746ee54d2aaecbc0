using System.Text.Json.Serialization;
using Bill_Book_Auto_Calculate;

namespace BillBook.Tests;

public class CashbookTests
{
    /// <summary>
    /// LedgerWindow saves cashbook.json with System.Text.Json, which cannot write a Brush; the badge
    /// brushes must stay out of it. (A real round trip needs WPF's PresentationCore, which only
    /// exists as a reference assembly here, so the contract is read from the attributes.)
    /// </summary>
    [Theory]
    [InlineData(nameof(CashbookEntry.BadgeBg))]
    [InlineData(nameof(CashbookEntry.BadgeColor))]
    public void BadgeBrushes_AreLeftOutOfTheSavedCashbook(string property) =>
        Assert.True(typeof(CashbookEntry).GetProperty(property)!.IsDefined(typeof(JsonIgnoreAttribute), false));
}
