/*
 * Checks PhScriptFormat.ParseLine, which turns one script line into a ScriptCommand, or null for a
 * blank line.
 */
using SelsaRa.App.Models;
using SelsaRa.App.Utils;

namespace SelsaRa.App.Tests;

public class PhScriptFormatTests
{
    [Fact]
    public void ParseLine_ReadsBackEveryLineAsScriptCommandPrintsIt()
    {
        ScriptCommand[] written =
        [
            ScriptCommand.SelectSound("S1", @"Sounds\My Cat\Sub\Two Words.wav"), ScriptCommand.Volume("S1", 30),
            ScriptCommand.Pitch("S2", -4), ScriptCommand.Wait("SECONDS", 5), ScriptCommand.Loop(3),
            ScriptCommand.Simple("DECOY_1_ON_OFF", "ON"), ScriptCommand.End(),
        ];
        // Joining with CRLF and then splitting on LF leaves a trailing \r on each piece and one
        // empty last piece. ParseLine must cope with both, and OfType drops the nulls it returns
        // for blanks.
        var text = string.Concat(written.Select(c => c.RawLine + "\r\n"));

        var read = text.Split('\n').Select(PhScriptFormat.ParseLine).OfType<ScriptCommand>().ToList();

        Assert.Equal(written.Select(c => (c.Keyword, c.Identifier, c.Value, c.RawLine)),
            read.Select(c => (c.Keyword, c.Identifier, c.Value, c.RawLine)));
    }

    [Fact]
    public void ParseLine_IgnoresBlankLines_AndTrimsTheLine()
    {
        Assert.Null(PhScriptFormat.ParseLine(" \t\r"));
        // Surrounding spaces and the \r are trimmed, but the run of spaces inside stays in
        // RawLine.
        var play = PhScriptFormat.ParseLine("  PLAY   S1 \r")!;
        // A PLAY line carries an identifier but no value.
        Assert.Equal(("PLAY", "S1", null, "PLAY   S1"), (play.Keyword, play.Identifier, play.Value, play.RawLine));
    }
}
