using System.Runtime.InteropServices;

namespace SherpaOnnx;

/// <summary>
/// A detected speech segment copied out of its native structure: the
/// start sample and the segment's samples.
/// </summary>
public class SpeechSegment
{
    public long _start;
    private float[] _samples;

    public unsafe SpeechSegment(IntPtr handle)
    {
        // Everything is copied out, so this object never holds a pointer into native memory.
        var impl = Marshal.PtrToStructure<Impl>(handle);
        _start = impl.Start;
        var source = (float*)impl.Samples;
        // With a Count of zero the array is empty and the source pointer is never read.
        _samples = new float[impl.Count];
        fixed (float* target = _samples)
        {
            for (var i = 0; i < impl.Count; i++)
            {
                target[i] = source[i];
            }
        }
    }

    public long Start => _start;

    public float[] Samples => _samples;

    /// <summary>
    /// This must mirror the native layout: a 64-bit start, a pointer, then a 32-bit count.
    /// </summary>
    private struct Impl
    {
        public long Start;
        public IntPtr Samples;
        public int Count;
    }
}
