/*
 * Wraps a button spec for a remote layout. It turns the spec's centre point into top-left
 * coordinates and sends the spec's Id to the supplied press callback through an async command.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelsaRa.App.Models;

namespace SelsaRa.App.ViewModels;

public sealed partial class RemoteButtonViewModel : ObservableObject
{
    private readonly RemoteButtonSpec _spec;
    private readonly IAsyncRelayCommand _pressCommand;
    private readonly string _label;
    private readonly double _size;
    private readonly double _left;
    private readonly double _top;

    public RemoteButtonViewModel(
        RemoteButtonSpec spec,
        Func<string, Task> press,
        string? label = null)
    {
        _spec = spec;
        // A non-null label argument overrides the spec's own label.
        _label = label ?? spec.Label;
        // The command ignores any parameter and always passes spec.Id, so one callback can serve
        // every button.
        _pressCommand = new AsyncRelayCommand(() => press(spec.Id));
        _size = spec.Size;
        // X and Y are the centre point, so half the size is taken off. For example, X 100 with
        // Size 40 gives Left 80.
        _left = spec.X - spec.Size / 2;
        _top = spec.Y - spec.Size / 2;
    }

    public RemoteButtonSpec Spec => _spec;
    public IAsyncRelayCommand PressCommand => _pressCommand;

    public string Id => Spec.Id;
    public string Label => _label;
    public double Size => _size;
    public double Left => _left;
    public double Top => _top;

    /// <summary>
    /// The toolkit generates a notifying IsActive property from this field.
    /// </summary>
    [ObservableProperty]
    private bool _isActive;
}
