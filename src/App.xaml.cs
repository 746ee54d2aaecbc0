/*
 * Starts the application. The constructor sets the PdfSharp font resolvers once. On startup it
 * makes a desktop shortcut, offers to delete an older executable passed with --cleanup, and then
 * opens MainWindow or Dashboard. The choice depends on business.json and mode.json in the BillBook
 * application data folder, and reading mode.json also sets AppMode.Current. Shortcut and cleanup
 * errors are swallowed, so they never stop startup.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using PdfSharp.Fonts;

namespace Bill_Book_Auto_Calculate;

public partial class App : Application
{
    private static readonly string AppDataDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "BillBook");

    private static readonly string BusinessDataFile = Path.Combine(AppDataDirectory, "business.json");
    private static readonly string ModeDataFile = Path.Combine(AppDataDirectory, "mode.json");

    public App()
    {
        // An existing resolver is left in place. PdfSharp needs both set once, before it renders
        // any text: "Segoe UI" (invoices, ledger, bills) resolves through FontResolver, and every
        // other family, such as the Reports PDF's "Arial", falls back to WindowsArialFontResolver.
        if (GlobalFontSettings.FontResolver == null)
            GlobalFontSettings.FontResolver = new FontResolver();
        if (GlobalFontSettings.FallbackFontResolver == null)
            GlobalFontSettings.FallbackFontResolver = new WindowsArialFontResolver();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        EnsureDesktopShortcut();
        CheckAndCleanupOldVersion(e.Args);

        // Cleanup runs first, so its prompt appears before any window. MainWindow opens while
        // setup is not complete; otherwise Dashboard opens.
        Window startWindow = !IsSetupCompleted() ? new MainWindow() : new Dashboard();
        // Setting this explicitly makes the chosen window the application's main window.
        Application.Current.MainWindow = startWindow;
        startWindow.Show();
    }

    /// <summary>
    /// Setup counts as complete only with a non-blank business name. A missing or blank mode still
    /// counts as complete, while a mode that is present must be online or offline in any case. Any
    /// read or parse error means incomplete.
    /// </summary>
    private static bool IsSetupCompleted()
    {
        try
        {
            if (!File.Exists(BusinessDataFile))
                return false;

            var business = JsonSerializer.Deserialize<BusinessData>(File.ReadAllText(BusinessDataFile));
            if (business == null || string.IsNullOrWhiteSpace(business.BusinessName))
                return false;

            if (!File.Exists(ModeDataFile))
                return true;

            var mode = JsonSerializer.Deserialize<ModeData>(File.ReadAllText(ModeDataFile));
            if (mode == null || string.IsNullOrWhiteSpace(mode.Mode))
                return true;

            // Current is set before the check, so an unrecognised value is stored even though
            // setup then counts as incomplete.
            AppMode.Current = mode.Mode;
            return mode.Mode.Equals("online", StringComparison.OrdinalIgnoreCase) ||
                   mode.Mode.Equals("offline", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static void EnsureDesktopShortcut()
    {
        object? shell = null;
        object? shortcut = null;
        try
        {
            // MainModule can be null; without an existing path no shortcut is made.
            var exePath = Process.GetCurrentProcess().MainModule?.FileName ?? string.Empty;
            if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
                return;

            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            if (string.IsNullOrWhiteSpace(desktop) || !Directory.Exists(desktop))
                return;

            // The shortcut is saved again on every start, so it always points at the running
            // executable's path.
            var shortcutPath = Path.Combine(desktop, "Bill Book Auto Calculate.lnk");

            // WScript.Shell is used through COM late binding with dynamic; if it is not
            // registered, nothing happens.
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType == null)
                return;

            shell = Activator.CreateInstance(shellType);
            if (shell == null)
                return;

            shortcut = ((dynamic)shell).CreateShortcut(shortcutPath);
            dynamic link = shortcut!;
            link.TargetPath = exePath;
            link.WorkingDirectory = Path.GetDirectoryName(exePath) ?? string.Empty;
            link.Description = "Bill Book Auto Calculate";
            // ",0" selects the first icon embedded in the executable.
            link.IconLocation = exePath + ",0";
            link.Save();
        }
        catch (Exception)
        {
        }
        finally
        {
            // Both COM objects are released in finally, whether or not saving succeeded.
            if (shortcut != null && Marshal.IsComObject(shortcut))
            {
                try { Marshal.FinalReleaseComObject(shortcut); } catch { }
            }

            if (shell != null && Marshal.IsComObject(shell))
            {
                try { Marshal.FinalReleaseComObject(shell); } catch { }
            }
        }
    }

    private void CheckAndCleanupOldVersion(string[] args)
    {
        try
        {
            for (int i = 0; i < args.Length; i++)
            {
                // Expects "--cleanup" followed by the old file's path; a trailing "--cleanup" with
                // no value is ignored.
                if (args[i] == "--cleanup" && i + 1 < args.Length)
                {
                    var oldFilePath = args[i + 1];
                    // Every branch after a matching pair breaks, so only the first "--cleanup"
                    // pair is handled.
                    if (string.IsNullOrEmpty(oldFilePath) || !File.Exists(oldFilePath))
                        break;

                    var answer = MessageBox.Show(
                        "🎉 Bill Book has been successfully updated to the latest version!\n\nWould you like to clean up and remove the old application file from your system?",
                        "Remove Old Version",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question);
                    if (answer != MessageBoxResult.Yes)
                        break;

                    try
                    {
                        File.Delete(oldFilePath);
                        MessageBox.Show("Old application file successfully removed.", "Cleanup Complete", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    catch (Exception ex)
                    {
                        // A delete failure, such as the old file still running, shows as a warning
                        // instead of being thrown.
                        MessageBox.Show("The old application file could not be removed. It may still be in use.\n\n" + ex.Message, "Cleanup Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    break;
                }
            }
        }
        catch (Exception)
        {
        }
    }
}
