/*
 * A base for view models that carry only a title and subtitle, which are fixed at construction.
 */
namespace SelsaRa.App.ViewModels;

public abstract class PlaceholderViewModel : ViewModelBase
{
    protected PlaceholderViewModel(string title, string subtitle)
    {
        Title = title;
        Subtitle = subtitle;
    }

    public string Title { get; }
    public string Subtitle { get; }
}
