/*
 * A placeholder page titled Fox Data that shows only a fixed message.
 */
namespace SelsaRa.App.ViewModels;

public sealed class FoxDataViewModel : PlaceholderViewModel
{
    public FoxDataViewModel() : base("Fox Data", "Nothing to show here yet.")
    {
    }
}
