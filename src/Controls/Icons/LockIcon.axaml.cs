/*
 * Icon control that loads its markup and inherits IconBase's default brush.
 */
namespace SelsaRa.App.Controls.Icons;

public partial class LockIcon : IconBase
{
    public LockIcon()
    {
        InitializeComponent();
    }
}
