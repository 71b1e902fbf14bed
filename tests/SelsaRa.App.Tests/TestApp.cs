using System.Reflection;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using SelsaRa.App.Tests;
using SelsaRa.App.Views;

[assembly: AvaloniaTestApplication(typeof(TestApp))]
// Tests share process-wide state (environment variables, the device list, App.Services): one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelsaRa.App.Tests;

/// <summary>
/// Runs [AvaloniaFact] tests on the program's own App (its service container is App.Services) under Avalonia's
/// headless platform, with HOME pointed at a fresh folder so settings, logs and Documents stay out of the real profile.
/// </summary>
public static class TestApp
{
    public static string Home { get; } = Directory.CreateTempSubdirectory("selsara-home-").FullName;

    [ModuleInitializer]
    internal static void UseTemporaryHome()
    {
        Environment.SetEnvironmentVariable("HOME", Home);
        Directory.CreateDirectory(Path.Combine(Home, "Documents"));
        Directory.CreateDirectory(Path.Combine(Home, ".config"));
    }

    private static readonly FieldInfo LifetimeField =
        typeof(Application).GetField("_applicationLifetime", BindingFlags.NonPublic | BindingFlags.Instance)!;

    /// <summary>
    /// Makes <paramref name="window"/> the desktop lifetime's main window, where the program's dialogs, pickers and
    /// clipboard find their owner, until the result is disposed. The headless session runs without a lifetime and refuses
    /// one after start-up, so the field is set.
    /// </summary>
    public static IDisposable UseMainWindow(Window window)
    {
        var before = LifetimeField.GetValue(Application.Current);
        LifetimeField.SetValue(Application.Current, new ClassicDesktopStyleApplicationLifetime { MainWindow = window });
        return new Restore(() => LifetimeField.SetValue(Application.Current, before));
    }

    /// <summary>Undoes a change when disposed.</summary>
    internal sealed class Restore(Action undo) : IDisposable
    {
        public void Dispose() => undo();
    }

    public static T Get<T>() where T : notnull => App.Services!.GetRequiredService<T>();

    /// <summary>Lets the UI thread (when called on it) run until <paramref name="probe"/> gives a value.</summary>
    public static async Task<T> Until<T>(Func<T?> probe, string what = "the condition", double seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        T? value;
        while ((value = probe()) is null)
        {
            Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for " + what);
            await Task.Delay(10);
            if (Dispatcher.UIThread.CheckAccess()) Dispatcher.UIThread.RunJobs();
        }

        if (Dispatcher.UIThread.CheckAccess()) Dispatcher.UIThread.RunJobs();
        return value;
    }

    public static Task Until(Func<bool> condition, string what = "the condition", double seconds = 30) =>
        Until(() => condition() ? "" : null, what, seconds);

    /// <summary>Clicks the button of that name in the window.</summary>
    public static void Click(Window window, string button) =>
        window.FindControl<Button>(button)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>Waits for the alert over <paramref name="owner"/>, presses OK and returns "title: message".</summary>
    public static async Task<string> Alert(Window owner)
    {
        var alert = await Until(() => owner.OwnedWindows.OfType<AlertDialog>().FirstOrDefault(w => w.IsVisible), "an alert");
        var text = alert.Title + ": " + alert.FindControl<TextBlock>("MessageText")!.Text;
        Click(alert, "OkButton");
        await Until(() => !alert.IsVisible, "the alert to close");
        return text;
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
