/*
 * Wraps a slider as an integer pitch picker with a text readout. Configure and the Value setter
 * write the slider with the suppress flag raised, so OnSliderChanged ignores those writes and only
 * user changes raise ValueChanged. Every path refreshes the readout through Describe, and Value
 * reads back the rounded slider position.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace SelsaRa.App.Controls;

public partial class PitchSlider : UserControl
{
    private bool suppress;

    public PitchSlider()
    {
        InitializeComponent();
        Track.PropertyChanged += this.OnSliderChanged;
        UpdateReadout();
    }

    /// <summary>Pitch steps. The slider is the source of truth.</summary>
    public int Value
    {
        get => (int)Math.Round(Track.Value);
        set
        {
            suppress = true;
            // Out-of-range values are clamped, so 15 on a -12..12 range becomes 12.
            Track.Value = Math.Clamp(value, (int)Track.Minimum, (int)Track.Maximum);
            suppress = false;
            UpdateReadout();
        }
    }

    public event EventHandler? ValueChanged;

    public void Configure(int min, int max, int value)
    {
        suppress = true;
        Track.Minimum = min;
        Track.Maximum = max;
        Track.Value = Math.Clamp(value, min, max);
        suppress = false;
        // A range like -10..10 shows a middle "0 = normal" label, while a range like -10..0 labels
        // its high end as normal.
        bool symmetric = min == -max;
        LowText.Text = "Lower";
        MidText.IsVisible = symmetric;
        MidText.Text = "0 = normal";
        HighText.Text = symmetric ? "Higher" : "0 = normal";
        UpdateReadout();
    }

    public static string Describe(int pitch)
    {
        if (pitch == 0) return "0: normal pitch";
        // Each step counts as about 3%, so -4 gives "-4: about 12% lower".
        int percent = Math.Abs(pitch) * 3;
        return pitch > 0 ? $"+{pitch}: about {percent}% higher" : $"{pitch}: about {percent}% lower";
    }

    private void UpdateReadout()
    {
        ReadoutText.Text = Describe(Value);
    }

    private void OnSliderChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == RangeBase.ValueProperty && !suppress)
        {
            UpdateReadout();
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
