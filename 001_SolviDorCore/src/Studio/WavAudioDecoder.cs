/*
 * Parses RIFF/WAVE data from a byte array or a seekable stream. It walks the chunks to collect the
 * fmt fields and the first data chunk. It then averages the interleaved samples into a single
 * float channel clamped to [-1, 1] and linearly resamples that channel to 16 kHz when the source
 * rate differs. The byte-array overload only rejects inputs shorter than 44 bytes before wrapping
 * them in a read-only MemoryStream; every other check happens in the stream overload. Unsigned
 * 8-bit PCM is accepted as well.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace SolviDor.Core.Studio;

/// <summary>
/// Decodes WAV to 16 kHz mono float. PCM 16/24/32-bit, IEEE float 32-bit, WAVE_FORMAT_EXTENSIBLE.
/// </summary>
public static class WavAudioDecoder
{
    public const int TargetSampleRate = 16000;

    public static float[] DecodeTo16kMono(byte[] wavBytes)
    {
        // Forty-four bytes is the size of a minimal header holding the RIFF, fmt and data chunk
        // headers.
        if (wavBytes is null || wavBytes.Length < 44)
            throw new InvalidDataException("WAV data is too short.");

        using var ms = new MemoryStream(wavBytes, writable: false);
        return DecodeTo16kMono(ms);
    }

    public static float[] DecodeTo16kMono(Stream stream)
    {
        if (stream is null)
            throw new ArgumentNullException(nameof(stream));

        // leaveOpen keeps the caller's stream open after the reader is disposed. The stream's
        // Position and Length are used below, so it must support seeking.
        using var br = new BinaryReader(stream, Encoding.ASCII, leaveOpen: true);

        var tag = Encoding.ASCII.GetString(br.ReadBytes(4));
        if (tag != "RIFF")
            throw new InvalidDataException("Not a RIFF WAV stream.");

        // The RIFF size field is ignored; the chunk walk is bounded by the stream length instead.
        br.ReadUInt32();
        var fmtTag = Encoding.ASCII.GetString(br.ReadBytes(4));
        if (fmtTag != "WAVE")
            throw new InvalidDataException("Missing WAVE header.");

        ushort audioFormat = 0;
        ushort channels = 0;
        int sampleRate = 0;
        ushort bitsPerSample = 0;
        bool foundFmt = false;
        byte[]? dataPayload = null;

        while (stream.Position + 8 <= stream.Length)
        {
            var chunkId = Encoding.ASCII.GetString(br.ReadBytes(4));
            var chunkSize = br.ReadUInt32();
            // Chunks are padded to an even length, so a 21-byte chunk advances 22 bytes. Unknown
            // chunks are skipped by seeking to this offset.
            var next = stream.Position + chunkSize + (chunkSize & 1);

            if (chunkId == "fmt ")
            {
                if (chunkSize < 16)
                    throw new InvalidDataException("Invalid WAV fmt chunk.");

                audioFormat = br.ReadUInt16();
                channels = br.ReadUInt16();
                sampleRate = (int)br.ReadUInt32();
                br.ReadUInt32(); // byte rate
                br.ReadUInt16(); // block align
                bitsPerSample = br.ReadUInt16();

                // WAVE_FORMAT_EXTENSIBLE (0xFFFE) — sub-format GUID in first 2 bytes at offset 24
                if (audioFormat == 0xFFFE && chunkSize >= 40)
                {
                    // A cbSize of 22 covers valid bits, channel mask and subformat. The first two
                    // subformat bytes replace audioFormat, so the format checks below see the
                    // underlying tag instead of 0xFFFE.
                    var cbSize = br.ReadUInt16();
                    if (cbSize >= 22)
                    {
                        br.ReadUInt16(); // valid bits
                        br.ReadUInt32(); // channel mask
                        audioFormat = br.ReadUInt16(); // SubFormat.wFormatTag
                    }
                }

                foundFmt = true;
            }
            else if (chunkId == "data")
            {
                // A declared data size larger than the rest of the stream is clamped to what
                // remains. The walk stops at the first data chunk, so a fmt chunk that comes after
                // the data is never read, and that case ends in the exception below.
                var available = Math.Max(0, stream.Length - stream.Position);
                var dataLen = (int)Math.Min((long)chunkSize, available);
                dataPayload = br.ReadBytes(dataLen);
                break;
            }

            // A chunk whose declared size runs past the end stops the walk instead of seeking
            // beyond the stream.
            if (next > stream.Length)
                break;
            stream.Position = next;
        }

        if (!foundFmt || dataPayload is null || channels == 0 || sampleRate <= 0)
            throw new InvalidDataException("WAV missing fmt or data chunk.");

        var mono = ConvertPcmToMonoFloat(dataPayload, audioFormat, channels, bitsPerSample);
        return sampleRate == TargetSampleRate
            ? mono
            : ResampleLinear(mono, sampleRate, TargetSampleRate);
    }

    private static float[] ConvertPcmToMonoFloat(byte[] data, ushort audioFormat, int channels, int bitsPerSample)
    {
        // Integer division means 12-bit input becomes 1 byte and later fails the format check,
        // while 4-bit input becomes 0 and throws here.
        var bytesPerSample = bitsPerSample / 8;
        if (bytesPerSample <= 0)
            throw new InvalidDataException($"Unsupported WAV bit depth: {bitsPerSample}");

        var frameSize = bytesPerSample * channels;
        // Trailing bytes that do not fill a whole frame are dropped.
        var frames = data.Length / frameSize;
        var mono = new float[frames];

        for (var f = 0; f < frames; f++)
        {
            double sum = 0;
            var frameBase = f * frameSize;
            for (var c = 0; c < channels; c++)
            {
                var o = frameBase + c * bytesPerSample;
                double sample;

                if (audioFormat == 3 && bitsPerSample == 32)
                {
                    sample = BitConverter.ToSingle(data, o);
                }
                else if (audioFormat == 1 && bitsPerSample == 16)
                {
                    // This reads a little-endian signed value scaled by 32768, so -32768 maps to
                    // -1.0 and 32767 to about 0.99997.
                    sample = (short)(data[o] | (data[o + 1] << 8)) / 32768.0;
                }
                else if (audioFormat == 1 && bitsPerSample == 8)
                {
                    // 8-bit PCM is unsigned with 128 as silence, so 0 maps to -1.0 and 255 to
                    // about 0.992.
                    sample = (data[o] - 128) / 128.0;
                }
                else if (audioFormat == 1 && bitsPerSample == 24)
                {
                    var s = data[o] | (data[o + 1] << 8) | (data[o + 2] << 16);
                    // The sign bit of the 24-bit value is copied into the top byte, so 0xFFFFFF
                    // becomes -1.
                    if ((s & 0x800000) != 0)
                        s |= unchecked((int)0xFF000000);
                    sample = s / 8388608.0;
                }
                else if (audioFormat == 1 && bitsPerSample == 32)
                {
                    sample = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(o)) / 2147483648.0;
                }
                else
                {
                    throw new InvalidDataException(
                        $"Unsupported WAV format={audioFormat} bits={bitsPerSample}");
                }

                sum += sample;
            }

            // Float input can exceed ±1, so the channel average is clamped.
            mono[f] = (float)Math.Max(-1.0, Math.Min(1.0, sum / channels));
        }

        return mono;
    }

    public static float[] ResampleLinear(float[] input, int fromRate, int toRate)
    {
        // Equal rates return the same array instance, and null input returns an empty array.
        if (input is null || input.Length == 0 || fromRate == toRate)
            return input ?? Array.Empty<float>();

        var ratio = (double)fromRate / toRate;
        // For 44100 to 16000, the ratio is 2.75625, so 44100 samples give 16000 outputs. Output 1
        // reads source position 2.75625, which blends 25% of input[2] with 75% of input[3].
        var outLen = Math.Max(1, (int)Math.Round(input.Length / ratio));
        var output = new float[outLen];
        var last = input.Length - 1;

        for (var i = 0; i < outLen; i++)
        {
            var srcPos = i * ratio;
            var i0 = (int)srcPos;
            // Positions at or past the last input sample reuse the final value, so input[i0 + 1]
            // is never read beyond the array.
            if (i0 >= last)
            {
                output[i] = input[last];
                continue;
            }

            var frac = srcPos - i0;
            output[i] = (float)(input[i0] * (1 - frac) + input[i0 + 1] * frac);
        }

        return output;
    }
}
