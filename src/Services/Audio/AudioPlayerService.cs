/*
 * Plays one audio file at a time for the main window. The pull chain is AudioFileReader, then
 * SpectrumSampleProvider (whose 64 bands the lyrics preview reads), then the volume, then a
 * WaveOutEvent. The output device is opened only when playback first starts, so loading, seeking
 * and reading the position work without one. Load replaces the previous file and device; the
 * volume is kept across loads.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace MiKara.Services.Audio;

public sealed class AudioPlayerService : IDisposable
{
    private AudioFileReader? _reader;
    private SpectrumSampleProvider? _spectrum;
    private VolumeSampleProvider? _volumeStage;
    private WaveOutEvent? _output;
    private float _volume = 1f;

    public bool IsLoaded => _reader is not null;
    public bool IsPlaying => _output?.PlaybackState == PlaybackState.Playing;
    public string? CurrentPath { get; private set; }
    public TimeSpan CurrentTime => _reader?.CurrentTime ?? TimeSpan.Zero;
    public TimeSpan TotalTime => _reader?.TotalTime ?? TimeSpan.Zero;

    /// <summary>
    /// 0–1; takes effect at once on a loaded file and is kept for the next one.
    /// </summary>
    public float Volume
    {
        get => _volume;
        set
        {
            _volume = Math.Clamp(value, 0f, 1f);
            if (_volumeStage is not null)
                _volumeStage.Volume = _volume;
        }
    }

    /// <summary>
    /// Opens the file first, so a file that cannot be read throws and leaves the current one
    /// playing.
    /// </summary>
    public void Load(string path, bool autoPlay)
    {
        var reader = new AudioFileReader(path);
        Close();
        _reader = reader;
        _spectrum = new SpectrumSampleProvider(reader);
        _volumeStage = new VolumeSampleProvider(_spectrum) { Volume = _volume };
        CurrentPath = path;
        if (autoPlay)
            Play();
    }

    public void Play()
    {
        if (_volumeStage is null)
            return;
        if (_output is null)
        {
            _output = new WaveOutEvent();
            _output.Init(_volumeStage);
        }
        _output.Play();
    }

    public void Pause() => _output?.Pause();

    /// <summary>
    /// Stops the device and returns to the start of the file.
    /// </summary>
    public void Stop()
    {
        _output?.Stop();
        if (_reader is not null)
            _reader.Position = 0;
    }

    /// <summary>
    /// Clamps the target to 0..TotalTime.
    /// </summary>
    public void Seek(TimeSpan position)
    {
        if (_reader is null)
            return;
        var clamped = position < TimeSpan.Zero ? TimeSpan.Zero : position > _reader.TotalTime ? _reader.TotalTime : position;
        _reader.CurrentTime = clamped;
    }

    /// <summary>
    /// The 64 spectrum bands of what is playing, or 64 zeros while nothing is loaded.
    /// </summary>
    public float[] GetSpectrumSnapshot() => _spectrum?.GetSpectrumSnapshot() ?? new float[64];

    private void Close()
    {
        _output?.Dispose();
        _output = null;
        _reader?.Dispose();
        _reader = null;
        _spectrum = null;
        _volumeStage = null;
        CurrentPath = null;
    }

    public void Dispose() => Close();
}
