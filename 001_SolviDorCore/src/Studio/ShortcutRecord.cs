/*
 * Links a folder's original path to a cloud target path, with bytes saved and a text timestamp.
 */
namespace SolviDor.Core.Studio;

public sealed class ShortcutRecord
{
    public string FolderName { get; set; }
    public string OriginalPath { get; set; }
    public string CloudTargetPath { get; set; }
    public long BytesSaved { get; set; }
    public string CreatedAtUtc { get; set; }
}
