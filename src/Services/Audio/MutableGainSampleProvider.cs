/*
 * Multiplies every sample by an adjustable gain, clamped to 0..4 at each Read, and hard-clips the
 * result to -1..1. A gain change takes effect from the next block read.
 */
using NAudio.Wave;
using System;

namespace MiKara.Services.Audio;

public sealed class MutableGainSampleProvider : ISampleProvider
{
    private readonly ISampleProvider _source;

    public float Gain { get; set; } = 1f;

    public MutableGainSampleProvider(ISampleProvider source)
    {
        _source = source;
    }

    public WaveFormat WaveFormat => _source.WaveFormat;

    public int Read(float[] buffer, int offset, int count)
    {
        var read = _source.Read(buffer, offset, count);
        var gain = Math.Clamp(Gain, 0f, 4f);
        for (var i = 0; i < read; i++)
        {
            buffer[offset + i] = Math.Clamp(buffer[offset + i] * gain, -1f, 1f);
        }

        return read;
    }
}
