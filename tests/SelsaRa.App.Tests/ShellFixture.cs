using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using SelsaRa.App.Services;
using SelsaRa.App.ViewModels;

namespace SelsaRa.App.Tests;

/// <summary>
/// A shown window standing in as the program's main window (IClassicDesktopStyleApplicationLifetime.MainWindow, which
/// owns every dialog and gives the clipboard and pickers) until disposed.
/// </summary>
internal class MainWindowStandIn : IDisposable
{
    private readonly IDisposable _mainWindow;

    public MainWindowStandIn(Window? window = null)
    {
        Window = window ?? new Window();
        _mainWindow = TestApp.UseMainWindow(Window);
        Window.Show();
        Ui.Settle();
    }

    public Window Window { get; }

    /// <summary>
    /// Waits for the dialog of type T (titled <paramref name="title"/> if given) that the program opens over the main
    /// window. Titles tell a job's dialog from others that a card found by detection may bring up meanwhile.
    /// </summary>
    public Task<T> DialogAsync<T>(string? title = null) where T : Window =>
        TestApp.Until(() => Window.OwnedWindows.OfType<T>().FirstOrDefault(w => w.IsVisible && (title is null || w.Title == title)));

    public async Task<string?> ClipboardTextAsync() => await Avalonia.Input.Platform.ClipboardExtensions.TryGetTextAsync(Window.Clipboard!);

    public void Dispose()
    {
        _mainWindow.Dispose();
        Window.Close();
    }
}

/// <summary>
/// The program's main window on screen as App opens it, with a view model of its own built from the real services
/// (closing the window disposes it, so App.Services' own stays untouched).
/// </summary>
internal sealed class Shell : MainWindowStandIn
{
    private Shell(params object[] services) : this(ActivatorUtilities.CreateInstance<MainWindowViewModel>(App.Services!, services))
    {
    }

    /// <summary>Opens the window; <paramref name="services"/> take the place of App.Services' own of their type.</summary>
    public static async Task<Shell> OpenAsync(params object[] services)
    {
        var shell = new Shell(services);
        // A card that detection found and repaired (a stand-in mounted at /media/X360) brings up its notice once the
        // window shows: close it here rather than let it land over a later dialog or test.
        if (App.Services!.GetRequiredService<IDeviceDetectionService>() is { CurrentDevice: not null, LastHealSummary.RepairedIncompleteOrderedList: true })
        {
            (await shell.DialogAsync<Window>("Your unit's list was incomplete")).Close();
        }

        return shell;
    }

    private Shell(MainWindowViewModel viewModel) : this(new MainWindow { DataContext = viewModel })
    {
    }

    private Shell(MainWindow window) : base(window)
    {
    }

    public MainWindowViewModel ViewModel => (MainWindowViewModel)Window.DataContext!;

    public new MainWindow Window => (MainWindow)base.Window;
}

/// <summary>What a user does: clicks and key presses, sent through the headless platform's input.</summary>
internal static class Ui
{
    public static void Settle()
    {
        Dispatcher.UIThread.RunJobs();
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>The button (inside <paramref name="root"/>) whose content reads <paramref name="text"/>.</summary>
    public static Button Button(Control root, string text) =>
        root.GetLogicalDescendants().OfType<Button>().Single(b => (b.Content as string ?? (b.Content as TextBlock)?.Text) == text);

    public static void Click(Control control)
    {
        Settle();
        var top = TopLevel.GetTopLevel(control)!;
        var point = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), top)!.Value;
        top.MouseDown(point, MouseButton.Left);
        // A press may close the window (a double-click that picks).
        if (top.IsVisible)
        {
            top.MouseUp(point, MouseButton.Left);
        }

        Settle();
    }

    public static void Click(Control root, string buttonText) => Click(Button(root, buttonText));

    public static void Press(TopLevel top, params PhysicalKey[] keys) => Press(top, RawInputModifiers.None, keys);

    public static void Press(TopLevel top, RawInputModifiers modifiers, params PhysicalKey[] keys)
    {
        foreach (var key in keys)
        {
            top.KeyPressQwerty(key, modifiers);
            if (top.IsVisible)
            {
                top.KeyReleaseQwerty(key, modifiers);
            }

            Settle();
        }
    }

    /// <summary>Types text into a text box the way a user does: focus it, select what is there, type over it.</summary>
    public static void Type(TextBox box, string text)
    {
        box.Focus();
        box.SelectAll();
        TopLevel.GetTopLevel(box)!.KeyTextInput(text);
        Settle();
    }
}
