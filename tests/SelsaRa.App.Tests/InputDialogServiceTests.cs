/*
 * Each test starts a prompt through the service, then waits for the matching dialog to appear over
 * a MainWindowStandIn host. It drives the dialog with Ui clicks, typing and key presses, and then
 * awaits the prompt's answer. Prompts whose task returns no value are mapped to Task<bool> with
 * ContinueWith so they fit the same Answer helper. Besides the confirm and cancel paths, the tests
 * check that unfit input shows an error and keeps the dialog open. A prompt must already have been
 * started when Answer is called, because the dialog it waits for is opened by that prompt.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Microsoft.Extensions.DependencyInjection;
using SelsaRa.App.Models;
using SelsaRa.App.Services;
using SelsaRa.App.Utils;
using SelsaRa.App.Views;

namespace SelsaRa.App.Tests;

/// <summary>
/// The program's IInputDialogService: each prompt opens its dialog over the main window, shows what it was given, and
/// returns what the user answers with its buttons and keys.
/// </summary>
public class InputDialogServiceTests
{
    /// <summary>
    /// The service is resolved from the application's service provider on each access, so
    /// App.Services must be set before a test runs.
    /// </summary>
    private static IInputDialogService Service => App.Services!.GetRequiredService<IInputDialogService>();

    /// <summary>
    /// Awaits host.DialogAsync for a TDialog, passing the title when one is given, and lets the
    /// test act on that dialog. It then awaits the prompt's task, and WaitAsync makes a dialog that
    /// never closes fail after 10 seconds with a TimeoutException instead of hanging the run.
    /// </summary>
    private static async Task<TResult> Answer<TDialog, TResult>(MainWindowStandIn host, Task<TResult> asked, Action<TDialog> answer, string? title = null)
        where TDialog : Window
    {
        var dialog = await host.DialogAsync<TDialog>(title);
        answer(dialog);
        return await asked.WaitAsync(TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// Gathers the Text of every TextBlock among the panel's logical descendants in tree order, so
    /// generated rows can be compared as one flat list.
    /// </summary>
    private static IEnumerable<string?> Texts(Panel panel) => panel.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text);

    [AvaloniaFact]
    public async Task AlertConfirmAndAcknowledge_ShowTheirWords_AndReturnTheAnswer()
    {
        using var host = new MainWindowStandIn();
        // ShowAlertAsync yields no value, so ContinueWith turns its completion into true, and the
        // expected title is passed on for the host to wait for.
        await Answer<AlertDialog, bool>(host, Service.ShowAlertAsync("Radio Channel Set", "Your unit is now on Channel 3.").ContinueWith(_ => true), d =>
        {
            Assert.Equal(("Radio Channel Set", "Your unit is now on Channel 3."), (d.Title, d.MessageText.Text));
            Ui.Press(d, PhysicalKey.Enter);
        }, "Radio Channel Set");

        Task<bool> Confirm() => Service.ShowConfirmAsync("Unsaved Changes", "Closing now will discard them.", "Close Without Saving");
        Assert.True(await Answer<ConfirmDialog, bool>(host, Confirm(), d =>
        {
            Assert.Equal(("Unsaved Changes", "Closing now will discard them."), (d.Title, d.MessageText.Text));
            Ui.Click(d, "Close Without Saving");
        }));
        // Both the Cancel button and Escape answer false.
        Assert.False(await Answer<ConfirmDialog, bool>(host, Confirm(), d => Ui.Click(d, "Cancel")));
        Assert.False(await Answer<ConfirmDialog, bool>(host, Confirm(), d => Ui.Press(d, PhysicalKey.Escape)));

        Task<bool> Acknowledge() => Service.ShowAcknowledgeAsync("Erase", "Every sound goes.", "I have a loadout of them", "Erase");
        Assert.True(await Answer<AcknowledgeDialog, bool>(host, Acknowledge(), d =>
        {
            Assert.Equal(("Erase", "Every sound goes.", "I have a loadout of them", "Erase"),
                (d.Title, d.MessageText.Text, d.CheckText.Text, d.ConfirmButton.Content));
            // Clicking the confirm button before the acknowledgement box is ticked leaves the
            // dialog open, and only after ticking does the same click close it with true.
            Ui.Click(d.ConfirmButton);
            Assert.True(d.IsVisible);
            Ui.Click(d.AcknowledgeCheck);
            Ui.Click(d.ConfirmButton);
        }));
        Assert.False(await Answer<AcknowledgeDialog, bool>(host, Acknowledge(), d =>
        {
            Ui.Click(d.AcknowledgeCheck);
            // Escape still answers false even with the box ticked.
            Ui.Press(d, PhysicalKey.Escape);
        }));
        Assert.False(await Answer<AcknowledgeDialog, bool>(host, Acknowledge(), d => Ui.Click(d, "Cancel")));
    }

    [AvaloniaFact]
    public async Task TextInput_ReturnsTheTrimmedName_AndKeepsAskingWhileItIsEmptyOrUnfit()
    {
        using var host = new MainWindowStandIn();
        // The limit of 20 becomes the text box's MaxLength, and with isFolderName set an
        // underscore gets the category-name message checked below.
        Task<string?> Ask() => Service.ShowTextInputAsync("Rename Category", "A new name for Coyote.", "Rename", "Coyote", 20, isFolderName: true);
        Assert.Equal("Red Fox", await Answer<TextInputDialog, string?>(host, Ask(), d =>
        {
            Assert.Equal(("Rename Category", "A new name for Coyote.", "Rename", "Coyote", 20),
                (d.Title, d.DescriptionText.Text, d.ConfirmButton.Content, d.NameTextBox.Text, d.NameTextBox.MaxLength));
            // Each unfit entry leaves the dialog open and shows its own error: blank input, a
            // special character such as #, and an underscore, which is not among the allowed
            // characters.
            foreach (var (typed, error) in new[]
                     {
                         ("   ", "Enter a name."),
                         ("Fox#2", "No special characters allowed"),
                         ("Fox_2", "Category names can only use letters, numbers, spaces, & and -."),
                     })
            {
                Ui.Type(d.NameTextBox, typed);
                Ui.Click(d, "Rename");
                Assert.True(d.IsVisible);
                Assert.True(d.ErrorText.IsVisible);
                Assert.StartsWith(error, d.ErrorText.Text);
            }

            // Surrounding spaces are trimmed, so the answer is Red Fox, and Enter submits just
            // like the Rename button.
            Ui.Type(d.NameTextBox, "  Red Fox ");
            Ui.Press(d, PhysicalKey.Enter);
        }));
        Assert.Null(await Answer<TextInputDialog, string?>(host, Ask(), d => Ui.Press(d, PhysicalKey.Escape)));
        Assert.Null(await Answer<TextInputDialog, string?>(host, Ask(), d => Ui.Click(d, "Cancel")));
    }

    [AvaloniaFact]
    public async Task ChoiceAndListPicker_ReturnThePickedOption_OrNullWhenCancelled()
    {
        using var host = new MainWindowStandIn();
        Assert.Equal("2", await Answer<ListPickerDialog, string?>(host,
            Service.ShowChoiceDialogAsync("Set Radio Channel", "Pick the channel.", ["1", "2", "3"], buttonsPerRow: 5), d =>
            {
                Assert.Equal(("Set Radio Channel", "Pick the channel."), (d.Title, d.DescriptionText.Text));
                Assert.Equal(["1", "2", "3"], d.OptionsList.ItemsSource!.Cast<string>());
                // Confirming with no option selected keeps the dialog open.
                Ui.Click(d.ConfirmButton);
                Assert.True(d.IsVisible);
                // Selecting the second option and then confirming returns "2".
                Ui.Click(d.OptionsList.ContainerFromIndex(1)!);
                Ui.Click(d.ConfirmButton);
            }));

        // An empty description hides the description text.
        Task<string?> Pick() => Service.ShowListPickerAsync("Choose a Sound", "", ["Lone Howl", "Cottontail"]);
        Assert.Equal("Cottontail", await Answer<ListPickerDialog, string?>(host, Pick(), d =>
        {
            Assert.False(d.DescriptionText.IsVisible);
            // A first click on a row only selects it, and clicking the same row again returns that
            // option.
            var row = d.OptionsList.ContainerFromIndex(1)!;
            Ui.Click(row);
            Assert.True(d.IsVisible);
            Ui.Click(row);
        }));
        Assert.Null(await Answer<ListPickerDialog, string?>(host, Pick(), d =>
        {
            // Escape answers null even after a row has been selected.
            Ui.Click(d.OptionsList.ContainerFromIndex(0)!);
            Ui.Press(d, PhysicalKey.Escape);
        }));
        Assert.Null(await Answer<ListPickerDialog, string?>(host, Pick(), d => Ui.Click(d, "Cancel")));
    }

    [AvaloniaFact]
    public async Task Pitch_ReturnsTheValueSetWithTheArrowKeys_WithinItsRange()
    {
        using var host = new MainWindowStandIn();
        // The range is -10 to 0 and the value starts at -3.
        Task<int?> Ask() => Service.ShowPitchDialogAsync("Add Pitch", "How high should Sound 1 play?", "This sound can't go above normal pitch.", -10, 0, -3, "Add");
        Assert.Equal(0, await Answer<PitchDialog, int?>(host, Ask(), d =>
        {
            Assert.Equal(("Add Pitch", "How high should Sound 1 play?", "This sound can't go above normal pitch.", "Add", -3),
                (d.Title, d.MessageText.Text, d.NoteText.Text, d.ConfirmButton.Content, d.PitchPicker.Value));
            Assert.True(d.NoteText.IsVisible);
            // Each ArrowRight adds one, so -3 becomes -2.
            Ui.Press(d, PhysicalKey.ArrowRight);
            Assert.Equal(-2, d.PitchPicker.Value);
            // Four more presses would reach 2 from -2, but the value stops at the maximum of 0,
            // which is then returned.
            Ui.Press(d, PhysicalKey.ArrowRight, PhysicalKey.ArrowRight, PhysicalKey.ArrowRight, PhysicalKey.ArrowRight);
            Ui.Click(d, "Add");
        }));
        Assert.Null(await Answer<PitchDialog, int?>(host, Ask(), d =>
        {
            // A change made with ArrowLeft is discarded when the dialog is escaped.
            Ui.Press(d, PhysicalKey.ArrowLeft);
            Ui.Press(d, PhysicalKey.Escape);
        }));
        Assert.Null(await Answer<PitchDialog, int?>(host, Ask(), d => Ui.Click(d, "Cancel")));
    }

    [AvaloniaFact]
    public async Task WaitAndPlayFor_ReturnTheWaitTyped_AndRefuseAnAmountOutOfRange()
    {
        using var host = new MainWindowStandIn();
        Task<(string Unit, int Amount)?> Wait() => Service.ShowWaitDialogAsync("MINUTES", 5, "Update");
        Assert.Equal(("HOURS", 2), await Answer<WaitDialog, (string, int)?>(host, Wait(), d =>
        {
            // The dialog starts on minutes with 5 and a hint of 1 to 59, and a plain wait has no
            // mode panel.
            Assert.Equal(("5", "1 to 59", false), (d.AmountTextBox.Text, d.RangeHintText.Text, d.ModePanel.IsVisible));
            // After switching to Hours, the 5 is outside the 1 to 4 hour range, so Update shows
            // the range error and the dialog stays open.
            Ui.Click(d, "Hours");
            Ui.Click(d, "Update");
            Assert.Equal("Use a number from 1 to 4 (hours).", d.ErrorText.Text);
            Assert.True(d.IsVisible);
            Ui.Type(d.AmountTextBox, "2");
            Ui.Press(d, PhysicalKey.Enter);
        }));
        Assert.Null(await Answer<WaitDialog, (string, int)?>(host, Wait(), d => Ui.Press(d, PhysicalKey.Escape)));

        // 30 times a 4.5 s sound is 135 s, 2 s of it already played since Play.
        Task<IReadOnlyList<(string Link, int Mode)>?> PlayFor() => Service.ShowPlayForDialogAsync(new PlayForContext("Lone Howl", TimeSpan.FromSeconds(4.5), 2));
        // Play-for opens with the mode panel, and in repetitions mode Add needs a count first.
        var steps = await Answer<WaitDialog, IReadOnlyList<(string, int)>?>(host, PlayFor(), d =>
        {
            Assert.True(d.ModePanel.IsVisible);
            Ui.Click(d.RepsModeButton);
            Assert.Equal("Lone Howl is 4.5 s long.", d.RepsSoundText.Text);
            Ui.Click(d, "Add");
            Assert.Equal("Enter how many times.", d.ErrorText.Text);
            Ui.Type(d.RepsTextBox, "30");
            Assert.Contains("rounded up to 135 s", d.RepsPreviewText.Text);
            Ui.Click(d, "Add");
        });
        // The remaining 133 s, which is 135 minus the 2 already played, comes back as two wait
        // steps: 2 minutes, then 13 seconds.
        Assert.Equal([("MINUTES", 2), ("SECONDS", 13)], steps!);
        Assert.Null(await Answer<WaitDialog, IReadOnlyList<(string, int)>?>(host, PlayFor(), d => Ui.Click(d, "Cancel")));
    }

    [AvaloniaFact]
    public async Task Fade_ReturnsThePlannedSteps_OnlyOnceEveryBoxIsFilled()
    {
        using var host = new MainWindowStandIn();
        var context = new FadeContext("S1", "Sound 1", null, 0, FadePlacement.None, null, FadePlacement.Unavailable, 0, 10);
        var result = await Answer<FadeDialog, FadeResult?>(host, Service.ShowFadeDialogAsync(context), d =>
        {
            Assert.Contains("Change Sound 1's volume gradually.", d.IntroText.Text);
            // With only the From box filled, Add shows the fill-in error and keeps the dialog
            // open.
            Ui.Type(d.FromBox, "100");
            Ui.Click(d, "Add");
            Assert.Equal("Fill in all the boxes above first.", d.ErrorText.Text);
            Assert.True(d.IsVisible);
            Ui.Type(d.ToBox, "50");
            // The Over box accepts a number followed by a unit word.
            Ui.Type(d.OverBox, "10 seconds");
            Ui.Type(d.StepsBox, "2");
            Ui.Click(d, "Add");
        });
        Assert.Equal(FadePlacement.None, result!.Placement);
        // The expected steps come from calling SolraNexFade.Ramp directly with the same 100 and 50
        // percent levels, 10 seconds and 2 steps, and the two plans are compared by each command's
        // Summary.
        Assert.Equal(SolraNexFade.Ramp(context, SolraNexFade.PercentToLevel(100), SolraNexFade.PercentToLevel(50), 10, 2, true, false,
            FadeKind.Volume, false).Commands.Select(c => c.Summary), result.Steps.Select(c => c.Summary));
        Assert.Null(await Answer<FadeDialog, FadeResult?>(host, Service.ShowFadeDialogAsync(context), d => Ui.Click(d, "Cancel")));
    }

    [AvaloniaFact]
    public async Task ScriptAnalysis_ShowsVerdictIssuesTipsAndSteps_AndClosesOnEscape()
    {
        using var host = new MainWindowStandIn();
        // The steps text mixes \n and \r\n line ends. Its first line becomes the footer, and each
        // numbered [Kind] line splits into a header and its text.
        var analysis = new ScriptAnalysis(true, "1 problem found", ["Sound 2 never plays."], ["Add a Play for Sound 2."],
            "Sound 1 starts at full volume.\n1. [Play] Sound 1 plays Lone Howl\r\n2. [Wait] 5 seconds");
        await Answer<ScriptAnalysisDialog, bool>(host, Service.ShowScriptAnalysisAsync("Check Script", analysis).ContinueWith(_ => true), d =>
        {
            Assert.Equal(("Check Script", "1 problem found", "Sound 1 starts at full volume."), (d.Title, d.VerdictText.Text, d.FooterText.Text));
            // With issues, tips and steps all given, all three sections are visible.
            Assert.True(d.IssuesBorder.IsVisible && d.TipsBorder.IsVisible && d.StepsHeader.IsVisible);
            Assert.Contains("Sound 2 never plays.", Texts(d.IssuesPanel));
            Assert.Contains("Add a Play for Sound 2.", Texts(d.TipsPanel));
            Assert.Equal(["1.  Play", "Sound 1 plays Lone Howl", "2.  Wait", "5 seconds"], Texts(d.StepsPanel));
            // Escape closes the report, which is the only way this test lets its task complete.
            Ui.Press(d, PhysicalKey.Escape);
        });
    }
}
