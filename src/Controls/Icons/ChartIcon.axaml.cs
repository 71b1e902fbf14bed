/*
 * Icon control whose constructor just loads its markup through InitializeComponent.
 */
namespace SelsaRa.App.Controls.Icons;

public partial class ChartIcon : IconBase
{
    public ChartIcon()
    {
        this.InitializeComponent();
    }
}
