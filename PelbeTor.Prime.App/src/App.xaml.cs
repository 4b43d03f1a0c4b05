using System.IO;
using System.Windows;
using System.Windows.Threading;
using PrimeWindow = PelbeTor.Prime.App.MainWindow;

namespace PelbeTor.Prime.App;

/// <summary>
/// Starts the studio. The main window needs the assistant-preferences path, so it is created here
/// rather than through StartupUri. An argument containing "check" or "capture" runs the off-screen
/// self-check instead and ends with its exit code (0 passed, 1 failed).
/// </summary>
public partial class PelbeTorApp : Application
{
    bool selfCheck;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += Unhandled;
        PrimeTheme.Apply(PrimeTheme.SystemUsesDarkTheme());
        string preferences = Option(e.Args, "--preferences") ?? "";
        int mode = Array.FindIndex(e.Args, a => a.Contains("check", StringComparison.OrdinalIgnoreCase) || a.Contains("capture", StringComparison.OrdinalIgnoreCase));
        if (mode >= 0)
        {
            selfCheck = true;
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            bool capture = e.Args[mode].Contains("capture", StringComparison.OrdinalIgnoreCase);
            string? folder = capture ? Option(e.Args, e.Args[mode].Split('=')[0]) : null;
            // A self-check never reads or writes the user's own assistant preferences.
            if (preferences.Length == 0) preferences = Path.Combine(Path.GetTempPath(), "PelbeTorPrime-check", "assistant.json");
            Shutdown(await PrimeWindow.RunSelfCheckAsync(preferences, folder, capture));
            return;
        }
        try
        {
            var window = new PrimeWindow(preferences);
            MainWindow = window;
            window.Show();
        }
        catch (Exception failure)
        {
            MessageBox.Show(failure.Message, "PelbeTor Prime", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    /// <summary>"--name=value" or "--name value"; null when absent or when the next argument is another option.</summary>
    static string? Option(string[] args, string name)
    {
        int i = Array.FindIndex(args, a => a == name || a.StartsWith(name + "=", StringComparison.Ordinal));
        if (i < 0) return null;
        if (args[i].Length > name.Length) return args[i][(name.Length + 1)..];
        return i + 1 < args.Length && !args[i + 1].StartsWith('-') ? args[i + 1] : null;
    }

    /// <summary>An error escaping a handler is shown and the studio stays open; in a self-check it ends the run with code 2.</summary>
    void Unhandled(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        e.Handled = true;
        if (selfCheck) { Console.Error.WriteLine("Self-check aborted: " + e.Exception); Shutdown(2); return; }
        MessageBox.Show(MainWindow, e.Exception.Message, "PelbeTor Prime · revise este paso", MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}
