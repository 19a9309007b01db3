/*
 * Settings record for a directly added server node; ServerKind is "direct" unless assigned
 * otherwise.
 */
namespace SolviDor.Core.Studio;

public sealed class DirectServerNodeConfig
{
    public string? Id { get; set; }
    public string? Name { get; set; }
    public string? BaseUrl { get; set; }
    public string ServerKind { get; set; } = "direct";
    public string? SmbSharePath { get; set; }
    public string? AddedAtUtc { get; set; }
}
