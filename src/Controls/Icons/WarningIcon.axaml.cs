/*
 * IconBase-derived icon control whose constructor loads the paired AXAML markup.
 */
namespace SelsaRa.App.Controls.Icons;

public partial class WarningIcon : IconBase
{
    public WarningIcon()
    {
        InitializeComponent();
    }
}
