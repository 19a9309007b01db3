/*
 * Internal labels for engine work kinds and how an attempt ended.
 */
namespace SolviDor.Core.Engine;

internal enum Disposition { Done, Retry, Block }

internal enum WorkKind { Upload, Delete, FolderDelete, Move, Relist }
