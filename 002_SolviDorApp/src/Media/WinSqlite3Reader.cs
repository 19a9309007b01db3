/*
 * Reads rows from a SQLite database file through P/Invoke calls into winsqlite3.dll, with the
 * connection opened read-only. OpenReadOnly checks the path, opens the connection, sets a busy
 * timeout and wraps the native pointer in a SafeHandle that closes it on dispose. Query prepares
 * one statement, binds text parameters by position, steps through the rows and turns each row into
 * a dictionary keyed by column name. QueryReadOnly combines open, query and dispose for one-off
 * calls. Each statement handle is finalized when its Query call returns.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace SolviDor.App.Media;

/// <summary>
/// Thin read-only wrapper around native winsqlite3.dll (no managed SQLite package).
/// </summary>
public sealed class WinSqlite3Reader : IDisposable
{
    public const int SQLITE_OK = 0;
    public const int SQLITE_ROW = 100;
    public const int SQLITE_DONE = 101;

    public const int SQLITE_OPEN_READONLY = 0x00000001;

    public const int SQLITE_INTEGER = 1;
    public const int SQLITE_FLOAT = 2;
    public const int SQLITE_TEXT = 3;
    public const int SQLITE_BLOB = 4;
    public const int SQLITE_NULL = 5;

    /// <summary>
    /// SQLite treats a destructor value of -1 as "copy the bytes now", which is needed because the
    /// managed bind buffer is pinned only for the length of the call.
    /// </summary>
    private static readonly nint SQLITE_TRANSIENT = (nint)(-1);

    private readonly SqliteDbHandle _db;
    private bool _disposed;

    private WinSqlite3Reader(SqliteDbHandle db)
    {
        _db = db;
    }

    public static WinSqlite3Reader OpenReadOnly(string dbPath, int busyTimeoutMs = 2000)
    {
        if (string.IsNullOrWhiteSpace(dbPath))
            throw new ArgumentException("Database path is required.", nameof(dbPath));
        if (!File.Exists(dbPath))
            throw new FileNotFoundException("SQLite database file not found.", dbPath);

        var utf8Path = EncodeUtf8Z(dbPath);
        // The path goes in as null-terminated UTF-8 because sqlite3_open_v2 takes a C string; a
        // zero zVfs selects the default VFS.
        int rc = NativeMethods.sqlite3_open_v2(utf8Path, out nint handle, SQLITE_OPEN_READONLY, nint.Zero);
        // The handle is wrapped before rc is checked so that the error text can be read from it
        // and it is still closed if the open fails.
        var db = new SqliteDbHandle(handle);
        if (rc != SQLITE_OK)
        {
            string msg = ReadErrorMessage(db, rc);
            db.Dispose();
            throw new IOException($"winsqlite3 open failed ({rc}): {msg}");
        }

        // With a timeout set, SQLite retries for up to that many milliseconds on a locked file
        // instead of failing at once; zero or a negative value skips this.
        if (busyTimeoutMs > 0)
            NativeMethods.sqlite3_busy_timeout(db, busyTimeoutMs);

        return new WinSqlite3Reader(db);
    }

    public static List<Dictionary<string, object?>> QueryReadOnly(string dbPath, string sql, params string[] textParameters)
    {
        // Query returns a fully built list, so the connection can be disposed as soon as it
        // returns.
        using var reader = OpenReadOnly(dbPath);
        return reader.Query(sql, textParameters);
    }

    public List<Dictionary<string, object?>> Query(string sql, params string[]? textParameters)
    {
        ThrowIfDisposed();
        // Blank SQL returns an empty list without any native call.
        if (string.IsNullOrWhiteSpace(sql))
            return [];

        var utf8Sql = EncodeUtf8Z(sql);
        // The length excludes the terminator: "SELECT 1" gives a 9-byte buffer and nByte 8. The
        // tail pointer is discarded, so only the first statement in the text is prepared.
        int rc = NativeMethods.sqlite3_prepare_v2(_db, utf8Sql, utf8Sql.Length - 1, out nint stmtHandle, out _);
        if (rc != SQLITE_OK)
        {
            // A statement pointer set on failure is finalized here because it is not yet owned by
            // a SafeHandle.
            if (stmtHandle != nint.Zero)
                NativeMethods.sqlite3_finalize(stmtHandle);
            throw new InvalidOperationException($"winsqlite3 prepare failed ({rc}): {ReadErrorMessage(_db, rc)}");
        }

        // From here on, the using finalizes the statement on every exit path, including bind and
        // step exceptions.
        using var stmt = new SqliteStmtHandle(stmtHandle);

        if (textParameters is { Length: > 0 })
        {
            for (int i = 0; i < textParameters.Length; i++)
            {
                // Binding is by 1-based position, so textParameters[0] fills the first
                // placeholder. A null entry binds as empty text.
                string value = textParameters[i] ?? string.Empty;
                byte[] utf8 = Encoding.UTF8.GetBytes(value);
                // For an empty string a one-byte buffer is passed with a length of 0; the length
                // argument decides the bound value, so the result is empty text.
                byte[] bindBuffer = utf8.Length > 0 ? utf8 : new byte[1];
                int brc = NativeMethods.sqlite3_bind_text(stmt, i + 1, bindBuffer, utf8.Length, SQLITE_TRANSIENT);
                if (brc != SQLITE_OK)
                    throw new InvalidOperationException($"winsqlite3 bind failed ({brc}): {ReadErrorMessage(_db, brc)}");
            }
        }

        // Column names are read once before stepping. A missing name falls back to its index, so
        // an unnamed third column becomes col_2.
        int columnCount = NativeMethods.sqlite3_column_count(stmt);
        var columns = new string[columnCount];
        for (int i = 0; i < columnCount; i++)
        {
            nint namePtr = NativeMethods.sqlite3_column_name(stmt, i);
            columns[i] = namePtr != nint.Zero ? Marshal.PtrToStringUTF8(namePtr) ?? $"col_{i}" : $"col_{i}";
        }

        var rows = new List<Dictionary<string, object?>>();
        // rc keeps the last step result so that a normal end can be told apart from an error after
        // the loop.
        while ((rc = NativeMethods.sqlite3_step(stmt)) == SQLITE_ROW)
        {
            // Keys ignore case, and because values are assigned by indexer, a later column whose
            // name repeats an earlier one (in any casing) overwrites it.
            var row = new Dictionary<string, object?>(columnCount, StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < columnCount; i++)
            {
                int type = NativeMethods.sqlite3_column_type(stmt, i);
                // Integers become long, floats become double, text becomes string (empty if the
                // pointer is null) and NULL becomes null; blobs and any other type are read
                // through column_text as a string or null.
                object? value = type switch
                {
                    SQLITE_INTEGER => NativeMethods.sqlite3_column_int64(stmt, i),
                    SQLITE_FLOAT => NativeMethods.sqlite3_column_double(stmt, i),
                    SQLITE_TEXT => Marshal.PtrToStringUTF8(NativeMethods.sqlite3_column_text(stmt, i)) ?? string.Empty,
                    SQLITE_NULL => null,
                    _ => Marshal.PtrToStringUTF8(NativeMethods.sqlite3_column_text(stmt, i)),
                };
                row[columns[i]] = value;
            }

            rows.Add(row);
        }

        // Any code other than DONE means stepping stopped early, for example when the lock is
        // still held after the busy timeout.
        if (rc != SQLITE_DONE)
            throw new IOException($"winsqlite3 step failed ({rc}): {ReadErrorMessage(_db, rc)}");

        return rows;
    }

    public void Dispose()
    {
        // Repeated Dispose calls do nothing after the first.
        if (_disposed)
            return;
        _disposed = true;
        _db?.Dispose();
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(WinSqlite3Reader));
    }

    /// <summary>
    /// Adds one zero byte after the UTF-8 text: "é" encodes to 2 bytes, giving a 3-byte buffer with
    /// buffer[2] = 0.
    /// </summary>
    private static byte[] EncodeUtf8Z(string text)
    {
        int byteCount = Encoding.UTF8.GetByteCount(text);
        var buffer = new byte[byteCount + 1];
        Encoding.UTF8.GetBytes(text, 0, text.Length, buffer, 0);
        buffer[byteCount] = 0;
        return buffer;
    }

    /// <summary>
    /// Falls back to the numeric code when there is no usable connection handle or SQLite returns
    /// no message.
    /// </summary>
    private static string ReadErrorMessage(SqliteDbHandle db, int fallbackCode)
    {
        if (db == null || db.IsInvalid)
            return $"code {fallbackCode}";

        nint msgPtr = NativeMethods.sqlite3_errmsg(db);
        if (msgPtr == nint.Zero)
            return $"code {fallbackCode}";

        return Marshal.PtrToStringUTF8(msgPtr) ?? $"code {fallbackCode}";
    }

    /// <summary>
    /// Owns the connection pointer and closes it when the SafeHandle is released.
    /// </summary>
    private sealed class SqliteDbHandle : SafeHandle
    {
        public SqliteDbHandle(nint handle) : base(nint.Zero, ownsHandle: true)
            => SetHandle(handle);

        public override bool IsInvalid => handle == nint.Zero;

        protected override bool ReleaseHandle()
        {
            if (handle == nint.Zero) return true;
            int rc = NativeMethods.sqlite3_close(handle);
            handle = nint.Zero;
            // A non-OK close is reported as a failed release.
            return rc == SQLITE_OK;
        }
    }

    private sealed class SqliteStmtHandle : SafeHandle
    {
        public SqliteStmtHandle(nint handle) : base(nint.Zero, ownsHandle: true)
            => SetHandle(handle);

        public override bool IsInvalid => handle == nint.Zero;

        /// <summary>
        /// The finalize result is ignored, so releasing a statement always reports success.
        /// </summary>
        protected override bool ReleaseHandle()
        {
            if (handle == nint.Zero) return true;
            NativeMethods.sqlite3_finalize(handle);
            handle = nint.Zero;
            return true;
        }
    }

    /// <summary>
    /// Handle-typed parameters keep the SafeHandle alive for the length of each call, while close
    /// and finalize take raw pointers because they are called from ReleaseHandle.
    /// </summary>
    private static class NativeMethods
    {
        private const string DllName = "winsqlite3.dll";

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        public static extern int sqlite3_open_v2([MarshalAs(UnmanagedType.LPArray)] byte[] filename, out nint ppDb, int flags, nint zVfs);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        public static extern int sqlite3_close(nint db);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        public static extern int sqlite3_busy_timeout(SqliteDbHandle db, int ms);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        public static extern nint sqlite3_errmsg(SqliteDbHandle db);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        public static extern int sqlite3_prepare_v2(
            SqliteDbHandle db,
            [MarshalAs(UnmanagedType.LPArray)] byte[] zSql,
            int nByte,
            out nint ppStmt,
            out nint pzTail);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        public static extern int sqlite3_bind_text(
            SqliteStmtHandle stmt,
            int index,
            [MarshalAs(UnmanagedType.LPArray)] byte[] value,
            int nBytes,
            nint destructor);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        public static extern int sqlite3_step(SqliteStmtHandle stmt);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        public static extern int sqlite3_column_count(SqliteStmtHandle stmt);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        public static extern nint sqlite3_column_name(SqliteStmtHandle stmt, int iCol);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        public static extern int sqlite3_column_type(SqliteStmtHandle stmt, int iCol);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        public static extern nint sqlite3_column_text(SqliteStmtHandle stmt, int iCol);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        public static extern long sqlite3_column_int64(SqliteStmtHandle stmt, int iCol);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        public static extern double sqlite3_column_double(SqliteStmtHandle stmt, int iCol);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        public static extern int sqlite3_finalize(nint stmt);
    }
}
