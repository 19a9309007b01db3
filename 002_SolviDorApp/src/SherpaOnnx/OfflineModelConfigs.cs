/*
 * Holds the file paths of offline speech model parts in value types laid out for native code, with
 * each string passed as a pointer to a null-terminated ANSI string.
 */
using System.Runtime.InteropServices;

namespace SherpaOnnx;

public struct OfflineTdnnModelConfig
{
    [MarshalAs(UnmanagedType.LPStr)]
    public string Model;

    public OfflineTdnnModelConfig()
    {
        Model = "";
    }
}

public struct OfflineTransducerModelConfig
{
    [MarshalAs(UnmanagedType.LPStr)]
    public string Encoder;

    [MarshalAs(UnmanagedType.LPStr)]
    public string Decoder;

    [MarshalAs(UnmanagedType.LPStr)]
    public string Joiner;

    /// <summary>
    /// Each parameterless constructor sets every path to an empty string, so an unset field is
    /// passed as an empty string, not a null pointer.
    /// </summary>
    public OfflineTransducerModelConfig()
    {
        Encoder = "";
        Decoder = "";
        Joiner = "";
    }
}

public struct OfflineWenetCtcModelConfig
{
    [MarshalAs(UnmanagedType.LPStr)]
    public string Model;

    public OfflineWenetCtcModelConfig()
    {
        Model = "";
    }
}

public struct OfflineZipformerCtcModelConfig
{
    [MarshalAs(UnmanagedType.LPStr)]
    public string Model;

    public OfflineZipformerCtcModelConfig()
    {
        Model = "";
    }
}
