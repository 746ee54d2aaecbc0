/*
 * Checks whether business details are saved. It returns true only when business.json exists,
 * parses, and has a non-blank BusinessName; a missing, unreadable or malformed file gives false.
 */
using System;
using System.IO;
using System.Text.Json;

namespace Bill_Book_Auto_Calculate;

public static class BusinessStorage
{
    private static readonly string DataFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "BillBook",
        "business.json");

    public static bool HasBusinessDetails()
    {
        if (!File.Exists(DataFile))
            return false;

        try
        {
            var business = JsonSerializer.Deserialize<BusinessData>(File.ReadAllText(DataFile));
            return !string.IsNullOrWhiteSpace(business?.BusinessName);
        }
        catch
        {
            return false;
        }
    }
}
