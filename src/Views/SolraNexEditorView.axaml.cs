using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using SelsaRa.App.ViewModels;

namespace SelsaRa.App.Views;

/// <summary>
/// The SolraNex editor page. Its jobs live in <see cref="SolraNexEditorViewModel"/>; the view only
/// adds the keys (Space pauses or resumes a preview, Esc stops it) and picking from the script list.
/// </summary>
public partial class SolraNexEditorView : UserControl
{
    public SolraNexEditorView()
    {
        InitializeComponent();
        // Space and Esc are taken before a focused button or list in the page can use them.
        AddHandler(KeyDownEvent, SolraNexEditorView_KeyDown, RoutingStrategies.Tunnel);
    }

    /// <summary>The Preview buttons hide once pressed, so the page keeps the focus for Space and Esc.</summary>
    private void FocusPage(object? sender, RoutedEventArgs e) => Focus();

    private SolraNexEditorViewModel? EditorViewModel => DataContext as SolraNexEditorViewModel;

    private void PausePreview() => EditorViewModel?.PausePreviewCommand.Execute(null);

    private void ResumePreview() => EditorViewModel?.ResumePreviewCommand.Execute(null);

    private void StopPreview() => EditorViewModel?.StopPreviewCommand.Execute(null);

    /// <summary>
    /// Space toggles between pause and resume, and only while a preview is running.
    /// </summary>
    private void TogglePreviewPause()
    {
        if (EditorViewModel is null || !EditorViewModel.IsPreviewRunning)
        {
            return;
        }

        if (EditorViewModel.IsPreviewPaused)
        {
            ResumePreview();
        }
        else
        {
            PausePreview();
        }
    }

    private void SolraNexEditorView_KeyDown(object? sender, KeyEventArgs e)
    {
        if (EditorViewModel is not { IsPreviewRunning: true } || e.Key is not (Key.Space or Key.Escape))
        {
            return;
        }

        e.Handled = true;
        if (e.Key == Key.Space)
        {
            TogglePreviewPause();
        }
        else
        {
            StopPreview();
        }
    }

    /// <summary>A tap in the guide closes it and goes back to the editor.</summary>
    private void GuideOnPointerReleased(object? sender, PointerReleasedEventArgs e) => EditorViewModel?.ToggleGuideCommand.Execute(null);

    /// <summary>Opens the script picked in the script list and closes the list.</summary>
    private void ScriptListRowReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (EditorViewModel is null || (sender as Control)?.DataContext is not string name)
        {
            return;
        }

        EditorViewModel.SelectedFileName = name;
        EditorViewModel.DismissScriptList();
    }
}
