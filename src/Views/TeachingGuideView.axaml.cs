using Avalonia;
using Avalonia.Controls;

namespace SelsaRa.App.Views;

/// <summary>The guide line shown over the remote: what the screen is doing and what a press will do.</summary>
public partial class TeachingGuideView : UserControl
{
    public static readonly StyledProperty<string?> TextOverrideProperty =
        AvaloniaProperty.Register<TeachingGuideView, string?>(nameof(TextOverride));

    public string? TextOverride
    {
        get => GetValue(TextOverrideProperty);
        set => SetValue(TextOverrideProperty, value);
    }

    public TeachingGuideView() => InitializeComponent();
}
