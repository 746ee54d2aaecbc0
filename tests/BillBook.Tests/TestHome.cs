using System.Runtime.CompilerServices;

namespace BillBook.Tests;

/// <summary>
/// Points HOME and XDG_CONFIG_HOME at a fresh temporary folder before any test touches the
/// program's static paths, so %APPDATA%/BillBook and the Fonts folder live there.
/// </summary>
internal static class TestHome
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "billbook-tests-" + Guid.NewGuid().ToString("N"));
    public static string AppData => Path.Combine(Root, ".config", "BillBook");

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Path.Combine(Root, ".config"));
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, ".config"));
    }
}
