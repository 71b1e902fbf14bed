using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using SelsaRa.App.Utils;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SelsaRa.App.Views;

/// <summary>
/// Read-only popup for verification only. OK just closes this explanation.
/// </summary>
public partial class ScriptAnalysisDialog : Window
{
    public ScriptAnalysisDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Populates the dialog from a plain-English narrative + verdict.
    /// <paramref name="title"/> is supplied by the caller.
    /// </summary>
    public void Configure(string title, ScriptAnalysis analysis)
    {
        Title = title;
        VerdictText.Text = analysis.Verdict;

        // Verdict colour keyed off the analysis' own signal state.
        var verdictKey = analysis.HasIssues
            ? "WarningBrush"
            : analysis.IsEmpty
                ? "TextSecondaryBrush"
                : "SuccessBrush";
        // HasIssues is checked first, so a result with issues shows the warning colour even if
        // IsEmpty is also set; the fixed brush is used only when the theme has no such key.
        VerdictText.Foreground = ResolveBrush(verdictKey, Brushes.White);

        // Issues section only when there is at least one issue.
        IssuesBorder.IsVisible = analysis.HasIssues;
        // Clearing first keeps a second Configure call on the same dialog from stacking rows from
        // the earlier analysis.
        IssuesPanel.Children.Clear();
        foreach (var issue in analysis.Issues)
        {
            AddTwoColumnRow(IssuesPanel, "•", issue,
                14, ResolveBrush("WarningBrush", Brushes.Orange),
                ResolveBrush("WarningBrush", Brushes.Orange),
                12);
        }

        // Tips section -- specific recommendations next to the issues above.
        TipsBorder.IsVisible = analysis.Tips.Count > 0;
        TipsPanel.Children.Clear();
        foreach (var tip in analysis.Tips)
        {
            AddTwoColumnRow(TipsPanel, "•", tip,
                14, ResolveBrush("InfoBrush", Brushes.LightBlue),
                ResolveBrush("InfoBrush", Brushes.LightBlue),
                12);
        }

        // Numbered steps become two-column rows; un-numbered lines are collected for the footer.
        StepsPanel.Children.Clear();
        var preamble = new List<string>();
        // Lines are split on '\n' and a trailing '\r' is dropped, so both "\n" and "\r\n"
        // narratives give the same rows.
        foreach (var rawLine in analysis.Narrative.Split('\n').Select(l => l.TrimEnd('\r')))
        {
            // Blank lines are skipped entirely; they never reach the footer, so it holds no empty
            // lines.
            if (string.IsNullOrWhiteSpace(rawLine)) continue;
            var m = NumberedStepHeaderRegex.Match(rawLine);
            // A line such as "2. [Copy] Write file" becomes the label "2.  Copy" and the text
            // "Write file"; any line not in that shape goes to the footer instead.
            if (m is { Success: true })
            {
                AddTwoColumnRow(StepsPanel,
                    $"{m.Groups[1].Value}.  {m.Groups[2].Value}",
                    m.Groups[3].Value,
                    104,
                    ResolveBrush("TextMutedBrush", Brushes.Gray),
                    ResolveBrush("TextPrimaryBrush", Brushes.White),
                    13);
            }
            else
            {
                preamble.Add(rawLine);
            }
        }
        // The steps heading shows only when at least one line matched the numbered form.
        StepsHeader.IsVisible = StepsPanel.Children.Count > 0;

        FooterText.Text = string.Join("\n", preamble);
        // Unmatched lines keep their order, joined by "\n"; with none the footer is hidden.
        FooterText.IsVisible = preamble.Count > 0;
    }

    /// <summary>
    /// The bracketed tag uses a lazy match, so "1. [A] x [B]" takes "A" as the tag and "x [B]" as
    /// the text; the number must start the line.
    /// </summary>
    private static readonly Regex NumberedStepHeaderRegex =
        new(@"^(\d+)\.\s+\[(.+?)\]\s+(.*)$", RegexOptions.Compiled);

    /// <summary>
    /// Adds a two-column row (label | description) to the given panel.
    /// </summary>
    private static void AddTwoColumnRow(Panel parent, string leftLabel, string rightText,
        double leftWidth, IBrush leftBrush, IBrush rightBrush, double fontSize)
    {
        // A fixed-pixel left column keeps labels aligned across rows, and the star column gives
        // the wrapping text the rest of the width.
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(leftWidth, GridUnitType.Pixel),
                new ColumnDefinition(1, GridUnitType.Star)
            }
        };

        grid.Children.Add(new TextBlock
        {
            Text = leftLabel,
            FontSize = fontSize,
            Foreground = leftBrush
        });

        var rightTextBlock = new TextBlock
        {
            Text = rightText,
            FontSize = fontSize,
            Foreground = rightBrush,
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetColumn(rightTextBlock, 1);
        grid.Children.Add(rightTextBlock);

        parent.Children.Add(grid);
    }

    /// <summary>Resolves a themed brush by key, falling back to a fixed brush.</summary>
    private IBrush ResolveBrush(string key, IBrush fallback)
    {
        // Looking up by ActualThemeVariant picks the brush for the current light or dark theme; a
        // key that resolves to something other than a brush also gets the fallback.
        if (this.TryFindResource(key, ActualThemeVariant, out var resource)
            && resource is IBrush brush)
        {
            return brush;
        }
        return fallback;
    }

    private void OkButton_OnClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>Keyboard: Escape closes the dialog.</summary>
    private void Dialog_OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
        }
    }

    private void Dialog_OnOpened(object? sender, EventArgs e)
    {
        // Focusing OK once it loads lets Enter or Space dismiss the dialog without a mouse.
        OkButton.Focus(NavigationMethod.Unspecified);
    }
}
