/*
 * Two pass-through ISampleProvider stages that read from a wrapped source and return the same
 * count, changing or measuring the samples in place. The reverb stage mixes feedback echoes from a
 * circular delay line into the output; its volatile mix value can be set while Read runs, and
 * switching it off waits for the running block before the line is cleared. The spectrum stage
 * averages each interleaved frame to mono and runs a Hamming-windowed 2048-point FFT each time
 * 2048 frames have been collected. It then folds the FFT bins into 64 log-spaced bands and smooths
 * them into an array guarded by a lock, which GetSpectrumSnapshot copies out.
 */
using NAudio.Dsp;
using NAudio.Wave;

namespace MiKara.Services.Audio;

public sealed class ReverbSampleProvider : ISampleProvider
{
    private readonly ISampleProvider _source;
    private readonly float[] _buffer;
    private int _write;
    private volatile bool _enabled;
    private volatile float _mix = 0.18f;
    /// <summary>
    /// Held by Read for a whole block and by Enabled while it clears the line.
    /// </summary>
    private readonly System.Threading.Lock _stateLock = new();

    public ReverbSampleProvider(ISampleProvider source)
    {
        _source = source;
        // Holds two seconds of interleaved samples, with a floor of 4096, so the longest 103 ms
        // tap always fits.
        _buffer = new float[Math.Max(4096, source.WaveFormat.SampleRate * source.WaveFormat.Channels * 2)];
    }

    public WaveFormat WaveFormat => _source.WaveFormat;
    public bool Enabled
    {
        get => _enabled;
        set
        {
            if (_enabled == value)
            {
                return;
            }
            using var scope = _stateLock.EnterScope();
            _enabled = value;
            if (!value)
            {
                // Clearing the delay line stops old echoes from replaying when the effect is
                // switched back on.
                ResetState();
            }
        }
    }
    public float RoomSize { get; set; } = 0.55f;
    public float Mix
    {
        get => _mix;
        set => _mix = Math.Clamp(value, 0f, 0.75f);
    }

    public int Read(float[] buffer, int offset, int count)
    {
        var read = _source.Read(buffer, offset, count);
        using var scope = _stateLock.EnterScope();
        var enabled = _enabled;
        var mix = _mix;
        // When disabled or nearly dry, nothing is written to the delay line, so the echo tail does
        // not advance.
        if (!enabled || mix <= 0.0001f)
        {
            return read;
        }

        var channels = Math.Max(1, WaveFormat.Channels);
        var delaysMs = new[] { 31, 47, 71, 103 };
        var room = Math.Clamp(RoomSize, 0.1f, 0.9f);
        for (var i = 0; i < read; i++)
        {
            var dry = buffer[offset + i];
            var wet = 0f;
            for (var tap = 0; tap < delaysMs.Length; tap++)
            {
                // Multiplying by the channel count keeps each tap on the same channel: at 44100 Hz
                // stereo, 31 ms gives 1367 frames, which is 2734 samples back.
                var delaySamples = (int)(WaveFormat.SampleRate * delaysMs[tap] / 1000f) * channels;
                var readIndex = _write - delaySamples;
                while (readIndex < 0)
                {
                    readIndex += _buffer.Length;
                }
                // Tap gains fall from 0.48 through 0.405 and 0.33 to 0.255, so longer delays are
                // quieter.
                wet += _buffer[readIndex % _buffer.Length] * (0.48f - tap * 0.075f);
            }

            // Writing part of the wet signal back into the line makes echoes recirculate, and
            // RoomSize sets how long they last.
            var written = dry + wet * room * 0.34f;
            _buffer[_write] = Math.Clamp(written, -1f, 1f);
            _write = (_write + 1) % _buffer.Length;
            // Mix is at most 0.75, so some dry signal always remains.
            buffer[offset + i] = Math.Clamp(dry * (1f - mix) + wet * mix, -1f, 1f);
        }
        return read;
    }

    private void ResetState()
    {
        Array.Clear(_buffer);
        _write = 0;
    }
}

public sealed class SpectrumSampleProvider : ISampleProvider
{
    private const int FftLength = 2048;
    private const int FftM = 11;
    private const int BandCount = 64;
    private readonly ISampleProvider _source;
    private readonly Complex[] _fftBuffer = new Complex[FftLength];
    private readonly float[] _spectrum = new float[BandCount];
    private readonly object _sync = new();
    private int _fftPosition;

    public SpectrumSampleProvider(ISampleProvider source)
    {
        _source = source;
    }

    public WaveFormat WaveFormat => _source.WaveFormat;

    public int Read(float[] buffer, int offset, int count)
    {
        var read = _source.Read(buffer, offset, count);
        var channels = Math.Max(1, WaveFormat.Channels);
        for (var i = 0; i < read; i += channels)
        {
            var mono = 0f;
            // A trailing partial frame averages only the samples it has.
            var available = Math.Min(channels, read - i);
            for (var channel = 0; channel < available; channel++)
            {
                mono += buffer[offset + i + channel];
            }

            mono /= Math.Max(1, available);
            AddSample(mono);
        }

        return read;
    }

    public float[] GetSpectrumSnapshot()
    {
        lock (_sync)
        {
            // Returns a copy so callers never read _spectrum while BuildBands is updating it.
            return (float[])_spectrum.Clone();
        }
    }

    private void AddSample(float sample)
    {
        var window = sample * (float)FastFourierTransform.HammingWindow(_fftPosition, FftLength);
        _fftBuffer[_fftPosition].X = window;
        _fftBuffer[_fftPosition].Y = 0;
        _fftPosition++;

        if (_fftPosition < FftLength)
        {
            return;
        }

        _fftPosition = 0;
        // FftM is log2 of FftLength (2^11 = 2048), and the two must stay in step.
        FastFourierTransform.FFT(forward: true, m: FftM, data: _fftBuffer);
        BuildBands();
    }

    private void BuildBands()
    {
        var bands = new float[BandCount];
        var minFrequency = 45d;
        // Bands span 45 Hz to 18 kHz log-spaced; at 44100 Hz, band 0 covers 45–49.4 Hz, which maps
        // to bin 2 only (bin width ≈21.5 Hz).
        var maxFrequency = Math.Min(18_000d, WaveFormat.SampleRate * 0.48d);
        var bins = FftLength / 2d;

        for (var band = 0; band < BandCount; band++)
        {
            var lowT = band / (double)BandCount;
            var highT = (band + 1) / (double)BandCount;
            var low = minFrequency * Math.Pow(maxFrequency / minFrequency, lowT);
            var high = minFrequency * Math.Pow(maxFrequency / minFrequency, highT);
            // Bin 0 (DC) is skipped, and endBin is at least startBin + 1, so every band averages
            // at least one bin.
            var startBin = Math.Clamp((int)Math.Floor(low * FftLength / WaveFormat.SampleRate), 1, (int)bins - 1);
            var endBin = Math.Clamp((int)Math.Ceiling(high * FftLength / WaveFormat.SampleRate), startBin + 1, (int)bins);

            double magnitude = 0;
            var count = 0;
            for (var bin = startBin; bin < endBin; bin++)
            {
                var re = _fftBuffer[bin].X;
                var im = _fftBuffer[bin].Y;
                magnitude += Math.Sqrt(re * re + im * im);
                count++;
            }

            var average = count > 0 ? magnitude / count : 0;
            var decibels = 20d * Math.Log10(Math.Max(0.0000001d, average));
            // Maps −72 dB to 0 and 0 dB to 1; anything quieter or louder is clamped.
            var normalized = Math.Clamp((decibels + 72d) / 72d, 0d, 1d);
            bands[band] = (float)normalized;
        }

        lock (_sync)
        {
            for (var i = 0; i < BandCount; i++)
            {
                var target = bands[i];
                var current = _spectrum[i];
                // Rises move 58% toward the target and falls move 16%, so bars jump up quickly and
                // sink slowly.
                var smoothing = target > current ? 0.58f : 0.16f;
                _spectrum[i] = current + (target - current) * smoothing;
            }
        }
    }
}
