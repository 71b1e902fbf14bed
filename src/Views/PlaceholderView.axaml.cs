/*
 * Loads its declared layout and adds no code-driven behaviour.
 */
using Avalonia.Controls;

namespace SelsaRa.App.Views;

public partial class PlaceholderView : UserControl
{
    public PlaceholderView() => InitializeComponent();
}
