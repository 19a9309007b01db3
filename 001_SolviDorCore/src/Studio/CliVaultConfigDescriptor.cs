/*
 * Holds endpoint, bucket, user prefix, access key id and storage key values as settable strings.
 */
namespace SolviDor.Core.Studio;

public sealed class CliVaultConfigDescriptor
{
    public string Endpoint { get; set; }

    public string Bucket { get; set; }

    public string UserPrefix { get; set; }

    public string AccessKeyId { get; set; }

    public string StorageKeyValue { get; set; }
}
