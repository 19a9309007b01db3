/*
 * Holds plain data for workspace search: filter options with string defaults of "all", "any" and
 * "relevance", the shape of a single matched item, and a result envelope with counts, folder and
 * file lists and a flag for more results.
 */
using System;
using System.Collections.Generic;

namespace SolviDor.Core.Studio
{
    public sealed class SearchFilterOptions
    {
        /// <summary>Match against the basename only.</summary>
        public bool NameOnly { get; set; }

        /// <summary>
        /// The defaults are literal strings and nothing in these classes checks them, so any string
        /// is stored as given.
        /// </summary>
        public string Kind { get; set; } = "all";

        public string Extension { get; set; } = "";

        public string SizeBucket { get; set; } = "any";

        public string DateBucket { get; set; } = "any";

        public string SortBy { get; set; } = "relevance";
    }

    public sealed class WorkspaceSearchItem
    {
        public string? Name { get; set; }
        public string? Path { get; set; }
        public bool IsFolder { get; set; }
        public long SizeBytes { get; set; }
        public int ChildCount { get; set; }
        public DateTime? ModifiedUtc { get; set; }
        public string? Kind { get; set; }
        public string? Extension { get; set; }
        public double Score { get; set; }
    }

    public sealed class WorkspaceSearchResult
    {
        public string? Query { get; set; }
        public string? ScopeFolder { get; set; }
        public int IndexedCount { get; set; }
        public int TotalFolders { get; set; }
        public int TotalFiles { get; set; }
        public bool HasMore { get; set; }
        public IReadOnlyList<WorkspaceSearchItem>? Folders { get; set; }
        public IReadOnlyList<WorkspaceSearchItem>? Files { get; set; }
    }
}
