using System.Reflection;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using SelsaRa.App.Tests;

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

    private sealed class Restore(Action undo) : IDisposable
    {
        public void Dispose() => undo();
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
