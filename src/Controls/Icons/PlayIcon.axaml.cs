/*
 * Icon control that loads its markup and inherits IconBase's default brush.
 */
namespace SelsaRa.App.Controls.Icons;

public partial class PlayIcon : IconBase
{
    public PlayIcon()
    {
        InitializeComponent();
    }
}
