using System;
using SoundFlow.Interfaces;

namespace SelsaRa.App.Audio
{
    /// <summary>
    /// Plays an interleaved float sample buffer in a loop at an adjustable rate. The fractional
    /// read position interpolates linearly between frames; the rate is chosen by a detent
    /// between <see cref="MinDetent"/> and <see cref="MaxDetent"/>.
    /// </summary>
    internal sealed class LoopingRateProvider : ISoundDataProvider
    {
        /// <summary>
        /// Rate change per detent: 3%.
        /// </summary>
        public const double RateStepPerDetent = 0.03;

        /// <summary>
        /// The lowest detent.
        /// </summary>
        public const int MinDetent = -10;

        /// <summary>
        /// The highest detent.
        /// </summary>
        public const int MaxDetent = 10;

        private readonly float[] samples;

        private readonly int channels;

        private readonly long frameCount;

        private double position;

        /// <summary>
        /// Volatile because SetDetent may run on another thread while the audio thread reads the
        /// rate once per buffer.
        /// </summary>
        private volatile float rate = 1f;

        private bool disposed;

        private int sampleRate;

        /// <summary>
        /// The rate for a detent: exactly 1.0 at detent 0, <see cref="RateStepPerDetent"/> per detent either way.
        /// </summary>
        public static double RateForDetent(int detent)
        {
            // Detents outside the range are clamped, so the rate spans 0.70 to 1.30; detent 4
            // gives 1.12.
            return 1d + RateStepPerDetent * Math.Clamp(detent, MinDetent, MaxDetent);
        }

        /// <summary>
        /// Sets the playback rate from a detent in the range -10..+10.
        /// </summary>
        public void SetDetent(int detent)
        {
            rate = (float)RateForDetent(detent);
        }

        /// <summary>
        /// The current read position in samples.
        /// </summary>
        public int Position
        {
            get
            {
                return (int)(position * channels);
            }
        }

        public int Length
        {
            get
            {
                return samples.Length;
            }
        }

        public bool CanSeek
        {
            get
            {
                return true;
            }
        }

        public SoundFlow.Enums.SampleFormat SampleFormat
        {
            get
            {
                return SoundFlow.Enums.SampleFormat.F32;
            }
        }

        public int SampleRate
        {
            get
            {
                return sampleRate;
            }
            set
            {
                sampleRate = value;
            }
        }

        public bool IsDisposed
        {
            get
            {
                return disposed;
            }
        }

        public SoundFlow.Metadata.Models.SoundFormatInfo FormatInfo
        {
            get
            {
                return null;
            }
        }

        public event EventHandler<EventArgs> EndOfStreamReached;

        public event EventHandler<PositionChangedEventArgs> PositionChanged;

        public LoopingRateProvider(float[] samples, int channels, int sampleRate)
        {
            // A channel count below 1 is raised to 1, so the frame and sample arithmetic never
            // divides by zero.
            this.channels = Math.Max(1, channels);
            // Trailing samples that don't fill a whole frame are never read: 10 samples at 3
            // channels give 3 frames.
            frameCount = samples.Length / this.channels;
            this.samples = samples;
            SampleRate = sampleRate;
        }

        /// <summary>
        /// Fills the buffer with whole frames at the current rate, wrapping around at the end of
        /// the samples.
        /// </summary>
        public int ReadBytes(Span<float> buffer)
        {
            // With no frames there is nothing to loop, so the buffer is silenced and zero is
            // returned.
            if (frameCount == 0L)
            {
                buffer.Clear();
                return 0;
            }
            // The rate is read once per buffer so a change mid-fill doesn't alter the step partway
            // through.
            float currentRate = rate;
            int frames = buffer.Length / channels;
            double readPosition = position;
            for (int frame = 0; frame < frames; frame++)
            {
                long index = (long)readPosition;
                float fraction = (float)(readPosition - index);
                // At the last frame the interpolation blends toward frame 0, so the loop seam is
                // smooth.
                long nextIndex = (index + 1L >= frameCount) ? 0L : (index + 1L);
                for (int channel = 0; channel < channels; channel++)
                {
                    float current = samples[index * channels + channel];
                    float next = samples[nextIndex * channels + channel];
                    buffer[frame * channels + channel] = current + (next - current) * fraction;
                }
                readPosition += currentRate;
                // With 100 frames, 100.6 becomes 0.6; a rate above 1 over a single frame can need
                // more than one subtraction.
                while (readPosition >= frameCount)
                {
                    readPosition -= frameCount;
                }
            }
            position = readPosition;
            // Only whole frames are filled; samples left over when the buffer length isn't a
            // multiple of the channel count are left untouched.
            return frames * channels;
        }

        public void Seek(int offset)
        {
            // The offset is in samples and is turned into a whole frame, then held between the
            // first and last frame; a seek drops any fractional position.
            position = Math.Clamp((long)(offset / channels), 0L, Math.Max(0L, frameCount - 1L));
        }

        public void Dispose()
        {
            disposed = true;
        }
    }
}
