/*
 * Builds WAV bytes by hand, plain or nibble-swapped into the .xfp form, and checks the swap, the
 * scan that flags stereo files too wide or too fast for the unit, and the downmix of wide stereo
 * to mono.
 */
using System.Buffers.Binary;
using SelsaRa.App.Models;
using SelsaRa.App.Utils;

namespace SelsaRa.App.Tests;

public class WaveAnalyzerTests
{
    /// <summary>A WAV file: a 16-byte format chunk, or a 40-byte extensible one naming <paramref name="subTag"/>, then the data.</summary>
    private static byte[] Wav(ushort tag, ushort channels, int rate, ushort bits, byte[] data, ushort? subTag = null)
    {
        // The format chunk holds tag, channels, rate, byte rate, block align and bits in that
        // order; the extensible form also writes its subformat tag at offset 24.
        var fmt = new byte[subTag is null ? 16 : 40];
        BinaryPrimitives.WriteUInt16LittleEndian(fmt, tag);
        BinaryPrimitives.WriteUInt16LittleEndian(fmt.AsSpan(2), channels);
        BinaryPrimitives.WriteInt32LittleEndian(fmt.AsSpan(4), rate);
        BinaryPrimitives.WriteInt32LittleEndian(fmt.AsSpan(8), rate * channels * bits / 8);
        BinaryPrimitives.WriteUInt16LittleEndian(fmt.AsSpan(12), (ushort)(channels * bits / 8));
        BinaryPrimitives.WriteUInt16LittleEndian(fmt.AsSpan(14), bits);
        if (subTag is ushort sub) BinaryPrimitives.WriteUInt16LittleEndian(fmt.AsSpan(24), sub);
        byte[] Size(int n) { var b = new byte[4]; BinaryPrimitives.WriteInt32LittleEndian(b, n); return b; }
        // The RIFF size is 4 for "WAVE", plus 8 and the format chunk, plus 8 and the data, which
        // comes to 20 plus both lengths.
        return [.. "RIFF"u8, .. Size(20 + fmt.Length + data.Length), .. "WAVEfmt "u8, .. Size(fmt.Length), .. fmt, .. "data"u8, .. Size(data.Length), .. data];
    }

    private static byte[] Samples(params int[] values)
    {
        var bytes = new byte[values.Length * 4];
        for (var i = 0; i < values.Length; i++) BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(i * 4), values[i]);
        return bytes;
    }

    [Fact]
    public void NibbleSwap_IsItsOwnInverse()
    {
        byte[] bytes = [0x12, 0xF0, 0x5A];
        // Each byte's halves trade places, so 0x12 becomes 0x21.
        Assert.Equal([0x21, 0x0F, 0xA5], XfpFile.SwappedCopy(bytes));
        Assert.Equal(bytes, XfpFile.SwappedCopy(XfpFile.SwappedCopy(bytes)));
    }

    [Fact]
    public void ScanIncompatibleFiles_FindsWideStereoAndFastStereo_InWavAndXfp()
    {
        using var dir = new TempDir();
        var data = new byte[16];
        dir.Write("Sounds/C/wide.wav", Wav(1, 2, 48000, 32, data));
        dir.Write("Sounds/C/extensible.wav", Wav(65534, 2, 44100, 32, data, subTag: 3));
        dir.Write("Sounds/C/fast.xfp", XfpFile.SwappedCopy(Wav(1, 2, 96000, 16, data)));
        dir.Write("Sounds/C/ok.wav", Wav(1, 2, 48000, 16, data));
        // Only 32-bit stereo (plain, or extensible with subformat 3) and 96 kHz stereo are
        // flagged; 16-bit stereo at 48 kHz, 96 kHz mono, and an .xfp holding unswapped WAV bytes
        // are not.
        dir.Write("Sounds/C/monofast.wav", Wav(1, 1, 96000, 24, data));
        dir.Write("Sounds/C/plain.xfp", Wav(1, 2, 48000, 32, data));
        var device = new ConnectedDevice(new DriveInfo(dir.Root), DeviceProfileCatalog.X360);

        Assert.Equal(["extensible.wav", "fast.xfp", "wide.wav"], device.ScanIncompatibleFiles().Select(Path.GetFileName).Order());
    }

    [Fact]
    public void DownmixWideStereo_AveragesLeftAndRight_AndKeepsTheXfpForm()
    {
        using var dir = new TempDir();
        var source = dir.Write("wide.xfp", XfpFile.SwappedCopy(Wav(1, 2, 48000, 32, Samples(100, 300, int.MaxValue, int.MaxValue, -7, 0))));
        var downmix = typeof(ConnectedDevice).Assembly.GetType("SelsaRa.App.Audio.WaveAnalyzer")!.GetMethod("DownmixWideStereo")!;

        Assert.Equal(3L, downmix.Invoke(null, [source, dir.PathOf("mono.xfp")]));
        // Each pair averages to one sample: 100 and 300 give 200, two int.MaxValue give
        // int.MaxValue without overflow, and -7 with 0 gives -3, so halves round toward zero; the
        // output is unswapped before comparing because it stays in .xfp form.
        Assert.Equal(Wav(1, 1, 48000, 32, Samples(200, int.MaxValue, -3)), XfpFile.SwappedCopy(File.ReadAllBytes(dir.PathOf("mono.xfp"))));

        var notWide = dir.Write("ok.wav", Wav(1, 2, 48000, 16, new byte[8]));
        // A 16-bit stereo file isn't wide: the call returns 0 and writes no file.
        Assert.Equal(0L, downmix.Invoke(null, [notWide, dir.PathOf("none.wav")]));
        Assert.False(File.Exists(dir.PathOf("none.wav")));
    }
}
