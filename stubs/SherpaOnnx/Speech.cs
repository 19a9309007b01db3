// Stand-in for the sherpa-onnx C# binding's recognizer, voice activity detector, speaker
// diarization and speaker embedding classes, whose native library and models cannot run here.
// Plain work instead: the VAD finds speech by a frame-energy threshold; the recognizer hears no
// words (empty text, no tokens); diarization gives the VAD's speech stretches, one speaker each
// stretch, all speaker 0; the embedding is a crude band-energy profile of the voice.
namespace SherpaOnnx;

/// <summary>A speech stretch found by the VAD: its first sample's index in all audio fed, and its samples.</summary>
public sealed class VadSegment(long start, float[] samples)
{
    public long Start { get; } = start;
    public float[] Samples { get; } = samples;
}

public sealed class VoiceActivityDetector : IDisposable
{
    private readonly SileroVadModelConfig _cfg;
    private readonly int _sampleRate, _window;
    private readonly Queue<VadSegment> _done = new();
    private readonly List<float> _pending = new();   // samples not yet a full window
    private readonly List<float> _speech = new();    // candidate or open speech stretch
    private long _fed, _speechStart;
    private bool _open;
    private int _silence;                            // trailing silent samples in _speech

    public VoiceActivityDetector(VadModelConfig config, float bufferSizeInSeconds)
    {
        _cfg = config.SileroVad;
        _sampleRate = config.SampleRate > 0 ? config.SampleRate : 16000;
        _window = _cfg.WindowSize > 0 ? _cfg.WindowSize : 512;
    }

    public void AcceptWaveform(float[] samples)
    {
        _pending.AddRange(samples);
        var at = 0;
        for (; _pending.Count - at >= _window; at += _window)
            Step(_pending.GetRange(at, _window).ToArray());
        _pending.RemoveRange(0, at);
    }

    public bool IsEmpty() => _done.Count == 0;
    public bool IsSpeechDetected() => _open;
    public VadSegment Front() => _done.Peek();
    public void Pop() => _done.Dequeue();
    public void Clear() { _done.Clear(); _speech.Clear(); _open = false; }

    /// <summary>Ends the audio: the short tail is judged and open speech is closed.</summary>
    public void Flush()
    {
        if (_pending.Count > 0) { Step(_pending.ToArray()); _pending.Clear(); }
        if (_open) Close(trimSilence: true);
        _speech.Clear();
    }

    public void Dispose() { }

    // A window is speech when its RMS level passes the threshold scaled to about -41 dBFS at 0.45.
    private void Step(float[] w)
    {
        double sum = 0;
        foreach (var s in w) sum += s * s;
        var speech = Math.Sqrt(sum / w.Length) >= _cfg.Threshold * 0.02;
        if (!_open)
        {
            if (!speech) { _speech.Clear(); _fed += w.Length; return; }
            if (_speech.Count == 0) _speechStart = _fed;
            _speech.AddRange(w);
            _open = _speech.Count >= _cfg.MinSpeechDuration * _sampleRate;
            _silence = 0;
        }
        else
        {
            _speech.AddRange(w);
            _silence = speech ? 0 : _silence + w.Length;
            if (_silence >= _cfg.MinSilenceDuration * _sampleRate) Close(trimSilence: true);
            else if (_cfg.MaxSpeechDuration > 0 && _speech.Count >= _cfg.MaxSpeechDuration * _sampleRate) Close(trimSilence: false);
        }
        _fed += w.Length;
    }

    private void Close(bool trimSilence)
    {
        var n = _speech.Count - (trimSilence ? Math.Min(_silence, _speech.Count) : 0);
        if (n > 0) _done.Enqueue(new VadSegment(_speechStart, _speech.GetRange(0, n).ToArray()));
        _speech.Clear();
        _open = false;
        _silence = 0;
    }
}

public sealed class OfflineRecognizerResult
{
    public string Text { get; internal set; } = "";
    public string[] Tokens { get; internal set; } = [];
    public float[] Timestamps { get; internal set; } = [];
}

public sealed class OfflineStream : IDisposable
{
    internal readonly List<float> Samples = new();
    public void AcceptWaveform(int sampleRate, float[] samples) => Samples.AddRange(samples);
    public OfflineRecognizerResult Result { get; internal set; } = new();
    public void Dispose() { }
}

public sealed class OfflineRecognizer(OfflineRecognizerConfig config) : IDisposable
{
    public OfflineRecognizerConfig Config { get; } = config;
    public OfflineStream CreateStream() => new();

    /// <summary>No model runs here: every stream decodes to no words.</summary>
    public void Decode(OfflineStream stream) => stream.Result = new OfflineRecognizerResult();

    public void Dispose() { }
}

public sealed class OfflineSpeakerDiarizationSegment
{
    public float Start { get; internal set; }
    public float End { get; internal set; }
    public int Speaker { get; internal set; }
}

public sealed class OfflineSpeakerDiarization(OfflineSpeakerDiarizationConfig config) : IDisposable
{
    public int SampleRate => 16000;

    public OfflineSpeakerDiarizationSegment[] Process(float[] samples) => ProcessWithCallback(samples, null, IntPtr.Zero);

    /// <summary>
    /// Speech stretches found by the energy VAD, gaps shorter than MinDurationOff merged and
    /// stretches shorter than MinDurationOn dropped; the callback hears each 10 s chunk done, and
    /// a non-zero answer stops the work (no segments).
    /// </summary>
    public OfflineSpeakerDiarizationSegment[] ProcessWithCallback(float[] samples, Func<int, int, IntPtr, int>? callback, IntPtr arg)
    {
        var vad = new VoiceActivityDetector(new VadModelConfig(), 60);
        var chunk = SampleRate * 10;
        var total = Math.Max(1, (samples.Length + chunk - 1) / chunk);
        var found = new List<OfflineSpeakerDiarizationSegment>();
        void Drain()
        {
            for (; !vad.IsEmpty(); vad.Pop())
            {
                var s = vad.Front();
                float start = s.Start / (float)SampleRate, end = (s.Start + s.Samples.Length) / (float)SampleRate;
                if (found.Count > 0 && start - found[^1].End < config.MinDurationOff) found[^1].End = end;
                else found.Add(new OfflineSpeakerDiarizationSegment { Start = start, End = end });
            }
        }
        for (var i = 0; i < total; i++)
        {
            var n = Math.Min(chunk, samples.Length - i * chunk);
            if (n > 0)
            {
                var part = new float[n];
                Array.Copy(samples, i * chunk, part, 0, n);
                vad.AcceptWaveform(part);
            }
            if (i == total - 1) vad.Flush();
            Drain();
            if (callback is not null && callback(i + 1, total, arg) != 0) return [];
        }
        return found.Where(s => s.End - s.Start >= config.MinDurationOn).ToArray();
    }

    public void Dispose() { }
}

public sealed class OnlineStream : IDisposable
{
    internal readonly List<float> Samples = new();
    internal bool Finished;
    public void AcceptWaveform(int sampleRate, float[] samples) => Samples.AddRange(samples);
    public void InputFinished() => Finished = true;
    public void Dispose() { }
}

public sealed class SpeakerEmbeddingExtractor(SpeakerEmbeddingExtractorConfig config) : IDisposable
{
    private const int Bands = 32, Frame = 512;

    public SpeakerEmbeddingExtractorConfig Config { get; } = config;

    public int Dim => Bands;
    public OnlineStream CreateStream() => new();
    public bool IsReady(OnlineStream stream) => stream.Finished && stream.Samples.Count >= Frame;

    /// <summary>
    /// Mean log energy at 32 log-spaced frequencies (100 Hz to 7 kHz, Goertzel over 512-sample
    /// frames at 16 kHz), centred and scaled to unit length, so cosine similarity compares voices.
    /// </summary>
    public float[] Compute(OnlineStream stream)
    {
        var x = stream.Samples;
        var sum = new double[Bands];
        var frames = 0;
        for (var at = 0; at + Frame <= x.Count; at += Frame, frames++)
            for (var b = 0; b < Bands; b++)
            {
                var f = 100.0 * Math.Pow(70.0, b / (double)(Bands - 1));
                var c = 2 * Math.Cos(2 * Math.PI * f / 16000);
                double s1 = 0, s2 = 0;
                for (var i = 0; i < Frame; i++) { var s0 = x[at + i] + c * s1 - s2; s2 = s1; s1 = s0; }
                sum[b] += Math.Log(1e-9 + s1 * s1 + s2 * s2 - c * s1 * s2);
            }
        if (frames == 0) return [];
        var mean = sum.Average();
        var v = sum.Select(e => e - mean).ToArray();
        var norm = Math.Sqrt(v.Sum(e => e * e));
        return v.Select(e => (float)(norm > 0 ? e / norm : 0)).ToArray();
    }

    public void Dispose() { }
}
