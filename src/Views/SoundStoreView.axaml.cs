/*
 * User control code-behind that only loads its markup-defined layout when constructed.
 */
using Avalonia.Controls;

namespace SelsaRa.App.Views;

public partial class SoundStoreView : UserControl
{
    public SoundStoreView()
    {
        InitializeComponent();
    }
}
