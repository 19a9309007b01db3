// Stand-in for the sherpa-onnx C# binding's configuration classes, whose native speech library is
// not served here. Only the members the App sets. Type names differ from the App's own
// SherpaOnnx/OfflineModelConfigs.cs where a clash would arise (the transducer paths are
// OfflineTransducerFiles here), so both assemblies can be referenced together.
namespace SherpaOnnx;

/// <summary>
/// These are classes here, so a nested config is shared by reference. In the sherpa-onnx binding
/// they are structs with fields, so assigning one copies it.
/// </summary>
public sealed class FeatureConfig
{
    public int SampleRate { get; set; } = 16000;
    public int FeatureDim { get; set; } = 80;
}

public sealed class OfflineTransducerFiles
{
    public string Encoder { get; set; } = "";
    public string Decoder { get; set; } = "";
    public string Joiner { get; set; } = "";
}

public sealed class OfflineModelConfig
{
    public OfflineTransducerFiles Transducer { get; set; } = new();
    public string Tokens { get; set; } = "";
    public string ModelType { get; set; } = "";
    public int NumThreads { get; set; } = 1;
    public string Provider { get; set; } = "cpu";
    public int Debug { get; set; }
}

public sealed class OfflineRecognizerConfig
{
    public FeatureConfig FeatConfig { get; set; } = new();
    public OfflineModelConfig ModelConfig { get; set; } = new();
    public string DecodingMethod { get; set; } = "greedy_search";
}

public sealed class SileroVadModelConfig
{
    public string Model { get; set; } = "";
    public float Threshold { get; set; } = 0.5f;
    public float MinSilenceDuration { get; set; } = 0.5f;
    public float MinSpeechDuration { get; set; } = 0.25f;
    public int WindowSize { get; set; } = 512;
    public float MaxSpeechDuration { get; set; } = 5f;
}

public sealed class VadModelConfig
{
    public SileroVadModelConfig SileroVad { get; set; } = new();
    public int SampleRate { get; set; } = 16000;
    public int NumThreads { get; set; } = 1;
    public string Provider { get; set; } = "cpu";
    public int Debug { get; set; }
}

public sealed class OfflineSpeakerSegmentationPyannoteModelConfig
{
    public string Model { get; set; } = "";
}

public sealed class OfflineSpeakerSegmentationModelConfig
{
    public OfflineSpeakerSegmentationPyannoteModelConfig Pyannote { get; set; } = new();
    public int NumThreads { get; set; } = 1;
    public string Provider { get; set; } = "cpu";
    public int Debug { get; set; }
}

public sealed class SpeakerEmbeddingExtractorConfig
{
    public string Model { get; set; } = "";
    public int NumThreads { get; set; } = 1;
    public string Provider { get; set; } = "cpu";
    public int Debug { get; set; }
}

public sealed class FastClusteringConfig
{
    public int NumClusters { get; set; } = -1;
    public float Threshold { get; set; } = 0.5f;
}

public sealed class OfflineSpeakerDiarizationConfig
{
    public OfflineSpeakerSegmentationModelConfig Segmentation { get; set; } = new();
    public SpeakerEmbeddingExtractorConfig Embedding { get; set; } = new();
    public FastClusteringConfig Clustering { get; set; } = new();
    public float MinDurationOn { get; set; } = 0.3f;
    public float MinDurationOff { get; set; } = 0.5f;
}
