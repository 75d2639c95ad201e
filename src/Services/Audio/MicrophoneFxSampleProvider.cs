/*
 * Adds chorus, reverb and echo to a sample stream one frame at a time, reading from the source and
 * overwriting the same buffer. Each effect has its own circular delay line, stored frame by frame
 * with the channels interleaved, and its own write position that advances only while that effect
 * is on. Settings arrive through volatile fields from another thread and are sampled once per
 * Read. The audible wet levels, echo feedback and echo delay then glide toward those targets frame
 * by frame, while switching an effect off silences and clears it as soon as the running block is
 * done. Every output sample passes a soft limiter.
 */
using NAudio.Wave;
using System;

namespace MiKara.Services.Audio;

/// <summary>
/// Hält für jeden einzelnen Effekt einen eigenen Delay-Puffer. Dadurch kann man
/// Hall, Echo oder Chorus unabhängig voneinander aktivieren und parallel betreiben.
///
/// Die Effektmischung ist absichtlich etwas kräftiger als ein nüchterner
/// Studioplugin-Default: Der interne Wet-Anteil wird bei Hall und Chorus auf
/// bis zu 220 %, beim Echo auf bis zu 160 % angehoben.
/// </summary>
public sealed class MicrophoneFxSampleProvider : ISampleProvider
{
    private readonly ISampleProvider _source;
    private readonly int _channels;
    private readonly int _sampleRate;

    /// <summary>
    /// Chorus line of at least 256 frames or 80 ms, which holds its longest modulated tap of 26.5
    /// ms.
    /// </summary>
    private readonly float[] _chorusDelay;
    private readonly int _chorusFrames;
    private int _chorusWriteFrame;
    private double _chorusPhase;

    /// <summary>
    /// Reverb line of at least 520 ms, longer than the last 307 ms tap; at 44.1 kHz that is 22,932
    /// frames.
    /// </summary>
    private readonly float[] _reverbDelay;
    private readonly int _reverbFrames;
    private int _reverbWriteFrame;
    /// <summary>
    /// One low-pass state per channel, smoothing the summed reverb taps.
    /// </summary>
    private readonly float[] _reverbDampState;
    /// <summary>
    /// Tap delays in ms, paired index by index with the gains below.
    /// </summary>
    private static readonly int[] ReverbTapMs = { 23, 31, 43, 59, 79, 103, 137, 181, 233, 307 };
    private static readonly float[] ReverbTapGain = { 0.34f, 0.31f, 0.28f, 0.24f, 0.20f, 0.17f, 0.14f, 0.11f, 0.08f, 0.055f };

    /// <summary>
    /// Echo line of at least 1.05 s, so the 900 ms maximum delay (39,690 frames at 44.1 kHz) always
    /// fits.
    /// </summary>
    private readonly float[] _echoDelay;
    private readonly int _echoFrames;
    private int _echoWriteFrame;

    /// <summary>
    /// Written by the controlling thread and read by the audio thread in Read.
    /// </summary>
    private volatile bool _includeDry;
    private volatile bool _chorusEnabled;
    private volatile bool _reverbEnabled;
    private volatile bool _echoEnabled;
    private volatile float _chorusMix = 0.2f;
    private volatile float _reverbMix = 0.25f;
    private volatile float _echoMix = 0.2f;
    private volatile float _echoDelayMs = 240f;
    private volatile float _echoFeedback = 0.28f;

    /// <summary>
    /// Smoothed per-frame values that chase the targets computed at the start of each Read.
    /// </summary>
    private float _currentChorusWet;
    private float _currentReverbWet;
    private float _currentEchoWet;
    private float _currentEchoFeedback;
    private double _currentEchoDelayFrames;

    /// <summary>
    /// Held by Read for a whole block and by the enable setters, so switching an effect off never
    /// clears its line in the middle of a block.
    /// </summary>
    private readonly System.Threading.Lock _stateLock = new();

    public MicrophoneFxSampleProvider(ISampleProvider source)
    {
        _source = source;
        _channels = Math.Max(1, source.WaveFormat.Channels);
        _sampleRate = source.WaveFormat.SampleRate;

        _chorusFrames = Math.Max(256, (int)Math.Ceiling(_sampleRate * 0.080));
        _chorusDelay = new float[_chorusFrames * _channels];

        _reverbFrames = Math.Max(2048, (int)Math.Ceiling(_sampleRate * 0.520));
        _reverbDelay = new float[_reverbFrames * _channels];
        _reverbDampState = new float[_channels];

        _echoFrames = Math.Max(4096, (int)Math.Ceiling(_sampleRate * 1.050));
        _echoDelay = new float[_echoFrames * _channels];
        // The echo delay starts at its target so the first block does not glide up from zero.
        _currentEchoDelayFrames = _sampleRate * (_echoDelayMs / 1000d);
    }

    public WaveFormat WaveFormat => _source.WaveFormat;

    public bool IncludeDry
    {
        get => _includeDry;
        set => _includeDry = value;
    }

    public bool ChorusEnabled
    {
        get => _chorusEnabled;
        set
        {
            // Setting the same value again does nothing, so repeated configuration does not clear
            // a running tail.
            if (_chorusEnabled == value)
            {
                return;
            }

            using var scope = _stateLock.EnterScope();
            _chorusEnabled = value;
            // Switching off drops the wet level to zero and empties the line. Re-enabling
            // therefore starts from silence and fades in instead of replaying old audio.
            if (!value)
            {
                _currentChorusWet = 0f;
                ResetChorus();
            }
        }
    }

    public bool ReverbEnabled
    {
        get => _reverbEnabled;
        set
        {
            if (_reverbEnabled == value)
            {
                return;
            }

            using var scope = _stateLock.EnterScope();
            _reverbEnabled = value;
            if (!value)
            {
                _currentReverbWet = 0f;
                ResetReverb();
            }
        }
    }

    public bool EchoEnabled
    {
        get => _echoEnabled;
        set
        {
            if (_echoEnabled == value)
            {
                return;
            }

            using var scope = _stateLock.EnterScope();
            _echoEnabled = value;
            if (!value)
            {
                _currentEchoWet = 0f;
                // Feedback also restarts at zero and ramps up again when the echo is re-enabled.
                _currentEchoFeedback = 0f;
                ResetEcho();
            }
        }
    }

    /// <summary>
    /// Same ranges as MicrophoneService clamps to.
    /// </summary>
    public float ChorusMix { get => _chorusMix; set => _chorusMix = Math.Clamp(value, 0f, 1f); }
    public float ReverbMix { get => _reverbMix; set => _reverbMix = Math.Clamp(value, 0f, 1f); }
    public float EchoMix { get => _echoMix; set => _echoMix = Math.Clamp(value, 0f, 1f); }
    public float EchoDelayMs { get => _echoDelayMs; set => _echoDelayMs = Math.Clamp(value, 60f, 900f); }
    public float EchoFeedback { get => _echoFeedback; set => _echoFeedback = Math.Clamp(value, 0f, 0.72f); }

    public int Read(float[] buffer, int offset, int count)
    {
        // Reads the source in place. An empty or ended source is passed through untouched.
        var read = _source.Read(buffer, offset, count);
        if (read <= 0)
        {
            return read;
        }

        // The flags are captured once, so a whole block uses one consistent set even if they
        // change meanwhile; switching one off waits until the block is done.
        using var scope = _stateLock.EnterScope();
        var includeDry = _includeDry;
        var chorusEnabled = _chorusEnabled;
        var reverbEnabled = _reverbEnabled;
        var echoEnabled = _echoEnabled;

        // FX-Returns dürfen bewusst über 100 % gehen. Das Echo bekommt einen
        // eigenen, etwas kleineren Faktor als Hall und Chorus.
        var effectiveChorusMix = chorusEnabled ? Math.Clamp(_chorusMix * 4.4f, 0f, 2.2f) : 0f;
        // Worked scaling: chorus mix 0.2 gives 0.88 and reaches the 2.2 cap at 0.5. Reverb 0.25
        // gives 1.05 and caps near 0.52. Echo 0.2 gives 0.52 and caps near 0.62.
        var effectiveReverbMix = reverbEnabled ? Math.Clamp(_reverbMix * 4.2f, 0f, 2.2f) : 0f;
        var effectiveEchoMix = echoEnabled ? Math.Clamp(_echoMix * 2.6f, 0f, 1.6f) : 0f;
        var targetEchoFeedback = echoEnabled ? Math.Clamp(_echoFeedback, 0f, 0.72f) : 0f;
        // Echo delay target in frames; 240 ms at 44.1 kHz is 10,584 frames.
        var targetEchoDelayFrames = _sampleRate * (Math.Clamp(_echoDelayMs, 60f, 900f) / 1000d);

        // With nothing audible the block is zeroed, but its length is still returned so the
        // playback stream keeps running. Delay lines and smoothed levels stay frozen meanwhile.
        if (!includeDry && effectiveChorusMix <= 0.0001f && effectiveReverbMix <= 0.0001f && effectiveEchoMix <= 0.0001f)
        {
            Array.Clear(buffer, offset, read);
            return read;
        }

        // Works on whole frames. Leftover samples of an incomplete frame are handled after the
        // loop.
        var frameCount = read / _channels;
        // Phase step per frame of pi times 1.24 radians per second, giving one full sine cycle
        // about every 1.6 s.
        var chorusRate = 3.1415926535897931d * 1.24d / _sampleRate;

        for (var frame = 0; frame < frameCount; frame++)
        {
            // Each frame moves the current levels 0.18 % of the remaining distance, a time
            // constant of about 556 frames (roughly 12.6 ms at 44.1 kHz). The echo feedback moves
            // slightly slower and the delay time far slower, about 2,857 frames, so delay changes
            // glide without jumps.
            const float smoothing = 0.0018f;
            _currentChorusWet += (effectiveChorusMix - _currentChorusWet) * smoothing;
            _currentReverbWet += (effectiveReverbMix - _currentReverbWet) * smoothing;
            _currentEchoWet += (effectiveEchoMix - _currentEchoWet) * smoothing;
            _currentEchoFeedback += (targetEchoFeedback - _currentEchoFeedback) * 0.0015f;
            _currentEchoDelayFrames += (targetEchoDelayFrames - _currentEchoDelayFrames) * 0.00035d;

            // Two sine LFOs mapped to 0..1, with a fixed phase offset between them. Tap A sweeps
            // 9.5 to 18.5 ms and tap B 16 to 26.5 ms; at 44.1 kHz tap A spans about 419 to 816
            // frames.
            var chorusLfoA = (Math.Sin(_chorusPhase) + 1d) * 0.5d;
            var chorusLfoB = (Math.Sin(_chorusPhase + 2.0734511513692638d) + 1d) * 0.5d;
            var chorusDelayA = _sampleRate * (9.5d + chorusLfoA * 9.0d) / 1000d;
            var chorusDelayB = _sampleRate * (16.0d + chorusLfoB * 10.5d) / 1000d;

            for (var channel = 0; channel < _channels; channel++)
            {
                var sampleIndex = offset + frame * _channels + channel;
                var dry = buffer[sampleIndex];
                var chorusWet = 0f;
                var reverbWet = 0f;
                var echoWet = 0f;

                // Taps are read before the current dry sample is written, so a delay of N frames
                // returns the sample written N frames earlier.
                if (chorusEnabled)
                {
                    var chorusA = ReadInterpolated(_chorusDelay, _chorusFrames, _chorusWriteFrame, channel, chorusDelayA);
                    var chorusB = ReadInterpolated(_chorusDelay, _chorusFrames, _chorusWriteFrame, channel, chorusDelayB);
                    chorusWet = chorusA * 0.58f + chorusB * 0.42f;
                    _chorusDelay[_chorusWriteFrame * _channels + channel] = dry;
                }

                if (reverbEnabled)
                {
                    var directTailIn = 0f;
                    // Ten fixed taps from 23 to 307 ms are summed with falling gains; at 44.1 kHz
                    // the first tap sits 1,014 frames back.
                    for (var tap = 0; tap < ReverbTapMs.Length; tap++)
                    {
                        var tapFrames = Math.Max(1, (int)Math.Round(_sampleRate * ReverbTapMs[tap] / 1000d));
                        var readFrame = WrapFrame(_reverbWriteFrame - tapFrames, _reverbFrames);
                        directTailIn += _reverbDelay[readFrame * _channels + channel] * ReverbTapGain[tap];
                    }

                    var damping = _reverbDampState[channel];
                    // One-pole low-pass: each sample moves 15 % toward the tap sum, softening the
                    // tail.
                    damping += (directTailIn - damping) * 0.15f;
                    _reverbDampState[channel] = damping;
                    var reverbTail = damping;
                    reverbWet = reverbTail;
                    // The dry voice plus 31 % of the tail is written back and soft-limited, so the
                    // tail recirculates and decays instead of growing.
                    var reverbFeedback = dry + reverbTail * 0.31f;
                    _reverbDelay[_reverbWriteFrame * _channels + channel] = SoftLimit(reverbFeedback);
                }

                var echoTail = 0f;
                if (echoEnabled)
                {
                    // The echo reads at the smoothed fractional delay, so changing EchoDelayMs
                    // moves the read point gradually.
                    echoTail = ReadInterpolated(_echoDelay, _echoFrames, _echoWriteFrame, channel, _currentEchoDelayFrames);
                    // Feedback is capped at 0.72, so each repeat is at most 72 % of the previous
                    // one before limiting.
                    var echoFeedback = dry + echoTail * _currentEchoFeedback;
                    _echoDelay[_echoWriteFrame * _channels + channel] = SoftLimit(echoFeedback);
                }

                // When IncludeDry is off the dry voice is left out, leaving only the wet returns.
                var output = includeDry ? dry : 0f;
                output += chorusWet * _currentChorusWet;
                output += reverbWet * _currentReverbWet;
                output += echoTail * _currentEchoWet;
                buffer[sampleIndex] = SoftLimit(output);
            }

            // Write positions advance only for enabled effects; a disabled line stays cleared and
            // at frame 0.
            if (chorusEnabled)
            {
                _chorusWriteFrame = (_chorusWriteFrame + 1) % _chorusFrames;
            }

            if (reverbEnabled)
            {
                _reverbWriteFrame = (_reverbWriteFrame + 1) % _reverbFrames;
            }

            if (echoEnabled)
            {
                _echoWriteFrame = (_echoWriteFrame + 1) % _echoFrames;
            }

            _chorusPhase += chorusRate;
            // Keeps the phase within one turn so it never grows large.
            if (_chorusPhase >= Math.PI * 2d)
            {
                _chorusPhase -= Math.PI * 2d;
            }
        }

        // Samples of an incomplete trailing frame get no effects: they receive only the limited
        // dry value, or zero.
        for (var i = frameCount * _channels; i < read; i++)
        {
            buffer[offset + i] = includeDry ? SoftLimit(buffer[offset + i]) : 0f;
        }

        return read;
    }

    /// <summary>
    /// Linear interpolation at a fractional position behind writeFrame, wrapped into the line.
    /// Example with 3,528 frames: write frame 100 and delay 418.95 give -318.95, which wraps to
    /// 3,209.05, so the result is 95 % of frame 3,209 plus 5 % of frame 3,210.
    /// </summary>
    private float ReadInterpolated(float[] delay, int frames, int writeFrame, int channel, double delayFrames)
    {
        var readPosition = writeFrame - delayFrames;
        while (readPosition < 0d)
        {
            readPosition += frames;
        }

        while (readPosition >= frames)
        {
            readPosition -= frames;
        }

        var frameA = (int)Math.Floor(readPosition);
        // The neighbour wraps to frame 0 past the end of the line.
        var frameB = (frameA + 1) % frames;
        var frac = (float)(readPosition - frameA);
        var a = delay[frameA * _channels + channel];
        var b = delay[frameB * _channels + channel];
        return a + (b - a) * frac;
    }

    /// <summary>
    /// The C# remainder keeps the sign of the dividend, so negative results are shifted up; -1,014
    /// in a 22,932-frame line becomes 21,918.
    /// </summary>
    private static int WrapFrame(int frame, int frames)
    {
        frame %= frames;
        return frame < 0 ? frame + frames : frame;
    }

    /// <summary>
    /// Passes samples up to 0.90 unchanged and bends larger ones exponentially toward 0.995, never
    /// beyond it. An input of 1.0 comes out at about 0.943.
    /// </summary>
    private static float SoftLimit(float sample)
    {
        var abs = Math.Abs(sample);
        if (abs <= 0.90f)
        {
            return sample;
        }

        var sign = Math.Sign(sample);
        var overload = abs - 0.90f;
        var shaped = 0.90f + 0.095f * (1f - MathF.Exp(-overload * 6.0f));
        return sign * Math.Min(0.995f, shaped);
    }

    /// <summary>
    /// Each reset clears a line and rewinds its write position. The chorus also restarts its LFO,
    /// and the echo snaps its delay back to the current target.
    /// </summary>
    private void ResetChorus()
    {
        Array.Clear(_chorusDelay, 0, _chorusDelay.Length);
        _chorusWriteFrame = 0;
        _chorusPhase = 0d;
    }

    private void ResetReverb()
    {
        Array.Clear(_reverbDelay, 0, _reverbDelay.Length);
        Array.Clear(_reverbDampState, 0, _reverbDampState.Length);
        _reverbWriteFrame = 0;
    }

    private void ResetEcho()
    {
        Array.Clear(_echoDelay, 0, _echoDelay.Length);
        _echoWriteFrame = 0;
        _currentEchoDelayFrames = _sampleRate * (_echoDelayMs / 1000d);
    }
}
