/*
 * Base class for the icon controls: it adds a Brush styled property that the derived icons' markup
 * can bind to, and fills it with one fixed solid colour when each icon is constructed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace SelsaRa.App.Controls.Icons;

public class IconBase : UserControl
{
    public static readonly StyledProperty<IBrush?> BrushProperty =
        AvaloniaProperty.Register<IconBase, IBrush?>(nameof(Brush), defaultBindingMode: BindingMode.OneWay);

    public IBrush? Brush
    {
        get => GetValue(BrushProperty);
        set => SetValue(BrushProperty, value);
    }

    public IconBase()
    {
        // This is a local value, so style setters do not override it; assigning Brush or binding
        // it replaces it.
        Brush = new SolidColorBrush(Color.Parse("#8A8E96"));
    }
}
