/*
 * IconBase-derived icon control; the constructor loads the matching AXAML markup.
 */
namespace SelsaRa.App.Controls.Icons;

public partial class TrashIcon : IconBase
{
    public TrashIcon()
    {
        InitializeComponent();
    }
}
