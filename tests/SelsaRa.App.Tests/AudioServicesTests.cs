using System.Diagnostics;
using SelsaRa.App.Audio;
using SelsaRa.App.Models;
using SelsaRa.App.Services;
using SoundFlow.Components;
using SoundFlow.Enums;

namespace SelsaRa.App.Tests;

/// <summary>Sound on the computer, over ALSA's null output (.ci/run sets it up): previews, script player, durations, conversion.</summary>
public class AudioServicesTests
{
    [Fact]
    public async Task Preview_PlaysAWavAndItsXfpToTheEnd_AndStopsWhenTold()
    {
        using var dir = new TempDir();
        var preview = new SoundPreviewService();
        // Fails at once if no audio output could be opened, before any playback is tried.
        Assert.NotNull(AudioOutput.Device);
        foreach (var path in new[] { dir.Write("a.wav", TestSound.Wav(44100, 1, 16, 0.3)), dir.Write("a.xfp", TestSound.Xfp(TestSound.Wav(48000, 2, 24, 0.3))) })
        {
            // Each file gets a fresh completion source, and its handler is removed afterwards so
            // the next file's finish can't complete an old one.
            var finished = new TaskCompletionSource();
            EventHandler done = (_, _) => finished.TrySetResult();
            preview.PlaybackFinished += done;
            await preview.PlayAsync(path);
            Assert.True(preview.IsPlaying);
            // The 10-second cap keeps a hung 0.3-second playback from stalling the run.
            await finished.Task.WaitAsync(TimeSpan.FromSeconds(10), TestContext.Current.CancellationToken);
            Assert.False(preview.IsPlaying);
            preview.PlaybackFinished -= done;
        }

        // A 1-second sound is stopped well before its end, to check that Stop takes effect at
        // once.
        await preview.PlayAsync(dir.Write("b.wav", TestSound.Wav(44100, 1, 16, 1)));
        preview.Stop();
        Assert.False(preview.IsPlaying);
    }

    [Fact]
    public async Task Preview_FailsAsItsCallerCatches_ForAMissingFileOrOneThatIsNotAudio()
    {
        using var dir = new TempDir();
        var preview = new SoundPreviewService();
        await Assert.ThrowsAsync<FileNotFoundException>(() => preview.PlayAsync(dir.PathOf("none.wav")));
        var error = await Record.ExceptionAsync(() => preview.PlayAsync(dir.Write("text.wav", "this is not audio, just text")));
        // Any of these exception types is accepted; the message shows what was actually thrown.
        Assert.True(error is IOException or NotSupportedException or ArgumentException or UnauthorizedAccessException, error?.ToString());
        Assert.False(preview.IsPlaying);
    }

    [Fact]
    public async Task ScriptPlayer_LoopsEachChannel_WithItsVolumeAndPitch_AndPausesAroundAPreviewPause()
    {
        using var dir = new TempDir();
        var shortWav = dir.Write("a.wav", TestSound.Wav(44100, 1, 16, 0.05));
        var xfp = dir.Write("b.xfp", TestSound.Xfp(TestSound.Wav(48000, 2, 16, 0.05)));
        var mixer = AudioOutput.Device!.MasterMixer;
        using var player = new SolraNexAudioPlayer();
        SoundPlayer Load(string channel, string path)
        {
            // Snapshot of the mixer, so the player that SelectSound adds is the only component not
            // in it.
            var before = mixer.Components.ToList();
            player.SelectSound(channel, path);
            return mixer.Components.OfType<SoundPlayer>().Single(p => !before.Contains(p));
        }

        Assert.Throws<FileNotFoundException>(() => player.SelectSound("S1", dir.PathOf("missing.wav")));
        // Set before anything is loaded, and still applied to the next load. Volume 20 gives 0.5,
        // while S2, left at its default, gives 1.
        player.SetVolume("S1", 20);
        player.SetPitch("S1", 10);
        var s1 = Load("S1", shortWav);
        var s2 = Load("S2", xfp);
        Assert.Equal((0.5f, 1f), (s1.Volume, s2.Volume));

        // Pitch +10 reads 1.3 frames per frame; a new sound on the channel keeps its volume and pitch.
        var first = s1;
        s1 = Load("S1", xfp);
        // Replacing a channel's sound removes the old player from the mixer.
        Assert.DoesNotContain(first, mixer.Components);
        var rate = (LoopingRateProvider)s1.DataProvider;
        // Reading 2000 samples at 1.3 gives a position of about 2600; the range allows for
        // rounding.
        rate.ReadBytes(new float[2000]);
        Assert.Equal(0.5f, s1.Volume);
        Assert.InRange(rate.Position, 2598, 2600);
        player.SetVolume("S1", 99);
        Assert.Equal(1f, s1.Volume);

        // A 50 ms sound still plays once the output has gone past its end: it loops.
        player.Play("S1");
        player.Play("S2");
        player.Pause("S2");
        var last = rate.Position;
        // The position going backwards means the loop restarted from the beginning.
        bool Wrapped()
        {
            var now = rate.Position;
            var wrapped = now < last;
            last = now;
            return wrapped;
        }

        await TestApp.Until(Wrapped, "the sound to wrap around");
        Assert.Equal((PlaybackState.Playing, PlaybackState.Paused), (s1.State, s2.State));
        // Pausing for a preview pauses every channel. Resuming brings back only those that were
        // playing, so S2 stays paused.
        player.PauseAllForPreviewPause();
        Assert.Equal((PlaybackState.Paused, PlaybackState.Paused), (s1.State, s2.State));
        player.ResumeAllForPreviewPause();
        Assert.Equal((PlaybackState.Playing, PlaybackState.Paused), (s1.State, s2.State));
        player.Resume("S2");
        player.StopAll();
        Assert.Equal((PlaybackState.Stopped, PlaybackState.Stopped), (s1.State, s2.State));

        player.Unload("S1");
        Assert.DoesNotContain(s1, mixer.Components);
        player.Dispose();
        Assert.DoesNotContain(s2, mixer.Components);
    }

    [Fact]
    public async Task Ping_PlaysOnTheOutput_ThenLeavesIt()
    {
        var mixer = AudioOutput.Device!.MasterMixer;
        var before = mixer.Components.Count;
        // The ping adds one component to the mixer, and that component is removed when the ping
        // ends.
        new NotificationSoundService().PlayPing();
        Assert.Equal(before + 1, mixer.Components.Count);
        await TestApp.Until(() => mixer.Components.Count == before, "the ping to end");
    }

    [Fact]
    public void Durations_OfWavXfpAndMp3_AndNoneForWhatIsNotAudio()
    {
        using var dir = new TempDir();
        var durations = new SoundDurationService();
        double Seconds(string path) => durations.GetDuration(path)!.Value.TotalSeconds;

        // WAV and XFP are checked to three decimal places; the MP3 only to one.
        Assert.Equal(0.5, Seconds(dir.Write("a.wav", TestSound.Wav(22050, 1, 16, 0.5))), 3);
        Assert.Equal(0.25, Seconds(dir.Write("b.xfp", TestSound.Xfp(TestSound.Wav(48000, 2, 32, 0.25)))), 3);
        Assert.Equal(1, Seconds(Mp3(dir, "c", 1)), 1);
        Assert.Null(durations.GetDuration(dir.Write("d.wav", "not audio at all")));
        Assert.Null(durations.GetDuration(dir.PathOf("missing.wav")));
    }

    [Fact]
    public async Task Conversion_DecodesAnMp3_DownmixesWideStereo_ResamplesARateTheUnitLacks_AndBacksUpOriginals()
    {
        using var dir = new TempDir();
        var conversion = new AudioConversionService(new AudioDecoderService(), new WavNormalizationService());
        // Backups of converted originals are expected in this folder.
        var originals = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SelsaRa", "Originals");

        var mp3 = Mp3(dir, "call", 0.5);
        var mp3Bytes = File.ReadAllBytes(mp3);
        var result = await conversion.ConvertAsync(mp3);
        // The MP3 is replaced by a WAV with the same base name, and the MP3 itself is deleted.
        Assert.Equal(new AudioConversionResult(true, dir.PathOf("call.wav"), null, null), result);
        Assert.False(File.Exists(mp3));
        Assert.Equal((1, 1, 44100, 16), TestSound.Format(result.OutputPath!));
        Assert.Equal(mp3Bytes, File.ReadAllBytes(Path.Combine(originals, "call.mp3")));

        // With backUpOriginal false, no copy appears in the originals folder.
        var wide = dir.Write("wide.wav", TestSound.Wav(44100, 2, 32, 0.2));
        Assert.Equal(new AudioConversionResult(true, wide, null, null), await conversion.ConvertAsync(wide, backUpOriginal: false));
        Assert.Equal((1, 1, 44100, 32), TestSound.Format(wide));
        Assert.False(File.Exists(Path.Combine(originals, "wide.wav")));

        // Resampled from 22050; the 0.2-second duration must survive to two decimal places.
        var slow = dir.Write("slow.wav", TestSound.Wav(22050, 1, 16, 0.2));
        Assert.True((await conversion.ConvertAsync(slow)).Succeeded);
        Assert.Equal((1, 1, 44100, 16), TestSound.Format(slow));
        Assert.Equal(0.2, new SoundDurationService().GetDuration(slow)!.Value.TotalSeconds, 2);

        // A file already in a supported format is left byte-for-byte unchanged.
        var fine = dir.Write("fine.wav", TestSound.Wav(48000, 2, 16, 0.1));
        Assert.Equal(new AudioConversionResult(true, fine, null, null), await conversion.ConvertAsync(fine));
        Assert.Equal(TestSound.Wav(48000, 2, 16, 0.1), File.ReadAllBytes(fine));
    }

    [Fact]
    public async Task Conversion_Refuses_AMissingFile_AnUndecodableMp3_AndAnMp3WhoseWavExists()
    {
        using var dir = new TempDir();
        var conversion = new AudioConversionService(new AudioDecoderService(), new WavNormalizationService());

        Assert.Equal("the file wasn't found.", (await conversion.ConvertAsync(dir.PathOf("none.mp3"))).ErrorMessage);
        var broken = dir.Write("broken.mp3", "not an mp3");
        Assert.Equal(new AudioConversionResult(false, null, null, "the MP3 couldn't be decoded."), await conversion.ConvertAsync(broken));
        // A failed decode leaves the source file and creates no WAV.
        Assert.True(File.Exists(broken));
        Assert.False(File.Exists(dir.PathOf("broken.wav")));
        var taken = Mp3(dir, "taken", 0.2);
        dir.Write("taken.wav", "already here");
        // An existing WAV blocks the conversion rather than being overwritten, and the MP3 stays.
        Assert.Equal("\"taken.wav\" already exists.", (await conversion.ConvertAsync(taken)).ErrorMessage);
        Assert.True(File.Exists(taken));
    }

    [Fact]
    public async Task Normalization_ConvertsAFastStereoXfp_ToAnXfpTheUnitPlays_AndReportsAFileItCantDecode()
    {
        using var dir = new TempDir();
        using var normalizer = new WavNormalizationService();
        // Counts calls to the start callback. It is 1 after the conversion, unchanged after
        // NotNeeded, and 2 after the failed attempt, so the callback also runs for a conversion
        // that fails.
        var starts = 0;

        var fast = dir.Write("fast.xfp", TestSound.Xfp(TestSound.Wav(96000, 2, 16, 0.1)));
        var result = await normalizer.PrepareAsync(fast, DeviceAudioSpec.FromFirmware, () => starts++);
        Assert.Equal((WavNormalizationOutcome.Converted, "fast.xfp", 1), (result.Outcome, Path.GetFileName(result.OutputPath), starts));
        // TestSound.Xfp is applied to the output to get a plain file whose format can be read; the
        // NotNeeded check below reuses that file.
        var plain = dir.Write("plain.wav", TestSound.Xfp(File.ReadAllBytes(result.OutputPath!)));
        Assert.Equal((1, 2, 48000, 16), TestSound.Format(plain));
        result.DeleteTemp();
        Assert.False(File.Exists(result.OutputPath));

        Assert.Equal(WavNormalizationOutcome.NotNeeded, (await normalizer.PrepareAsync(plain, DeviceAudioSpec.FromFirmware, () => starts++)).Outcome);
        var garbled = TestSound.Wav(22050, 1, 16, 0.1);
        garbled[20] = 0x55; // MP3 inside a WAV: a format the unit can't play, and no decoder here reads it
        var failed = await normalizer.PrepareAsync(dir.Write("odd.wav", garbled), DeviceAudioSpec.FromFirmware, () => starts++);
        Assert.Equal((WavNormalizationOutcome.Failed, 2), (failed.Outcome, starts));
        Assert.False(string.IsNullOrEmpty(failed.ErrorMessage));
    }

    /// <summary>An MP3 of a sine, made with lame (installed by .ci/run).</summary>
    private static string Mp3(TempDir dir, string name, double seconds)
    {
        var wav = dir.Write(name + ".src.wav", TestSound.Wav(44100, 1, 16, seconds));
        // Needs lame on the PATH. Waiting for it to exit ensures the MP3 is complete before it is
        // used.
        using (var lame = Process.Start("lame", ["--quiet", wav, dir.PathOf(name + ".mp3")])) lame.WaitForExit();
        File.Delete(wav);
        return dir.PathOf(name + ".mp3");
    }
}
