/*
 * Runs one microphone capture device and sends each captured block three ways. The raw bytes go
 * unchanged to an optional WAV writer, a copy goes into a short buffer that feeds a live monitor
 * chain of gain, effects and playback, and a peak level is computed for metering. Start builds the
 * whole chain and begins capture, StartRecording and StopRecording open and finalize the take file
 * while capture runs, and Stop tears everything down. Gain and effect settings live in fields, so
 * they survive Stop and are reapplied when the next Start builds a new chain.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MiKara.Services.Audio;

public sealed class MicrophoneService : IDisposable
{
    /// <summary>
    /// Non-null exactly while capture runs; IsRunning is derived from it.
    /// </summary>
    private WaveInEvent? _waveIn;
    /// <summary>
    /// Non-null only between StartRecording and StopRecording. It receives the device's raw 16-bit
    /// bytes, so the stored take never contains gain or effects.
    /// </summary>
    private WaveFileWriter? _writer;
    /// <summary>
    /// Guards _writer between the capture thread's writes and StopRecording on the caller's thread.
    /// </summary>
    private readonly object _writerLock = new();
    private BufferedWaveProvider? _monitorBuffer;
    private WaveOutEvent? _monitorOut;
    private MutableGainSampleProvider? _gain;
    private MicrophoneFxSampleProvider? _fx;
    private string? _recordingPath;
    private bool _chorusEnabled;
    private bool _reverbEnabled;
    private bool _echoEnabled;
    /// <summary>
    /// Applied only to the monitor chain and the peak meter; the recorded file stays at device
    /// level.
    /// </summary>
    private float _inputGain = 1f;
    private float _chorusMix = 0.2f;
    private float _reverbMix = 0.25f;
    private float _echoMix = 0.2f;
    private float _echoDelayMs = 240f;
    private float _echoFeedback = 0.28f;

    /// <summary>
    /// Raised from the capture callback with the block's loudest sample after gain, and with 0
    /// after Stop.
    /// </summary>
    public event EventHandler<float>? PeakChanged;
    /// <summary>
    /// Carries the finished file's path and is raised only after the writer has been closed.
    /// </summary>
    public event EventHandler<string>? RecordingStopped;

    public int ActiveDeviceNumber { get; private set; } = -1;
    public bool IsRunning => _waveIn is not null;
    public bool IsRecording => _writer is not null;
    public bool MonitoringEnabled { get; private set; }

    public float InputGain
    {
        get => _inputGain;
        set
        {
            // Clamped to 0..4, the same range MutableGainSampleProvider enforces. A running chain
            // gets the new value at once; while stopped it is kept for the next Start.
            _inputGain = Math.Clamp(value, 0f, 4f);
            if (_gain is not null)
            {
                _gain.Gain = _inputGain;
            }
        }
    }

    public bool ChorusEnabled
    {
        get => _chorusEnabled;
        // Each effect property replaces one value and passes the rest unchanged through
        // ConfigureEffects, so clamping, forwarding and the play/pause decision happen in one
        // place.
        set => ConfigureEffects(_reverbEnabled, _reverbMix, value, _chorusMix, _echoEnabled, _echoMix, _echoDelayMs, _echoFeedback);
    }

    public float ChorusMix
    {
        get => _chorusMix;
        set => ConfigureEffects(_reverbEnabled, _reverbMix, _chorusEnabled, value, _echoEnabled, _echoMix, _echoDelayMs, _echoFeedback);
    }

    public bool ReverbEnabled
    {
        get => _reverbEnabled;
        set => ConfigureEffects(value, _reverbMix, _chorusEnabled, _chorusMix, _echoEnabled, _echoMix, _echoDelayMs, _echoFeedback);
    }

    public float ReverbMix
    {
        get => _reverbMix;
        set => ConfigureEffects(_reverbEnabled, value, _chorusEnabled, _chorusMix, _echoEnabled, _echoMix, _echoDelayMs, _echoFeedback);
    }

    public bool EchoEnabled
    {
        get => _echoEnabled;
        set => ConfigureEffects(_reverbEnabled, _reverbMix, _chorusEnabled, _chorusMix, value, _echoMix, _echoDelayMs, _echoFeedback);
    }

    public float EchoMix { get => _echoMix; set => ConfigureEffects(_reverbEnabled, _reverbMix, _chorusEnabled, _chorusMix, _echoEnabled, value, _echoDelayMs, _echoFeedback); }
    public float EchoDelayMs { get => _echoDelayMs; set => ConfigureEffects(_reverbEnabled, _reverbMix, _chorusEnabled, _chorusMix, _echoEnabled, _echoMix, value, _echoFeedback); }
    public float EchoFeedback { get => _echoFeedback; set => ConfigureEffects(_reverbEnabled, _reverbMix, _chorusEnabled, _chorusMix, _echoEnabled, _echoMix, _echoDelayMs, value); }

    /// <summary>
    /// Stores all eight effect settings, clamped to the same ranges the effect provider enforces,
    /// so the getters report what is actually heard. A running chain receives them immediately;
    /// otherwise they wait for Start.
    /// </summary>
    public void ConfigureEffects(bool reverbEnabled, float reverbMix, bool chorusEnabled, float chorusMix, bool echoEnabled, float echoMix, float echoDelayMs, float echoFeedback)
    {
        _reverbEnabled = reverbEnabled;
        _chorusEnabled = chorusEnabled;
        _echoEnabled = echoEnabled;
        _reverbMix = Math.Clamp(reverbMix, 0f, 1f);
        _chorusMix = Math.Clamp(chorusMix, 0f, 1f);
        _echoMix = Math.Clamp(echoMix, 0f, 1f);
        _echoDelayMs = Math.Clamp(echoDelayMs, 60f, 900f);
        _echoFeedback = Math.Clamp(echoFeedback, 0f, 0.72f);

        if (_fx is not null)
        {
            _fx.ReverbMix = _reverbMix;
            _fx.ChorusMix = _chorusMix;
            _fx.EchoMix = _echoMix;
            _fx.EchoDelayMs = _echoDelayMs;
            _fx.EchoFeedback = _echoFeedback;
            _fx.ReverbEnabled = _reverbEnabled;
            _fx.ChorusEnabled = _chorusEnabled;
            _fx.EchoEnabled = _echoEnabled;
        }

        // An enabled effect keeps the monitor output playing even with monitoring off, because the
        // wet signal is only produced on that path.
        UpdateMonitorPlaybackState();
    }

    /// <summary>
    /// The returned numbers are the indexes 0 to DeviceCount-1 that Start accepts.
    /// </summary>
    public static IReadOnlyList<(int DeviceNumber, string ProductName, int Channels)> GetInputDevices()
    {
        var result = new List<(int, string, int)>();
        for (var i = 0; i < WaveInEvent.DeviceCount; i++)
        {
            var caps = WaveInEvent.GetCapabilities(i);
            result.Add((i, caps.ProductName, caps.Channels));
        }

        return result;
    }

    public void Start(int deviceNumber, bool monitoring)
    {
        // Finalizes any running take and releases the previous device before a new one is opened.
        Stop();
        if (deviceNumber < 0 || deviceNumber >= WaveInEvent.DeviceCount)
        {
            throw new ArgumentOutOfRangeException(nameof(deviceNumber));
        }

        var capabilities = WaveInEvent.GetCapabilities(deviceNumber);
        // Devices with two or more channels are captured as stereo, all others as mono; the format
        // is always 44.1 kHz 16-bit.
        var channels = capabilities.Channels >= 2 ? 2 : 1;
        var format = new WaveFormat(44_100, 16, channels);

        // Three 25 ms buffers set how often DataAvailable fires, and so the minimum delay before
        // audio reaches the monitor.
        _waveIn = new WaveInEvent
        {
            DeviceNumber = deviceNumber,
            WaveFormat = format,
            BufferMilliseconds = 25,
            NumberOfBuffers = 3
        };
        _waveIn.DataAvailable += OnDataAvailable;
        _waveIn.RecordingStopped += OnWaveInStopped;

        // Holds at most 300 ms of captured audio for the monitor. When playback falls behind,
        // excess input is dropped instead of raising an error.
        _monitorBuffer = new BufferedWaveProvider(format)
        {
            BufferDuration = TimeSpan.FromMilliseconds(300),
            DiscardOnBufferOverflow = true
        };
        // Monitor chain: buffered bytes become float samples, get the input gain, then the
        // effects. IncludeDry decides whether the plain voice is heard alongside the effects.
        var source = _monitorBuffer.ToSampleProvider();
        _gain = new MutableGainSampleProvider(source)
        {
            Gain = _inputGain
        };
        _fx = new MicrophoneFxSampleProvider(_gain)
        {
            IncludeDry = monitoring,
            ReverbEnabled = _reverbEnabled,
            ReverbMix = _reverbMix,
            ChorusEnabled = _chorusEnabled,
            ChorusMix = _chorusMix,
            EchoEnabled = _echoEnabled,
            EchoMix = _echoMix,
            EchoDelayMs = _echoDelayMs,
            EchoFeedback = _echoFeedback
        };
        _monitorOut = new WaveOutEvent
        {
            DesiredLatency = 60,
            NumberOfBuffers = 3
        };
        // The effect output is converted back to 16-bit for the playback device.
        _monitorOut.Init(_fx.ToWaveProvider16());
        MonitoringEnabled = monitoring;
        ActiveDeviceNumber = deviceNumber;
        // Playback starts only if monitoring or an effect needs it. The chain is complete before
        // capture starts, so the first block already finds it.
        UpdateMonitorPlaybackState();

        _waveIn.StartRecording();
    }

    /// <summary>
    /// Only controls whether the dry voice is mixed in; the playback device may keep running for
    /// the effects.
    /// </summary>
    public void SetMonitoring(bool enabled)
    {
        MonitoringEnabled = enabled;
        if (_fx is not null)
        {
            _fx.IncludeDry = enabled;
        }

        UpdateMonitorPlaybackState();
    }



    /// <summary>
    /// True whenever something would be audible on the monitor output; only then is captured audio
    /// copied into the monitor buffer.
    /// </summary>
    private bool NeedsMonitorData => MonitoringEnabled || _reverbEnabled || _chorusEnabled || _echoEnabled;

    /// <summary>
    /// Plays or pauses the monitor output to match NeedsMonitorData. When pausing, it empties the
    /// buffer so that resuming does not first play up to 300 ms of old audio. Before Start it only
    /// updates IncludeDry, if a chain exists, and returns.
    /// </summary>
    private void UpdateMonitorPlaybackState()
    {
        if (_fx is not null)
        {
            _fx.IncludeDry = MonitoringEnabled;
        }

        if (_monitorOut is null)
        {
            return;
        }

        if (NeedsMonitorData)
        {
            if (_monitorOut.PlaybackState != PlaybackState.Playing)
            {
                _monitorOut.Play();
            }
        }
        else
        {
            if (_monitorOut.PlaybackState == PlaybackState.Playing)
            {
                _monitorOut.Pause();
            }

            _monitorBuffer?.ClearBuffer();
        }
    }

    /// <summary>
    /// Requires a running capture and no open take. The file uses the capture format, so the take
    /// is mono or stereo 44.1 kHz 16-bit depending on the device.
    /// </summary>
    public void StartRecording(string path)
    {
        if (_waveIn is null)
        {
            throw new InvalidOperationException("Mikrofoneingang ist nicht gestartet.");
        }

        if (_writer is not null)
        {
            throw new InvalidOperationException("Es läuft bereits eine Aufnahme.");
        }

        // Creates the target folder if needed before the writer opens the file.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        _recordingPath = path;
        _writer = new WaveFileWriter(path, _waveIn.WaveFormat);
    }

    /// <summary>
    /// Does nothing when no take is open. The writer is disposed before the event is raised, so
    /// handlers see a complete WAV file.
    /// </summary>
    public void StopRecording()
    {
        lock (_writerLock)
        {
            if (_writer is null)
            {
                return;
            }

            _writer.Dispose();
            _writer = null;
        }

        if (_recordingPath is not null)
        {
            RecordingStopped?.Invoke(this, _recordingPath);
        }

        _recordingPath = null;
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        // Only the recorded byte count is written; the rest of the buffer is not part of this
        // block.
        lock (_writerLock)
        {
            _writer?.Write(e.Buffer, 0, e.BytesRecorded);
        }

        if (NeedsMonitorData)
        {
            _monitorBuffer?.AddSamples(e.Buffer, 0, e.BytesRecorded);
        }

        // Reads the block as little-endian signed 16-bit samples across all channels. For example,
        // bytes 0x00 0x40 give 16384, which is 0.5, and with gain 2 that is a peak of 1.0. The
        // value is not clamped, so gains above 1 can report peaks above 1.
        var peak = 0f;
        for (var i = 0; i + 1 < e.BytesRecorded; i += 2)
        {
            var sample = (short)(e.Buffer[i] | (e.Buffer[i + 1] << 8)) / 32768f;
            sample *= _inputGain;
            peak = Math.Max(peak, Math.Abs(sample));
        }

        PeakChanged?.Invoke(this, peak);
    }

    /// <summary>
    /// When capture ends on its own, the take is finalized here. Stop detaches this handler first,
    /// so Stop never reaches it.
    /// </summary>
    private void OnWaveInStopped(object? sender, StoppedEventArgs e)
    {
        StopRecording();
    }

    /// <summary>
    /// Order matters. The take is finalized before the device goes away, and handlers are detached
    /// before stopping so stopping pushes no more data and does not re-enter OnWaveInStopped. The
    /// monitor output is stopped before its chain is dropped. Gain and effect settings are kept for
    /// the next Start.
    /// </summary>
    public void Stop()
    {
        StopRecording();
        if (_waveIn is not null)
        {
            _waveIn.DataAvailable -= OnDataAvailable;
            _waveIn.RecordingStopped -= OnWaveInStopped;
            // Errors while stopping are swallowed so teardown always continues.
            try
            {
                _waveIn.StopRecording();
            }
            catch
            {
                // ignore
            }

            _waveIn.Dispose();
            _waveIn = null;
        }

        ActiveDeviceNumber = -1;

        if (_monitorOut is not null)
        {
            try
            {
                _monitorOut.Stop();
            }
            catch
            {
                // ignore
            }

            _monitorOut.Dispose();
            _monitorOut = null;
        }

        _monitorBuffer = null;
        _gain = null;
        _fx = null;
        // Monitoring is not remembered across sessions; the next Start sets it again from its
        // argument.
        MonitoringEnabled = false;
        // Drops any peak meter back to silence.
        PeakChanged?.Invoke(this, 0f);
    }

    /// <summary>
    /// Same as Stop. Repeated calls find everything null and only raise PeakChanged again.
    /// </summary>
    public void Dispose()
    {
        Stop();
    }
}
