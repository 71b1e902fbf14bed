namespace SelsaRa.App.ViewModels;

public sealed class FoxDataViewModel : PlaceholderViewModel
{
    public FoxDataViewModel() : base("FoxData", "Nothing to show here yet.")
    {
    }
}
