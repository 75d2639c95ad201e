/*
 * Turns a dry microphone take into a finished export on a background task. RenderCore builds a
 * pull chain: the take gets the stored input gain, a latency shift and, if requested, the same
 * effects used for monitoring. It is then brought to stereo 44.1 kHz, optionally mixed with a
 * backing track started at the song position, soft-limited and written as a 16-bit WAV.
 * RenderAsync runs that chain directly for non-MP3 targets; for MP3 it renders a temporary WAV
 * first and hands it to MediaToolService for encoding. Failures remove partly written output and
 * rethrow.
 */
using MiKara.Models;
using MiKara.Services.Tools;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace MiKara.Services.Audio;

public sealed class RecordingMixService
{
    private const int OutputSampleRate = 44_100;

    public async Task RenderAsync(
        string dryMicrophonePath,
        string destinationPath,
        string? backingPath,
        RecordingBackingMode backingMode,
        bool includeEffects,
        MicrophoneSettings microphone,
        double songStartPositionMs,
        double backingVolume,
        IProgress<string>? progress = null,
        CancellationToken token = default)
    {
        // Any extension other than .mp3, compared case-insensitively, gets WAV content written
        // straight to the destination.
        if (!string.Equals(Path.GetExtension(destinationPath), ".mp3", StringComparison.OrdinalIgnoreCase))
        {
            await Task.Run(() => RenderCore(dryMicrophonePath, destinationPath, backingPath, backingMode, includeEffects, microphone, songStartPositionMs, backingVolume, progress, token), token);
            return;
        }

        // MP3 export first renders to a uniquely named WAV in the local application data cache.
        var tempDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MiKara", "Cache", "RecordingMix");
        Directory.CreateDirectory(tempDirectory);
        var tempWav = Path.Combine(tempDirectory, Guid.NewGuid().ToString("N") + ".wav");

        try
        {
            await Task.Run(() => RenderCore(dryMicrophonePath, tempWav, backingPath, backingMode, includeEffects, microphone, songStartPositionMs, backingVolume, progress, token), token);
            token.ThrowIfCancellationRequested();

            var media = new MediaToolService();
            // The encoder reads the temporary WAV; the token is passed on as well.
            await media.EncodeMp3Async(tempWav, destinationPath, 192, progress, token);
            progress?.Report("MP3-Aufnahme fertig gespeichert.");
        }
        catch
        {
            // On any failure or cancellation a partial MP3 is removed before the exception
            // propagates. Cleanup errors are ignored so they cannot hide it.
            try
            {
                if (File.Exists(destinationPath))
                {
                    File.Delete(destinationPath);
                }
            }
            catch
            {
                // ignore
            }

            throw;
        }
        finally
        {
            // The temporary WAV is deleted whether or not encoding succeeded.
            try
            {
                if (File.Exists(tempWav))
                {
                    File.Delete(tempWav);
                }
            }
            catch
            {
                // ignore
            }
        }
    }

    private static void RenderCore(
        string dryMicrophonePath,
        string destinationPath,
        string? backingPath,
        RecordingBackingMode backingMode,
        bool includeEffects,
        MicrophoneSettings microphone,
        double songStartPositionMs,
        double backingVolume,
        IProgress<string>? progress,
        CancellationToken token)
    {
        // Fails before any output file or folder is created.
        if (!File.Exists(dryMicrophonePath))
        {
            throw new FileNotFoundException("Die trockene Mikrofonaufnahme wurde nicht gefunden.", dryMicrophonePath);
        }

        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
        token.ThrowIfCancellationRequested();

        progress?.Report("Gesangs-Take wird vorbereitet …");

        using var vocal = new AudioFileReader(dryMicrophonePath);
        // Taken from the file before any offset or tail, and later used to cut the backing track
        // to the take's length.
        var vocalDuration = vocal.TotalTime;

        ISampleProvider voice = vocal;
        // The recording holds raw device levels, so the input gain chosen while singing is applied
        // here.
        voice = new MutableGainSampleProvider(voice)
        {
            Gain = (float)Math.Clamp(microphone.InputGain, 0d, 4d)
        };

        // Latenz-Offset: positiv = Gesang im Export etwas früher, negativ = Gesang etwas später.
        var latencyOffsetMs = microphone.LatencyOffsetMs;
        // Offsets under 0.5 ms are ignored. For example, +35 skips the first 35 ms of the take,
        // and -20 prepends 20 ms of silence.
        if (Math.Abs(latencyOffsetMs) >= 0.5d)
        {
            var offset = new OffsetSampleProvider(voice);
            if (latencyOffsetMs > 0d)
            {
                offset.SkipOver = TimeSpan.FromMilliseconds(latencyOffsetMs);
            }
            else
            {
                offset.DelayBy = TimeSpan.FromMilliseconds(-latencyOffsetMs);
            }

            voice = offset;
        }

        // The silence is appended before the effects, so they process it and decay into it rather
        // than stopping at the last sung sample.
        if (includeEffects)
        {
            // Hall und Delay benötigen am Ende etwas Nachlaufzeit.
            var voiceWithTail = new OffsetSampleProvider(voice)
            {
                LeadOut = TimeSpan.FromMilliseconds(CalculateEffectTailMs(microphone))
            };

            // IncludeDry is always on here, unlike in monitoring, so the export always contains
            // the voice itself.
            voice = new MicrophoneFxSampleProvider(voiceWithTail)
            {
                IncludeDry = true,
                ReverbEnabled = microphone.ReverbEnabled,
                ReverbMix = (float)microphone.ReverbMix,
                ChorusEnabled = microphone.ChorusEnabled,
                ChorusMix = (float)microphone.ChorusMix,
                EchoEnabled = microphone.EchoEnabled,
                EchoMix = (float)microphone.EchoMix,
                EchoDelayMs = (float)microphone.EchoDelayMs,
                EchoFeedback = (float)microphone.EchoFeedback
            };
        }

        // Mixing needs identical formats, so the voice and the backing are both converted to
        // stereo 44.1 kHz.
        voice = ToStereo44100(voice);
        ISampleProvider outputProvider = voice;

        AudioFileReader? backing = null;
        try
        {
            // Every mode except VoiceOnly requires an existing backing file; Original and the
            // other mode differ only in the progress text.
            if (backingMode != RecordingBackingMode.VoiceOnly)
            {
                if (string.IsNullOrWhiteSpace(backingPath) || !File.Exists(backingPath))
                {
                    throw new FileNotFoundException("Die gewählte Musikspur ist nicht verfügbar.", backingPath);
                }

                progress?.Report(backingMode == RecordingBackingMode.Original
                    ? "Originalmusik wird mit dem Gesang gemischt …"
                    : "Instrumentalspur wird mit dem Gesang gemischt …");

                backing = new AudioFileReader(backingPath);
                // The start position is clamped to the track length, so a position past the end
                // gives no backing audio rather than an error.
                var safeStartMs = Math.Clamp(songStartPositionMs, 0d, backing.TotalTime.TotalMilliseconds);
                backing.CurrentTime = TimeSpan.FromMilliseconds(safeStartMs);

                var backingProvider = new VolumeSampleProvider(ToStereo44100(backing))
                {
                    Volume = (float)Math.Clamp(backingVolume, 0d, 1d)
                };

                // The backing is cut to the take's length plus the same tail the effects received;
                // with reverb on, a take gets 900 ms more music.
                var tailMs = includeEffects ? CalculateEffectTailMs(microphone) : 0d;
                var backingWithTail = new OffsetSampleProvider(backingProvider)
                {
                    Take = vocalDuration + TimeSpan.FromMilliseconds(tailMs)
                };

                // With ReadFully off, the mix ends once both inputs are exhausted.
                outputProvider = new MixingSampleProvider(new[] { backingWithTail, voice })
                {
                    ReadFully = false
                };
            }
            else
            {
                progress?.Report("Nur-Gesang-Aufnahme wird gerendert …");
            }

            // Cancellation is checked only between stages; writing the file itself runs to
            // completion.
            token.ThrowIfCancellationRequested();

            // Schutzbegrenzung für den gerenderten Export (unabhängig von Aufnahme oder Backing).
            outputProvider = new SoftLimiterSampleProvider(outputProvider);
            // Pulls the whole chain until it ends and stores 16-bit samples. The limiter keeps
            // values below full scale.
            WaveFileWriter.CreateWaveFile16(destinationPath, outputProvider);

            token.ThrowIfCancellationRequested();
            progress?.Report("Aufnahme fertig gespeichert.");
        }
        catch
        {
            // A partly written WAV is deleted before rethrowing.
            try
            {
                if (File.Exists(destinationPath))
                {
                    File.Delete(destinationPath);
                }
            }
            catch
            {
                // ignore
            }

            throw;
        }
        finally
        {
            // The vocal reader is closed by its using declaration; the backing reader is closed
            // here.
            backing?.Dispose();
        }
    }

    /// <summary>
    /// Estimates how long the effects keep sounding after the last sample, from 140 to 2,600 ms.
    /// Example: an echo of 240 ms at feedback 0.28 gives 1 + 1.4 = 2.4 repeats, so 240 × 2.4 + 180
    /// = 756 ms; with reverb on as well, the 900 ms reverb value wins.
    /// </summary>
    private static double CalculateEffectTailMs(MicrophoneSettings microphone)
    {
        var tail = 140d;
        if (microphone.ChorusEnabled)
        {
            tail = Math.Max(tail, 180d);
        }

        if (microphone.ReverbEnabled)
        {
            tail = Math.Max(tail, 900d);
        }

        if (microphone.EchoEnabled)
        {
            var feedback = Math.Clamp(microphone.EchoFeedback, 0d, 0.72d);
            // Feedback up to 0.05 counts as one repeat; above that, the repeats grow linearly to
            // at most 4.6 at the 0.72 cap.
            var estimatedRepeats = feedback <= 0.05d ? 1d : Math.Min(5d, 1d + feedback * 5d);
            tail = Math.Max(tail, microphone.EchoDelayMs * estimatedRepeats + 180d);
        }

        // The upper bound also limits delays, which are not clamped here: 900 ms at 0.72 feedback
        // would give 4,320 ms and is cut to 2,600.
        return Math.Clamp(tail, 140d, 2600d);
    }

    /// <summary>
    /// Mono is duplicated to both sides, stereo passes through and other channel counts are
    /// rejected. Any other sample rate is resampled to 44.1 kHz.
    /// </summary>
    private static ISampleProvider ToStereo44100(ISampleProvider source)
    {
        ISampleProvider provider = source;
        if (provider.WaveFormat.Channels == 1)
        {
            provider = new MonoToStereoSampleProvider(provider);
        }
        else if (provider.WaveFormat.Channels != 2)
        {
            throw new NotSupportedException($"Aufnahmen mit {provider.WaveFormat.Channels} Kanälen werden noch nicht unterstützt.");
        }

        if (provider.WaveFormat.SampleRate != OutputSampleRate)
        {
            provider = new WdlResamplingSampleProvider(provider, OutputSampleRate);
        }

        return provider;
    }



    /// <summary>
    /// Final export limiter using the same curve as the effect limiter with a gentler bend. An
    /// input of 1.0 becomes about 0.940, and nothing exceeds 0.995.
    /// </summary>
    private sealed class SoftLimiterSampleProvider : ISampleProvider
    {
        private readonly ISampleProvider _source;

        public SoftLimiterSampleProvider(ISampleProvider source)
        {
            _source = source;
        }

        public WaveFormat WaveFormat => _source.WaveFormat;

        public int Read(float[] buffer, int offset, int count)
        {
            var read = _source.Read(buffer, offset, count);
            for (var i = 0; i < read; i++)
            {
                var idx = offset + i;
                var s = buffer[idx];
                var abs = Math.Abs(s);
                if (abs > 0.90f)
                {
                    var sign = Math.Sign(s);
                    var overload = abs - 0.90f;
                    // Sanftes Soft-Limit ohne harte digitale Klippe.
                    var shaped = 0.90f + 0.095f * (1f - MathF.Exp(-overload * 5.5f));
                    buffer[idx] = sign * Math.Min(0.995f, shaped);
                }
            }

            return read;
        }
    }
}
