using System;
using System.Collections.Generic;
using System.IO;
using SelsaRa.App.Utils;
using SoundFlow.Abstracts.Devices;
using SoundFlow.Backends.MiniAudio;
using SoundFlow.Enums;
using SoundFlow.Interfaces;
using SoundFlow.Structs;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("SelsaRa.App.Tests")]

namespace SelsaRa.App.Audio
{
    /// <summary>
    /// The one audio engine and output device that previews, the script player and the ping share,
    /// and decoding of the sound files they play.
    /// </summary>
    internal static class AudioOutput
    {
        /// <summary>Everything is decoded to, and mixed in, 32-bit float stereo at 48 kHz.</summary>
        public static readonly AudioFormat Format = new() { Format = SampleFormat.F32, Channels = 2, SampleRate = 48000 };

        private static readonly Lazy<MiniAudioEngine> engine = new(() => new MiniAudioEngine());

        private static readonly object gate = new();

        private static AudioPlaybackDevice? device;

        private static bool opened;

        public static MiniAudioEngine Engine => engine.Value;

        /// <summary>
        /// The started output device, opened on first use; null when no device could be opened, and
        /// then playback is silent.
        /// </summary>
        public static AudioPlaybackDevice? Device
        {
            get
            {
                lock (gate)
                {
                    if (!opened)
                    {
                        opened = true;
                        try
                        {
                            device = Engine.InitializePlaybackDevice(null, Format, null);
                            device.Start();
                        }
                        catch (Exception ex)
                        {
                            ErrorLog.Write("Audio: couldn't open the playback device, so sounds play silently", ex);
                            device = null;
                        }
                    }
                    return device;
                }
            }
        }

        /// <summary>
        /// A decoder for a sound file in <see cref="Format"/>; an .xfp file is un-swapped first.
        /// Throws FileNotFoundException for a missing file and NotSupportedException for a file
        /// that is not audio.
        /// </summary>
        public static ISoundDecoder OpenDecoder(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            Func<byte, byte>? decode = SoundByteDecoder.ForExtension(Path.GetExtension(path));
            if (decode != null)
            {
                for (int i = 0; i < bytes.Length; i++) bytes[i] = decode(bytes[i]);
            }
            return Engine.CreateDecoder(new MemoryStream(bytes), out _, Format);
        }

        /// <summary>The whole file as interleaved samples in <see cref="Format"/>.</summary>
        public static float[] Decode(string path)
        {
            using ISoundDecoder decoder = OpenDecoder(path);
            List<float> samples = new(Math.Max(0, decoder.Length));
            float[] buffer = new float[64 * 1024];
            int read;
            while ((read = decoder.Decode(buffer)) > 0) samples.AddRange(buffer.AsSpan(0, read));
            return samples.ToArray();
        }

        /// <summary>How long the samples last in <see cref="Format"/>.</summary>
        public static TimeSpan Duration(int sampleCount) =>
            TimeSpan.FromSeconds((double)sampleCount / Format.Channels / Format.SampleRate);
    }
}
