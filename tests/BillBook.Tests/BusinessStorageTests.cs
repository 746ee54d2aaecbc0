/*
 * Checks that BusinessStorage reports business details only when business.json in the test AppData
 * folder parses and holds a non-blank BusinessName.
 */
using Bill_Book_Auto_Calculate;

namespace BillBook.Tests;

[Collection("AppData")]
public class BusinessStorageTests
{
    [Theory]
    [InlineData(null, false)]
    [InlineData("""{"BusinessName":"Asha Stores"}""", true)]
    [InlineData("""{"BusinessName":"  "}""", false)]
    [InlineData("{not json", false)]
    public void HasBusinessDetails_NeedsAReadableFileWithAName(string? json, bool expected)
    {
        string file = Path.Combine(TestHome.AppData, "business.json");
        Directory.CreateDirectory(TestHome.AppData);
        try
        {
            // The null case removes the file so the check sees none, and finally removes it again
            // for the other AppData tests.
            if (json == null) File.Delete(file);
            else File.WriteAllText(file, json);
            Assert.Equal(expected, BusinessStorage.HasBusinessDetails());
        }
        finally { File.Delete(file); }
    }
}
