/*
 * A modal window that asks how long a script should wait, either as an amount in one time unit or,
 * when a playback context is given, as a number of times to play a sound. The constructor wires
 * the buttons and keys, and then Configure sets the starting unit, amount, confirm label and
 * context, and always starts in time mode. Confirm closes the window with a list of (unit, amount)
 * pairs: one pair in time mode, or one pair per planner step in reps mode. Cancel or Escape closes
 * it with null. Reps input is checked again on each text change, so the preview and the error stay
 * current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using SelsaRa.App.Models;
using SelsaRa.App.Utils;

namespace SelsaRa.App.Views;

public partial class WaitDialog : Window
{
    /// <summary>
    /// Upper bound for repetitions, shared by the parse check, the error text and the hint.
    /// </summary>
    private const int MaxRepetitions = 999;

    private static readonly IBrush UnselectedBrush = Brushes.Transparent;

    /// <summary>
    /// Keys are the unit names that serve as both the selection state and the unit returned by
    /// Confirm. Configure ignores an initial unit that is not a key here.
    /// </summary>
    private static readonly Dictionary<string, (int Min, int Max)> UnitRanges = new()
    {
        ["SECONDS"] = (1, 59),
        ["MINUTES"] = (1, 59),
        ["HOURS"] = (1, 4)
    };

    private readonly IBrush _selectedBrush;
    private string _unit = "SECONDS";
    private PlayForContext? _context;
    private bool _repsMode;

    public WaitDialog()
    {
        InitializeComponent();
        // Falls back to Transparent when the resource is missing or is not a brush, and then
        // selected and unselected buttons look the same.
        _selectedBrush = this.TryFindResource("AccentOrangeSubtleBrush", out var accent) && accent is IBrush accentBrush
            ? accentBrush
            : Brushes.Transparent;
        SecondsButton.Click += (_, _) => SelectUnit("SECONDS");
        MinutesButton.Click += (_, _) => SelectUnit("MINUTES");
        HoursButton.Click += (_, _) => SelectUnit("HOURS");
        TimeModeButton.Click += (_, _) => SetMode(false);
        RepsModeButton.Click += (_, _) => SetMode(true);
        CancelButton.Click += (_, _) => Close(null);
        ConfirmButton.Click += (_, _) => Confirm();
        AmountTextBox.KeyDown += OnTextBoxKeyDown;
        RepsTextBox.KeyDown += OnTextBoxKeyDown;
        RepsTextBox.TextChanged += (_, _) => UpdateRepsPreview();
        // Gives _unit, the button backgrounds and the range hint valid values before Configure
        // runs.
        SelectUnit("SECONDS");
        Opened += OnOpened;
    }

    public void Configure(string? initialUnit, int? initialAmount, string confirmButtonText,
        PlayForContext? context)
    {
        ConfirmButton.Content = confirmButtonText;

        if (initialUnit != null && UnitRanges.ContainsKey(initialUnit))
        {
            SelectUnit(initialUnit);
        }

        if (initialAmount.HasValue)
        {
            AmountTextBox.Text = initialAmount.Value.ToString();
        }

        _context = context;
        // Without a context the mode buttons are hidden, so only time mode can be reached.
        ModePanel.IsVisible = context != null;
        // Resets to time mode on each call, which also leaves OnOpened focusing the amount box.
        SetMode(false);
    }

    private void SetMode(bool reps)
    {
        // Asking for reps with no context still yields time mode.
        _repsMode = reps && _context != null;
        TimeModeButton.Background = _repsMode ? UnselectedBrush : _selectedBrush;
        RepsModeButton.Background = _repsMode ? _selectedBrush : UnselectedBrush;
        TimePanel.IsVisible = !_repsMode;
        RepsPanel.IsVisible = _repsMode;
        HideError();
        if (_repsMode)
        {
            IntroText.Text = "Play the sound a number of times before the script moves on.";
            // When a reason is set, it replaces the sound description, and the entry box and hint
            // are hidden.
            bool available = _context!.UnavailableReason == null;
            RepsSoundText.Text = available
                ? $"{_context.SoundName} is {FormatSeconds(_context.Length.TotalSeconds)} long."
                : _context.UnavailableReason;
            RepsTextBox.IsVisible = available;
            RepsHintText.IsVisible = available;
            RepsHintText.Text = $"1 to {MaxRepetitions}. The sound loops without a gap while the script waits.";
            UpdateRepsPreview();
            RepsTextBox.Focus();
            return;
        }

        IntroText.Text = "How long before the script moves to the next step?";
        AmountTextBox.Focus();
    }

    private void SelectUnit(string unit)
    {
        _unit = unit;
        SecondsButton.Background = unit == "SECONDS" ? _selectedBrush : UnselectedBrush;
        MinutesButton.Background = unit == "MINUTES" ? _selectedBrush : UnselectedBrush;
        HoursButton.Background = unit == "HOURS" ? _selectedBrush : UnselectedBrush;

        var (min, max) = UnitRanges[unit];
        RangeHintText.Text = $"{min} to {max}";
        HideError();
    }

    private void OnTextBoxKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close(null);
            return;
        }

        if (e.Key == Key.Enter)
        {
            Confirm();
        }
    }

    /// <summary>
    /// Validates the reps panel and builds the ordered WAIT_N steps. A ready result lists every
    /// step the apply makes, so the preview can show the exact planner output before Apply.
    /// </summary>
    private (List<ScriptCommand>? steps, string? error, string? preview) BuildRepetitionSteps()
    {
        var context = _context;
        if (context == null || context.UnavailableReason != null)
        {
            return (null, _context?.UnavailableReason, null);
        }

        string raw = RepsTextBox.Text?.Trim() ?? string.Empty;
        if (raw.Length == 0)
        {
            // Nothing typed yet - leave the message empty rather than shouting at a new user
            return (null, null, null);
        }

        // NumberStyles.None rejects signs, spaces and separators, so "-3" or "1,000" gets the
        // range message rather than a parse.
        if (!int.TryParse(raw, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out int repetitions)
            || repetitions < 1 || repetitions > MaxRepetitions)
        {
            return (null, $"Enter a whole number from 1 to {MaxRepetitions}.", null);
        }

        var duration = context.Length;
        // Passing 0 as seconds already played gives the full cover for the rule line, and the
        // second call gives what is still left to wait. For a 2.5 s sound played 3 times, the rule
        // reads "2.5 s x 3 = 7.5 s, rounded up to …" followed by the planner's figure.
        long coveredInFull = SolraNexTimeline.RepetitionWaitSeconds(duration, repetitions, 0);
        long remaining = SolraNexTimeline.RepetitionWaitSeconds(duration, repetitions,
            context.SecondsAlreadyPlayed);
        string timesText = repetitions == 1 ? "once" : $"{repetitions} times";
        string rule = $"{FormatSeconds(duration.TotalSeconds)} x {repetitions} = {FormatSeconds(duration.TotalSeconds * repetitions)}, " +
                      $"rounded up to {coveredInFull} s so the last time finishes.";

        // Nothing is left to wait, so no steps are returned, but the rule is still handed back as
        // the preview.
        if (remaining < 1)
        {
            return (null, $"The steps since Play already cover {context.SecondsAlreadyPlayed} s, " +
                          $"enough for {timesText}. No wait is needed.", rule);
        }

        var steps = SolraNexTimeline.WaitSteps(remaining);
        string already = context.SecondsAlreadyPlayed <= 0
            ? string.Empty
            : $" {context.SecondsAlreadyPlayed} s has already played since Play.";
        string preview = rule + already + "\nAdds: " + string.Join(", ", steps.Select(s => s.Summary));
        return (steps, null, preview);
    }

    private void UpdateRepsPreview()
    {
        if (!_repsMode)
        {
            return;
        }

        var (_, error, preview) = BuildRepetitionSteps();
        RepsPreviewText.Text = preview ?? string.Empty;
        // An unavailable reason already shows in RepsSoundText, so it is not repeated as an error.
        if (error != null && _context?.UnavailableReason == null)
        {
            ShowError(error);
        }
        else
        {
            HideError();
        }
    }

    private void Confirm()
    {
        if (_repsMode)
        {
            var (steps, error, _) = BuildRepetitionSteps();
            if (steps == null)
            {
                // Error is null only when the box is empty, so a fallback prompt is shown instead.
                ShowError(error ?? "Enter how many times.");
                return;
            }

            // Turns each planner step back into a (unit, amount) pair. For example, keyword
            // "WAIT_MINUTES" with identifier "2" becomes ("MINUTES", 2). This needs every step
            // keyword to start with WAIT_ and every identifier to be a whole number.
            Close(steps.Select(s => (s.Keyword.Substring("WAIT_".Length),
                int.Parse(s.Identifier, System.Globalization.CultureInfo.InvariantCulture))).ToList());
            return;
        }

        var (min, max) = UnitRanges[_unit];
        // Unlike the reps box, this parse uses the current culture's default integer style. A
        // negative number parses and is then caught by the range check.
        if (!int.TryParse(AmountTextBox.Text?.Trim(), out int amount))
        {
            ShowError("Enter a whole number, for example 5.");
            return;
        }

        if (amount < min || amount > max)
        {
            ShowError($"Use a number from {min} to {max} ({_unit.ToLowerInvariant()}).");
            return;
        }

        // A one-element list keeps the result the same shape as in reps mode.
        Close(new List<(string Unit, int Amount)> { (_unit, amount) });
    }

    /// <summary>Invariant so the comma-decimal cultures don't mangle it</summary>
    private static string FormatSeconds(double seconds) =>
        seconds.ToString("0.0#", System.Globalization.CultureInfo.InvariantCulture) + " s";

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.IsVisible = true;
    }

    private void HideError() => ErrorText.IsVisible = false;

    private void OnOpened(object? sender, EventArgs e)
    {
        // Runs once the window is shown, and it selects any existing text so that typing replaces
        // the initial amount.
        var focus = _repsMode ? RepsTextBox : AmountTextBox;
        focus.Focus();
        focus.SelectAll();
    }
}
