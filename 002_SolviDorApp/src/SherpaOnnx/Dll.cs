/*
 * Names the sherpa-onnx native C library and declares the diarization progress callback signature.
 */
namespace SherpaOnnx;

internal static class Dll
{
    public const string Filename = "sherpa-onnx-c-api";
}

public delegate int OfflineSpeakerDiarizationProgressCallback(int numProcessedChunks, int numTotalChunks, IntPtr arg);
