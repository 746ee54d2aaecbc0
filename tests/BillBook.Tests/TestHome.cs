using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace BillBook.Tests;

/// <summary>
/// Before any test touches the program's static paths and URLs: HOME and XDG_CONFIG_HOME point at
/// a fresh temporary folder (so %APPDATA%/BillBook and the Fonts folder live there), and
/// BILLBOOK_SERVER at a free loopback port for the local web service replacement.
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

        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Environment.SetEnvironmentVariable("BILLBOOK_SERVER", $"http://127.0.0.1:{port}");
    }
}

/// <summary>
/// Tests that read or write files in TestHome.AppData run one at a time.
/// </summary>
[CollectionDefinition("AppData", DisableParallelization = true)]
public class AppDataCollection;
