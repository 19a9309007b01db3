/*
 * Three plain data holders for drive, file and scan-root details; UsedBytes is the only computed
 * member.
 */
using System;

namespace SolviDor.Core.Studio
{
    public sealed class LocalDriveSnapshot
    {
        public string Name { get; set; }
        public string RootPath { get; set; }
        public string VolumeLabel { get; set; }
        public bool IsRemovable { get; set; }
        public bool IsSystemDrive { get; set; }
        public long TotalBytes { get; set; }
        public long FreeBytes { get; set; }
        /// <summary>
        /// Derived on each read, not stored. It is clamped at zero, so 100 total and 120 free
        /// reports 0 rather than -20.
        /// </summary>
        public long UsedBytes => Math.Max(0L, TotalBytes - FreeBytes);
    }

    public sealed class LocalCandidateFile
    {
        public string FullPath { get; set; }
        public string RootPath { get; set; }
        public long SizeBytes { get; set; }
        public DateTime ModifiedUtc { get; set; }
        public DateTime AccessedUtc { get; set; }
        public bool IsCloudStub { get; set; }
        public bool IsReparsePoint { get; set; }
    }

    public sealed class LocalScanFolderRoot
    {
        public string Label { get; set; }
        public string FullPath { get; set; }
        public bool IsExternalDrive { get; set; }
    }
}
