using Avalonia.Controls;

namespace SelsaRa.App.Views;

public partial class BackupView : UserControl
{
    /// <summary>
    /// The code-behind only loads the markup; the view has no logic here.
    /// </summary>
    public BackupView() => InitializeComponent();
}
