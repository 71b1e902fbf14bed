using Avalonia.Controls;

namespace SelsaRa.App.Views;

/// <summary>The open script's steps, with the actions that edit, move and remove the selected one.</summary>
public partial class SolraNexCommandEditorView : UserControl
{
    public SolraNexCommandEditorView() => InitializeComponent();
}
