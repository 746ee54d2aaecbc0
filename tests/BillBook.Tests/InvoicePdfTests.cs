/*
 * Renders A4 invoices in three templates and a thermal receipt to PDF files under the test home.
 * It pulls the text back out with the pdftotext tool and checks that the bill number, customer,
 * grand total and item names appear. Fonts are set up before every render, and GlobalFontSettings
 * holds the resolvers for the whole process.
 */
using System.Diagnostics;
using Bill_Book_Auto_Calculate;
using PdfSharp.Fonts;
using Item = Bill_Book_Auto_Calculate.BillItem;

namespace BillBook.Tests;

public class InvoicePdfTests
{
    /// <summary>
    /// Makes the font file copy and the resolver checks in RegisterFonts run as one step.
    /// </summary>
    private static readonly object FontLock = new();

    /// <summary>
    /// FontResolver reads segoeui.ttf from the Fonts folder ($HOME/.fonts here); a DejaVu file
    /// stands in for it. The resolvers are registered as App registers them.
    /// </summary>
    private static void RegisterFonts()
    {
        lock (FontLock)
        {
            string fonts = Path.Combine(TestHome.Root, ".fonts");
            Directory.CreateDirectory(fonts);
            string target = Path.Combine(fonts, "segoeui.ttf");
            // The font is copied only on the first call, and later calls find it in place. The
            // resolvers are assigned only while null, because GlobalFontSettings keeps them for
            // the rest of the process.
            if (!File.Exists(target))
                File.Copy("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf", target);
            if (GlobalFontSettings.FontResolver == null)
                GlobalFontSettings.FontResolver = new FontResolver();
            if (GlobalFontSettings.FallbackFontResolver == null)
                GlobalFontSettings.FallbackFontResolver = new WindowsArialFontResolver();
        }
    }

    private static string PdfText(string path)
    {
        // The trailing dash makes pdftotext write to standard output. That output is read to the
        // end before WaitForExit, so a full pipe cannot stall the child process.
        var psi = new ProcessStartInfo("pdftotext", $"-layout \"{path}\" -") { RedirectStandardOutput = true };
        using var process = Process.Start(psi)!;
        string text = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // A non-zero exit fails the test here, before any of the text checks.
        Assert.Equal(0, process.ExitCode);
        return text;
    }

    private static List<Item> TwoItems() =>
    [
        new Item { Description = "Basmati Rice", Quantity = 2, Price = 120.50m },
        new Item { Description = "Sunflower Oil", Quantity = 1, Price = 180m }
    ];

    private static readonly BusinessData Shop = new() { BusinessName = "Sharma Stores", CurrencySymbol = "Rs." };

    [Theory]
    [InlineData(1)]
    [InlineData(2)]
    [InlineData(3)]
    public void GenerateA4_WritesBillNumberCustomerAndGrandTotal(int templateId)
    {
        RegisterFonts();
        string path = Path.Combine(TestHome.Root, $"a4-{templateId}.pdf");

        // The amounts after the items satisfy 421 + 75.78 − 10 = 486.78, which is the figure the
        // PDF must show. The 421 comes from 2 × 120.50 + 180 in TwoItems.
        InvoicePdfGenerator.GenerateA4(path, Shop, "INV-1001", new DateTime(2026, 5, 4),
            "Ravi Kumar", "9876543210", "12 MG Road", TwoItems(), 421m, 75.78m, 10m, 486.78m, 200m, templateId);

        string text = PdfText(path);
        Assert.Contains("INV-1001", text);
        Assert.Contains("Ravi Kumar", text);
        Assert.Contains("486.78", text);
        Assert.Contains("Basmati Rice", text);
        Assert.Contains("Sunflower Oil", text);
    }

    [Fact]
    public void GenerateA4_SixteenItems_KeepsTermsAndSignatureOnThePage()
    {
        RegisterFonts();
        string path = Path.Combine(TestHome.Root, "a4-sixteen.pdf");
        // Sixteen lines push the item table far down the page. The test then only checks that the
        // closing terms and signature text are still in the extracted text.
        var items = Enumerable.Range(1, 16).Select(i => new Item { Description = "Item " + i, Quantity = 1, Price = 10m }).ToList();

        InvoicePdfGenerator.GenerateA4(path, Shop, "INV-1016", new DateTime(2026, 5, 4),
            "Ravi Kumar", "9876543210", "12 MG Road", items, 160m, 0m, 10m, 150m, 0m, 2);

        string text = PdfText(path);
        Assert.Contains("Thank you for your business.", text);
        Assert.Contains("Authorized Signature", text);
    }

    [Fact]
    public void GenerateThermal_WritesBillNumberCustomerAndGrandTotal()
    {
        RegisterFonts();
        string path = Path.Combine(TestHome.Root, "thermal.pdf");

        // The total 421 is expected back as 421.00, so the receipt must print amounts with two
        // decimals.
        InvoicePdfGenerator.GenerateThermal(path, Shop, "POS-20260504-101010", new DateTime(2026, 5, 4),
            "Anita Desai", "", "", TwoItems(), 421m, 0m, 0m, 421m, 500m, 0m, 80, "");

        string text = PdfText(path);
        Assert.Contains("POS-20260504-101010", text);
        Assert.Contains("Anita Desai", text);
        Assert.Contains("421.00", text);
    }
}
