using SolviDor.Core.Studio;

namespace SolviDor.App.Media;

/// <summary>
/// Where the sherpa-onnx models live, under &lt;data folder&gt;\models\sherpa-onnx: Parakeet TDT v3
/// (int8 encoder, decoder, joiner, tokens), Silero VAD, and for diarization the pyannote
/// segmentation model and a speaker-embedding model.
/// </summary>
internal sealed class SherpaModelPaths
{
    public const string AsrFolder = "sherpa-onnx-nemo-parakeet-tdt-0.6b-v3-int8";

    public string Root { get; private set; } = "";
    public string AsrEncoder { get; private set; } = "";
    public string AsrDecoder { get; private set; } = "";
    public string AsrJoiner { get; private set; } = "";
    public string AsrTokens { get; private set; } = "";
    public string SileroVad { get; private set; } = "";
    public string DiarizeSegmentation { get; private set; } = "";
    public string DiarizeEmbedding { get; private set; } = "";

    public static SherpaModelPaths For(string dataFolder)
    {
        var root = Path.Combine(dataFolder ?? "", "models", "sherpa-onnx");
        var asr = Path.Combine(root, AsrFolder);
        return new SherpaModelPaths
        {
            Root = root,
            AsrEncoder = Path.Combine(asr, "encoder.int8.onnx"),
            AsrDecoder = Path.Combine(asr, "decoder.int8.onnx"),
            AsrJoiner = Path.Combine(asr, "joiner.int8.onnx"),
            AsrTokens = Path.Combine(asr, "tokens.txt"),
            SileroVad = Path.Combine(root, "silero_vad.onnx"),
            DiarizeSegmentation = Path.Combine(root, "sherpa-onnx-pyannote-segmentation-3-0", "model.onnx"),
            DiarizeEmbedding = Path.Combine(root, "3dspeaker_speech_eres2net_base_sv_zh-cn_3dspeaker_16k.onnx"),
        };
    }

    /// <summary>The model files a run needs that are absent or empty.</summary>
    public List<string> MissingFiles(bool diarize)
    {
        var needed = new List<string> { AsrEncoder, AsrDecoder, AsrJoiner, AsrTokens, SileroVad };
        if (diarize) needed.AddRange([DiarizeSegmentation, DiarizeEmbedding]);
        return needed.Where(p => !File.Exists(p) || new FileInfo(p).Length == 0).ToList();
    }
}

/// <summary>
/// Readies the speech runtime before a file is transcribed. The models are not downloaded on this
/// system: the run goes on only when they are already in place, else it stops with the reason.
/// </summary>
internal static class SherpaRuntime
{
    public static Task<SherpaModelPaths> EnsureReadyAsync(string dataFolder, bool diarize, Action<string, double>? progress, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var paths = SherpaModelPaths.For(dataFolder);
        progress?.Invoke("preparing_runtime", 0.02);
        var missing = paths.MissingFiles(diarize);
        if (missing.Count > 0)
        {
            var names = string.Join(", ", missing.Select(p => p.Substring(paths.Root.Length).TrimStart('\\', '/')));
            throw new InvalidOperationException(
                $"Speech models are not ready: {names} missing under {paths.Root}. They cannot be downloaded here; place the sherpa-onnx model files there.");
        }
        progress?.Invoke("preparing_runtime", 0.04);
        return Task.FromResult(paths);
    }
}

/// <summary>
/// Decodes a media file to 16 kHz mono float samples. WAV (RIFF/WAVE, by its header) is decoded
/// by Core's WavAudioDecoder; other containers need Windows Media Foundation, which this build
/// does not carry, so they are refused with the reason.
/// </summary>
internal static class WindowsAudioDecoder
{
    public static Task<float[]> DecodeTo16kMonoAsync(string path, CancellationToken ct) => Task.Run(() =>
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var head = new byte[12];
        var read = stream.Read(head, 0, head.Length);
        ct.ThrowIfCancellationRequested();
        if (read < 12 || head[0] != 'R' || head[1] != 'I' || head[2] != 'F' || head[3] != 'F' || head[8] != 'W' || head[9] != 'A' || head[10] != 'V' || head[11] != 'E')
            throw new NotSupportedException($"Cannot decode {Path.GetFileName(path)}: only WAV audio can be decoded on this system.");
        stream.Position = 0;
        return WavAudioDecoder.DecodeTo16kMono(stream);
    }, ct);
}
