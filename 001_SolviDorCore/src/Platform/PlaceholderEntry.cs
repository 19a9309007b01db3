using System;

namespace SolviDor.Core.Platform
{
    /// <summary>One row of a remote (or shared local) folder, as the daemon sees it before any of it becomes files.</summary>
    public sealed class PlaceholderEntry
    {
        public string Name { get; set; }
        public bool IsDirectory { get; set; }
        public long Size { get; set; }
        public DateTime ModifiedUtc { get; set; }
        /// <summary>Whatever the daemon needs to find this object again: a file id, or the object's own path.</summary>
        public byte[] Identity { get; set; }
    }

    public sealed class HydrationRequest
    {
        public byte[] Identity { get; set; }
        public long RequiredOffset { get; set; }
        public long RequiredLength { get; set; }
        public long FileSize { get; set; }
        public long TransferKey { get; set; }
    }

    public sealed class LocalEntry
    {
        public string FullPath { get; set; }
        public bool IsDirectory { get; set; }
    }
}
