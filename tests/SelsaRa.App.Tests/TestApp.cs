using System.Runtime.CompilerServices;
using Avalonia;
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

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
