/*
 * Lets the user build a volume fade or a pitch glide for one sound, either as a one-way ramp or as
 * a rise and fall repeated over cycles, and hands back the steps to add to the script. The caller
 * runs Configure with a FadeContext before showing the window; it seeds the boxes for each kind
 * and sets the pitch range of the sliders. Each change to a value box or check box runs
 * PreviewRamp, which goes through EvaluateBoxes to ReadFadeBoxes or ReadOscillateBoxes and on to
 * SolraNexFade, then shows either a summary or the first problem found. Confirm runs the same
 * evaluation and closes with a FadeResult, while Cancel and Escape close with null. The kind and
 * mode flags, the texts saved for each kind and the context are shared by all of these paths.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using SelsaRa.App.Controls;
using SelsaRa.App.Utils;

namespace SelsaRa.App.Views;

public partial class FadeDialog : Window
{
    /// <summary>
    /// Background of whichever kind or mode button is not selected.
    /// </summary>
    private static readonly IBrush _buttonNormal = Brushes.Transparent;
    /// <summary>
    /// Background of the selected kind or mode button, read once from the window's resources.
    /// </summary>
    private readonly IBrush _fadeTabBrush;
    /// <summary>
    /// Holds fixed values until Configure replaces it; the labels, hints, pitch limits and every
    /// SolraNexFade call read from it.
    /// </summary>
    private FadeContext _context = new("S1", "Sound 1", null, 0,
        FadePlacement.None, null, FadePlacement.None, 0, 10);

    // Whether the rise-and-fall control is being shown rather than the one-way fade.
    private bool _oscillating;

    // Whether the volume or the pitch is being changed.
    private FadeKind _kind;

    // What each control kind's boxes hold while the other kind's boxes are on screen, so that switching
    // between a volume glide and a pitch glide doesn't wipe out what was typed for the glide being left.
    private readonly Dictionary<FadeKind, string[]> _kindValues = new();

    public FadeDialog()
    {
        // Has to run first, because every named control used below is created by it.
        InitializeComponent();

        // If the resource is missing or is not a brush, selected and unselected buttons both stay
        // transparent.
        _fadeTabBrush = this.TryFindResource("AccentOrangeSubtleBrush", out object? found) && found is IBrush brush
            ? brush
            : Brushes.Transparent;
        VolumeKindButton.Click += VolumeKindButton_OnClick;
        PitchKindButton.Click += PitchKindButton_OnClick;
        FadeModeButton.Click += FadeModeButton_OnClick;
        OscillateModeButton.Click += OscillateModeButton_OnClick;
        CancelButton.Click += CancelButton_OnClick;
        ConfirmButton.Click += ConfirmButton_OnClick;
        // Ticking or clearing either box changes the plan, so the preview is rebuilt as well.
        StartPlayCheck.IsCheckedChanged += OnAnyValueInputChanged;
        LeadInCheck.IsCheckedChanged += OnAnyValueInputChanged;
        // Enter and Escape are caught only while one of these boxes has focus, and any text change
        // refreshes the preview.
        foreach (var box in RampBoxes())
        {
            box.KeyDown += OnDialogKeyDown;
            box.TextChanged += OnAnyValueInputChanged;
        }

        // Each pitch row has a box and a slider, and whatever one of them says is put into the other. A
        // whole number typed into the box moves the slider at once; anything below -10 or above the pitch
        // limit is pulled back in.
        foreach (var pair in PitchControlPairs())
        {
            // This writes into the box, which fires the box's own TextChanged and with it the
            // preview, so a slider move updates the preview through its box.
            pair.Slider.ValueChanged += (_, _) => pair.Box.Text = pair.Slider.Value.ToString(CultureInfo.InvariantCulture);
            pair.Box.TextChanged += (_, _) =>
            {
                // The same boxes hold volume percentages in volume mode; only a pitch is clamped.
                if (_kind != FadeKind.Pitch)
                {
                    return;
                }

                // Text that is not a whole number, such as an empty box or a lone minus sign, is
                // left as it is and the slider does not move.
                if (!int.TryParse(pair.Box.Text, NumberStyles.AllowLeadingSign,
                        CultureInfo.InvariantCulture, out int typedLevel))
                {
                    return;
                }

                // For example, with PitchMax 0, typing 7 gives 0: the box is rewritten to "0",
                // this handler runs again for that text, and then the slider moves to 0.
                int keptLevel = Math.Clamp(typedLevel, PitchLimits.Min, _context.PitchMax);
                if (keptLevel != typedLevel)
                {
                    pair.Box.Text = keptLevel.ToString(CultureInfo.InvariantCulture);
                }
                else if (pair.Slider.Value != typedLevel)
                {
                    pair.Slider.Value = typedLevel;
                }
            };
        }

        // Focus waits for Opened, so the boxes already hold the text that Configure put in.
        Opened += (_, _) => FocusFirstBox();
    }

    // Every value box of both panels, in a fixed order.
    private TextBox[] RampBoxes() => new[]
    {
        FromBox, ToBox, OverBox, StepsBox,
        LowBox, HighBox, StepSizeBox,
        CycleBox, CyclesBox
    };

    // Each pitch row's Number box next to its slider, so that one of the pair can be re-read into the other
    // each time the value is changed.
    private (TextBox Box, PitchSlider Slider)[] PitchControlPairs() => new[]
    {
        (FromBox, FromSlider), (ToBox, ToSlider),
        (LowBox, LowSlider), (HighBox, HighSlider)
    };

    /// <summary>
    /// Call this before the window is shown, since the saved texts for both kinds are created only
    /// here.
    /// </summary>
    public void Configure(FadeContext context)
    {
        _context = context;

        // The sliders take -10 up to the highest pitch the sound allows.
        foreach (var pair in PitchControlPairs())
        {
            pair.Slider.Configure(PitchLimits.Min, context.PitchMax, 0);
        }

        // Each array has one entry per box in the order of RampBoxes, so index 0 is From, 1 is To,
        // 4 is Low and 5 is High; entries never set come out as empty boxes.
        _kindValues[FadeKind.Volume] = new string[9];
        _kindValues[FadeKind.Pitch] = new string[9];
        // With no earlier volume level, the volume From box starts empty.
        if (context.StartLevel is int fromLevel)
        {
            _kindValues[FadeKind.Volume][0] =
                SolraNexFade.LevelToPercent(fromLevel).ToString(CultureInfo.InvariantCulture);
        }

        _kindValues[FadeKind.Pitch][0] = context.PitchStart.ToString(CultureInfo.InvariantCulture);
        // To starts 5 away from 0, going up when the sound allows it and down otherwise; if the
        // sound already starts off 0, To returns to 0.
        _kindValues[FadeKind.Pitch][1] =
            (context.PitchStart == 0 ? (context.PitchMax > 0 ? 5 : -5) : 0).ToString(CultureInfo.InvariantCulture);
        _kindValues[FadeKind.Pitch][4] = "-5";
        // High never starts above what the sound allows, so with PitchMax 0 the sweep starts from
        // -5 to 0.
        _kindValues[FadeKind.Pitch][5] =
            Math.Min(5, context.PitchMax).ToString(CultureInfo.InvariantCulture);

        // The dialog always opens on the volume controls.
        LoadOntoActiveControls(FadeKind.Volume);
        UpdateControlsAndDescriptions();
    }

    private void SetControlKind(FadeKind kind)
    {
        if (kind == _kind)
        {
            return;
        }

        // The boxes as they stand are saved under the kind being left, before _kind changes, so
        // that the texts end up under the right kind.
        _kindValues[_kind] = RampBoxes().Select(box => box.Text ?? string.Empty).ToArray();
        _kind = kind;
        LoadOntoActiveControls(kind);
        UpdateControlsAndDescriptions();
    }

    // Puts what was last kept for a control kind back into the boxes.
    private void LoadOntoActiveControls(FadeKind kind)
    {
        // Entries that are null become empty text, because Configure fills only some of them.
        string[] values = _kindValues[kind];
        var boxes = RampBoxes();
        for (int i = 0; i < boxes.Length; i++)
        {
            boxes[i].Text = values[i] ?? string.Empty;
        }
    }

    /// <summary>
    /// Re-labels the whole dialog for the current kind, then runs SetMode so that the hint and the
    /// preview follow too.
    /// </summary>
    private void UpdateControlsAndDescriptions()
    {
        bool glide = _kind == FadeKind.Pitch;
        VolumeKindButton.Background = glide ? _buttonNormal : _fadeTabBrush;
        PitchKindButton.Background = glide ? _fadeTabBrush : _buttonNormal;
        FadeModeButton.Content = glide ? "Glide" : "Fade";
        IntroText.Text = glide
            ? "Glide " + _context.ChannelName + "'s pitch up or down, or sweep it up and down like a siren. "
            + "It is written as a run of Pitch steps, with waits between them."
            : "Change " + _context.ChannelName + "'s volume gradually. It is written as a run of "
            + "Volume steps, with waits between them.";

        // A volume is typed into the boxes, a pitch is set on the sliders.
        foreach (var pair in PitchControlPairs())
        {
            // The boxes are only hidden in pitch mode: the slider keeps writing into them, and
            // ReadEnd still reads the pitch from the box text.
            pair.Box.IsVisible = !glide;
            pair.Slider.IsVisible = glide;
        }

        FromLabel.Text = glide ? "From (pitch)" : "From (% of full)";
        ToLabel.Text = glide ? "To (pitch)" : "To (% of full)";
        LowLabel.Text = glide ? "Low (pitch)" : "Low (% of full)";
        HighLabel.Text = glide ? "High (pitch)" : "High (% of full)";
        StepSizeLabel.Text = glide ? "Step size (pitch)" : "Step size (%)";
        StepSizeBox.PlaceholderText = glide ? "e.g. 1" : "e.g. 5";

        // The Play check box counts only when it is visible (see BeginWithPlay), so a tick left
        // over from the other kind has no effect.
        StartPlayCheck.IsVisible = !glide && _context.Placement == FadePlacement.CanAddPlay;
        // The lead-in is offered only for a pitch glide whose Play is added or comes below, and
        // only when a volume above 0 is already known.
        LeadInCheck.IsVisible =
            glide && _context.PitchPlacement is FadePlacement.PlayBelow or FadePlacement.CanAddPlay
            && _context.StartLevel is > 0;
        StartPlayCheck.Content = "Start " + _context.ChannelName + " with the fade (adds a Play step)";
        SetMode(_oscillating);
    }

    private void SetMode(bool oscillating)
    {
        _oscillating = oscillating;
        FadeModeButton.Background = oscillating ? _buttonNormal : _fadeTabBrush;
        OscillateModeButton.Background = oscillating ? _fadeTabBrush : _buttonNormal;
        FadePanel.IsVisible = !oscillating;
        OscillatePanel.IsVisible = oscillating;
        HintText.Text = _kind == FadeKind.Pitch
            ? PitchTabHintText(oscillating) : VolumeTabHintText(oscillating);
        // Changing the mode swaps the panel, and with it the boxes being read, so the preview is
        // rebuilt.
        PreviewRamp();
    }

    private string VolumeTabHintText(bool oscillating)
    {
        if (oscillating)
        {
            return "The volume rises from low to high and falls back again, over and over, and ends on "
                + "low. Every change is its own step in the script, and a script can hold "
                + $"{SolraNexTimeline.MaxSteps:N0} steps, so very long runs use that up.";
        }

        // With no known volume, the hint says so instead of quoting a start level.
        if (_context.StartLevel is not int startLevel)
        {
            return "There is no Volume step above this spot, so the unit starts at whatever volume it "
                + "already has. From is written as the first step.";
        }

        int startPercent = SolraNexFade.LevelToPercent(startLevel);
        return $"Starts from the last Volume step above ({startPercent}%, level {startLevel}). Change "
            + "From to start somewhere else.";
    }

    private string PitchTabHintText(bool oscillating)
    {
        // A PitchMax below PitchLimits.Max marks a sound that can only go lower, and it gets its
        // own hint.
        string hint = oscillating
            ? "The pitch rises from low to high and falls back again, over and over, and ends on low, like a "
              + "siren. "
            : _context.PitchMax < PitchLimits.Max
                ? $"{_context.ChannelName}'s sound is a .32b file, which can only go lower: 0 is normal and "
                  + "-10 is 30% lower. Each step changes the pitch by about 3%. From starts at the sound's "
                  + $"pitch here ({_context.PitchStart}); move it to start somewhere else. "
                : "Pitch runs from -10 to 10 and 0 is normal. Each step changes the pitch by about 3%, so -10 "
                  + "is 30% lower and 10 is 30% higher. From starts at the sound's pitch here "
                  + $"({_context.PitchStart}); move it to start somewhere else. ";

        // The second part of the hint says where the glide is placed relative to Play; any other
        // placement gets the note on the script's step limit instead.
        string placement = _context.PitchPlacement switch
        {
            FadePlacement.PlayBelow =>
                "The Play that follows this spot comes first, then the glide, because every Play resets the "
                    + "pitch.",
            FadePlacement.CanAddPlay => _context.ChannelName
                + " isn't playing here, so a Play is added first: every Play resets the pitch.",
            _ => "Every change is its own step in the script, and a script can hold "
                + $"{SolraNexTimeline.MaxSteps:N0} steps, so very long runs use that up."
        };

        return hint + placement;
    }

    private void OnDialogKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Enter behaves the same as the Confirm button, so the dialog closes only when the
            // plan is valid and otherwise shows the error.
            ConfirmButton_OnClick(null, null);
            return;
        }

        if (e.Key == Key.Escape)
        {
            // Closing with null tells the caller that nothing is to be added, as Cancel does.
            Close(null);
        }
    }

    private void VolumeKindButton_OnClick(object? sender, RoutedEventArgs e)
    {
        SetControlKind(FadeKind.Volume);
    }

    private void PitchKindButton_OnClick(object? sender, RoutedEventArgs e)
    {
        SetControlKind(FadeKind.Pitch);
    }

    private void FadeModeButton_OnClick(object? sender, RoutedEventArgs e)
    {
        SetMode(false);
    }

    private void OscillateModeButton_OnClick(object? sender, RoutedEventArgs e)
    {
        SetMode(true);
    }

    private void CancelButton_OnClick(object? sender, RoutedEventArgs e)
    {
        Close(null);
    }

    private void OnAnyValueInputChanged(object? sender, RoutedEventArgs e)
    {
        PreviewRamp();
    }

    private void FocusFirstBox()
    {
        // Low in the rise-and-fall mode; otherwise From while it is empty, or To once From has
        // been filled in by Configure.
        TextBox first = _oscillating ? LowBox : string.IsNullOrEmpty(FromBox.Text) ? FromBox : ToBox;
        first.Focus();
        first.SelectAll();
    }

    /// <summary>
    /// Runs on every edit, so it must not throw on half-typed input.
    /// </summary>
    private void PreviewRamp()
    {
        Evaluation previewState = EvaluateBoxes();
        FadePlan? plan = previewState.Plan;
        string? error = previewState.Problem;
        string? summary = previewState.Summary;
        // Incomplete input, with no plan and no problem, clears the preview and hides any earlier
        // error instead of showing one.
        PreviewText.Text = plan == null ? string.Empty : summary;
        if (plan == null && error != null)
        {
            ShowError(error);
        }
        else
        {
            ErrorText.IsVisible = false;
        }
    }

    private void ConfirmButton_OnClick(object? sender, RoutedEventArgs? e)
    {
        Evaluation finishState = EvaluateBoxes();
        FadePlan? plan = finishState.Plan;
        string? error = finishState.Problem;
        if (plan == null)
        {
            // A null problem means some boxes are still empty, and it gets this general message.
            ShowError(error ?? "Fill in all the boxes above first.");
            return;
        }

        // The commands are copied into a new list for the result, which the caller receives from
        // the closed dialog.
        Close(new FadeResult(plan.RowBeforePlay,
            plan.Commands.ToList(), plan.Placement));
    }

    private Evaluation EvaluateBoxes()
    {
        // This is checked before any box is read, so a pitch glide with no sound chosen always
        // shows this message.
        if (_kind == FadeKind.Pitch && _context.PitchPlacement == FadePlacement.Unavailable)
        {
            return new Evaluation(null,
                "A pitch changes a sound while it plays. Choose a sound for "
                    + _context.ChannelName + " first, then add the glide.");
        }

        return _oscillating ? ReadOscillateBoxes() : ReadFadeBoxes();
    }

    private Evaluation ReadFadeBoxes()
    {
        // All three are read before anything is checked, so that a single message can be picked,
        // in the order From, To, How long.
        Reading from = ReadEnd(FromBox, "From");
        Reading to = ReadEnd(ToBox, "To");
        var (time, timeProblem) = ReadTime(OverBox, "How long");
        if (from.Problem != null || to.Problem != null || timeProblem != null)
        {
            return new Evaluation(null, from.Problem ?? to.Problem ?? timeProblem!);
        }

        // The placeholder shows the largest step count SolraNexFade allows, for example "Auto
        // (20)", once From, To and the time are all known.
        StepsBox.PlaceholderText = from.Level is int autoFrom && to.Level is int autoTo && time is int autoSeconds
            && SolraNexFade.MaxRampSteps(autoFrom, autoTo, autoSeconds) is var max && max > 0
            ? $"Auto ({max})"
            : "Auto";

        // Any empty box gives no plan and no error, so the preview stays blank until everything is
        // filled in.
        if (from.Level is not int fromLevel || to.Level is not int toLevel || time is not int seconds)
        {
            return new Evaluation(null, null);
        }

        string stepsText = StepsBox.Text?.Trim() ?? string.Empty;
        int? chosenSteps = null;
        if (stepsText.Length > 0)
        {
            // NumberStyles.None rejects a sign, so "-3" and "+3" fail here the same way "0" fails
            // the check for at least 1.
            if (!int.TryParse(stepsText, NumberStyles.None, CultureInfo.InvariantCulture, out int typed) || typed < 1)
            {
                return new Evaluation(null, "Steps must be a whole number of 1 or more, or left empty.");
            }

            chosenSteps = typed;
        }

        // The level the sound is at here: the pitch it starts at, or the last volume level, which
        // may be null.
        int? currentLevel = _kind == FadeKind.Pitch ? _context.PitchStart : _context.StartLevel;
        // When no earlier volume is known the null never equals the typed level, so From counts as
        // different.
        bool fromDiffers = currentLevel != fromLevel;
        // Step count, timing and placement are worked out inside SolraNexFade; an empty Steps box
        // passes null and the count is left to SolraNexFade.
        var plan = SolraNexFade.Ramp(_context, fromLevel, toLevel,
            seconds, chosenSteps, fromDiffers, BeginWithPlay(), _kind, LeadsIn());

        if (plan.Error != null)
        {
            return new Evaluation(null, plan.Error);
        }

        string summary = $"From {from.Display} to {to.Display} over {FormatDuration(seconds)}.\n"
                         + $"{DescribePlan(plan)}";
        return new Evaluation(plan, null, summary);
    }

    private Evaluation ReadOscillateBoxes()
    {
        Reading low = ReadEnd(LowBox, "Low");
        Reading high = ReadEnd(HighBox, "High");
        var (step, stepProblem) = ReadStepSize();
        var (oneSwing, swingProblem) = ReadTime(CycleBox, "One cycle takes");
        var (swings, swingsProblem) = ReadWholeCount(CyclesBox, "Number of cycles");

        // The first problem found wins, in the order the boxes appear on the panel.
        string? error = low.Problem ?? high.Problem ?? stepProblem ?? swingProblem ?? swingsProblem;
        if (error != null)
        {
            return new Evaluation(null, error);
        }

        // As in the fade panel, any empty box just leaves the preview blank.
        if (low.Level is not int lowLevel || high.Level is not int highLevel || step is not int stepSize ||
            oneSwing is not int swingSeconds || swings is not int swingCount)
        {
            return new Evaluation(null, null);
        }

        var plan = SolraNexFade.Oscillate(_context, lowLevel, highLevel, stepSize, swingSeconds,
            swingCount, BeginWithPlay(), _kind, LeadsIn());
        if (plan.Error != null)
        {
            return new Evaluation(null, plan.Error);
        }

        string loopText = swingCount == 1 ? "1 cycle" : $"{swingCount} cycles";
        string unitWord = _kind == FadeKind.Pitch ? "step" : "level";
        // With step 3, one cycle of 90 seconds and 4 cycles, this reads "in steps of 3 levels: 4
        // cycles of 1 min 30 s, 6 min in all."
        string summary = $"Between {low.Display} and {high.Display} in steps of {stepSize} {unitWord}"
                         + $"{(stepSize == 1 ? string.Empty : "s")}: {loopText} of "
                         + $"{FormatDuration(swingSeconds)}, {FormatDuration(swingSeconds * swingCount)} "
                         + $"in all.\n{DescribePlan(plan)}";
        return new Evaluation(plan, null, summary);
    }

    // Whether a Play is to be added at the start of the fade.
    private bool BeginWithPlay() =>
        StartPlayCheck.IsVisible && StartPlayCheck.IsChecked == true;

    /// <summary>
    /// Like BeginWithPlay, the lead-in counts only while its check box is visible.
    /// </summary>
    private bool LeadsIn() =>
        LeadInCheck.IsVisible && LeadInCheck.IsChecked == true;

    // What the plan adds to the script, and in which order.
    private static string DescribePlan(FadePlan plan)
    {
        // Builds one line of counts; with 12 change steps, 11 waits, a Play and TotalSteps 24 it
        // reads "Adds 12 volume steps and 11 waits, plus a Play (24 steps)."
        string unit = plan.Kind == FadeKind.Pitch ? "pitch" : "volume";
        string changes = plan.ChangeSteps == 1 ? "1 " + unit + " step" : $"{plan.ChangeSteps:N0} {unit} steps";
        string waits = plan.WaitSteps == 0
            ? string.Empty
            : plan.WaitSteps == 1 ? " and 1 wait" : $" and {plan.WaitSteps:N0} waits";
        string play = plan.AddsPlay ? ", plus a Play" : string.Empty;
        string text = $"Adds {changes}{waits}{play} ({plan.TotalSteps:N0} steps).";

        // A pitch plan gets its own order note, and a lead-in takes the place of the placement
        // note.
        if (plan.Kind == FadeKind.Pitch)
        {
            if (plan.LeadIn)
            {
                return text + "\nOrder: volume 0, Play, the first pitch, then the volume back up, so the sound "
                    + "starts silent and the pitch doesn't jump.";
            }

            return text + plan.Placement switch
            {
                FadePlacement.PlayBelow =>
                    "\nThe glide goes after the Play that follows this spot, because every Play resets the pitch.",
                FadePlacement.AddedPlay => "\nA Play is added first, because every Play resets the pitch.",
                _ => string.Empty
            };
        }

        // For a volume plan, the order note names the first volume when RowBeforePlay holds one;
        // PlayingAbove adds a note only in that case.
        string order = plan.Placement switch
        {
            FadePlacement.AddedPlay => plan.RowBeforePlay is { } addedRow
                ? "\nOrder: volume " + addedRow.Value + ", then Play, then the fade."
                : "\nA Play is added first, then the fade.",
            FadePlacement.PlayBelow => plan.RowBeforePlay is { } belowRow
                ? "\nThe first step (volume " + belowRow.Value + ") goes in front of the Play that follows, "
                  + "and the rest of the fade goes after that Play."
                : "\nThe fade goes after the Play that follows this spot.",
            FadePlacement.PlayingAbove when plan.RowBeforePlay is { } aboveRow =>
                "\nThe first step (volume " + aboveRow.Value + ") goes just before Play, so the sound starts "
                + "at that volume.",
            _ => string.Empty
        };

        return text + order;
    }

    /// <summary>
    /// Returns the level used for planning, a text shown in the summary, and a problem; an empty
    /// box gives none of the three.
    /// </summary>
    private Reading ReadEnd(TextBox box, string name)
    {
        string typed = box.Text?.Trim() ?? string.Empty;
        if (typed.Length == 0)
        {
            return new Reading(null, null, null);
        }

        // A pitch must be a whole number from PitchLimits.Min up to the sound's PitchMax, and the
        // message is chosen according to whether the sound can go above 0.
        if (_kind == FadeKind.Pitch)
        {
            if (!int.TryParse(typed, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int chosenLevel) ||
                chosenLevel < PitchLimits.Min || chosenLevel > _context.PitchMax)
            {
                return new Reading(null, null,
                    _context.PitchMax < PitchLimits.Max
                        ? $"{name} must be from -10 to 0 (0 is normal pitch; this sound can't go above it)."
                        : $"{name} must be a whole number from -10 to 10 (0 is normal pitch).");
            }

            // The format shows a sign on nonzero values: 3 gives "pitch +3", -4 gives "pitch -4",
            // 0 gives "pitch 0".
            return new Reading(chosenLevel, $"pitch {chosenLevel:+0;-0;0}", null);
        }

        // A trailing percent sign and any spaces before it are dropped, so "50 %" and "50" read
        // the same.
        typed = typed.TrimEnd('%').Trim();
        // NaN is rejected here, and infinities fail the range check below.
        if (!double.TryParse(typed, NumberStyles.Float, CultureInfo.InvariantCulture,
                out double percent) || double.IsNaN(percent))
        {
            return new Reading(null, null, $"{name} must be a number from 0 to 100.");
        }

        if (percent is < 0 or > 100)
        {
            return new Reading(null, null, $"{name} must be between 0 and 100 (percent of full volume).");
        }

        // The level goes to SolraNexFade, while the summary shows the percent as typed together
        // with its level.
        int level = SolraNexFade.PercentToLevel(percent);
        return new Reading(level,
            $"{percent.ToString(CultureInfo.InvariantCulture)}% (level {level})", null);
    }

    /// <summary>
    /// Returns the step size in the same units as the Low and High levels.
    /// </summary>
    private (int? Level, string? Problem) ReadStepSize()
    {
        if (_kind == FadeKind.Pitch)
        {
            return ReadWholeCount(StepSizeBox, "Step size");
        }

        // Volume step sizes are typed as percent, in the same way as Low and High.
        string typed = StepSizeBox.Text?.Trim().TrimEnd('%').Trim() ?? string.Empty;
        if (typed.Length == 0)
        {
            return (null, null);
        }

        if (!double.TryParse(typed, NumberStyles.Float, CultureInfo.InvariantCulture,
                out double percent) || double.IsNaN(percent) ||
            percent < 0 || percent > 100)
        {
            return (null, "Step size must be a number from 0 to 100 (percent of full volume).");
        }

        // The step is at least one level, so 0% or a percent too small to reach one level still
        // moves the volume.
        return (Math.Max(1, SolraNexFade.PercentToLevel(percent)), null);
    }

    // A length of time in seconds, such as 90 seconds, 1 minute 30 seconds or 1:30. A box left empty gives
    // no value and no problem.
    private static (int? Seconds, string? Problem) ReadTime(TextBox box, string name)
    {
        string typed = box.Text?.Trim() ?? string.Empty;
        if (typed.Length == 0)
        {
            return (null, null);
        }

        // TryParseDuration reads the text, and durations under one second are rejected too.
        if (!SolraNexFade.TryParseDuration(typed, out int seconds) || seconds < 1)
        {
            return (null, name + ": enter a length of time such as 90 seconds, 2 minutes, 1 minute 30 seconds "
                          + "or 1:30 (minutes:seconds).");
        }

        return (seconds, null);
    }

    // A whole number of 1 or more. A box left empty gives no value and no problem.
    private static (int? Count, string? Problem) ReadWholeCount(TextBox box, string name)
    {
        string typed = box.Text?.Trim() ?? string.Empty;
        if (typed.Length == 0)
        {
            return (null, null);
        }

        // NumberStyles.None allows only digits, so signs and thousands separators are rejected,
        // and 0 fails the check for at least 1.
        if (!int.TryParse(typed, NumberStyles.None, CultureInfo.InvariantCulture, out int count) || count < 1)
        {
            return (null, name + " must be a whole number of 1 or more.");
        }

        return (count, null);
    }

    // A length in seconds as hours, minutes and seconds, like 1 h 2 min 30 s.
    private static string FormatDuration(int seconds)
    {
        var parts = new List<string>();
        int hours = seconds / 3600;
        int minutes = seconds % 3600 / 60;
        int restSeconds = seconds % 60;
        if (hours > 0)
        {
            parts.Add($"{hours} h");
        }

        if (minutes > 0)
        {
            parts.Add($"{minutes} min");
        }

        // Parts that are zero are left out: 3600 gives "1 h", and 0 gives "0 s" so that the text
        // is never empty.
        if (restSeconds > 0 || parts.Count == 0)
        {
            parts.Add($"{restSeconds} s");
        }

        return string.Join(" ", parts);
    }

    private void ShowError(string text)
    {
        ErrorText.Text = text;
        ErrorText.IsVisible = true;
    }

    /// <summary>
    /// A null Plan with a null Problem means the input is not complete yet, and it is not treated
    /// as an error; Summary is set only alongside a Plan.
    /// </summary>
    private sealed record Evaluation(FadePlan? Plan, string? Problem, string? Summary = null);

    /// <summary>
    /// Level is the value passed on to SolraNexFade. For volume that is the level converted from
    /// the percent, and Display shows both the percent and the level.
    /// </summary>
    private readonly record struct Reading(int? Level, string? Display, string? Problem);
}
