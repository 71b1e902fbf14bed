/*
 * Checks that Wording.Apply turns loadout words into playlist words only while loadouts are off,
 * and that Set bumps Revision and raises Changed once per real change.
 */
using SelsaRa.App.Utils;

namespace SelsaRa.App.Tests;

public class WordingTests
{
    [Fact]
    public void Apply_SaysPlaylistUnlessLoadoutsAreOn_AndSetSignalsOnlyARealChange()
    {
        var before = Wording.UseLoadouts;
        var changes = 0;
        void Count() => changes++;
        Wording.Changed += Count;
        try
        {
            Wording.Initialize(false);
            // The file name, the longer word and the all-caps form must stay untouched.
            Assert.Equal("Save Playlist, 3 playlists, Loadout.json, Loadouter, LOADOUT", Wording.Apply("Save Loadout, 3 loadouts, Loadout.json, Loadouter, LOADOUT"));

            var revision = Wording.Revision;
            Wording.Set(true);
            Wording.Set(true);
            Assert.Equal((revision + 1, 1), (Wording.Revision, changes));
            Assert.Equal("Save Loadout", Wording.Apply("Save Loadout"));
        }
        finally
        {
            Wording.Changed -= Count;
            // Restores the captured static setting so other tests see it unchanged.
            Wording.Initialize(before);
        }
    }
}
