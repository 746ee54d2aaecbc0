/*
 * Checks that with no license.dat in the test AppData folder no licence counts as valid, and that
 * online activation of any key reports failure within 20 seconds and writes no file.
 */
using Bill_Book_Auto_Calculate;

namespace BillBook.Tests;

[Collection("AppData")]
public class LicenseTests
{
    private static readonly string LicenseFile = Path.Combine(TestHome.AppData, "license.dat");

    [Fact]
    public void NoLicenseFile_IsNotValid()
    {
        LicenseManager.RemoveLicense();
        Assert.False(LicenseManager.HasValidLicense());
        Assert.Equal("No license found.", LicenseManager.GetLicenseInfoFormatted());
    }

    [Fact]
    public async Task ActivateOnline_FailsAndSavesNothing()
    {
        LicenseManager.RemoveLicense();
        Assert.False(await LicenseManager.ActivateOnline("ANY-KEY").WaitAsync(TimeSpan.FromSeconds(20)));
        Assert.False(File.Exists(LicenseFile));
    }
}
