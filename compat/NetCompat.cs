// .NET 8 members that net48 lacks, added once as C# 14 extension members.
// Only the members that the code calls; each project compiles this file as its own internal copy.
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Net.Sockets;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace System
{
    /// <summary>
    /// Each extension block attaches its members to the type it names, so a call such as
    /// SHA256.HashData(bytes) or process.Kill(true) binds to a member here when net48's type has
    /// none with that signature; a member the type already has takes priority over these.
    /// </summary>
    internal static class NetCompat
    {
        extension(SHA256)
        {
            // Each call creates its own SHA256 instance and disposes it afterwards, so calls from
            // several threads never share hashing state.
            public static byte[] HashData(byte[] data)
            {
                using var sha = SHA256.Create();
                return sha.ComputeHash(data);
            }
        }

        extension(SHA256)
        {
            // ComputeHash reads the stream from its current position to its end, so a stream that
            // was already partly read hashes only the rest.
            public static byte[] HashData(Stream stream)
            {
                using var sha = SHA256.Create();
                return sha.ComputeHash(stream);
            }
        }

        /// <summary>
        /// ProcessPath tries the entry assembly's Location first, which is empty for an assembly
        /// loaded from bytes and unavailable when GetEntryAssembly returns null; either case falls
        /// back to the main module's file name.
        /// </summary>
        extension(Environment)
        {
            /// <summary>The running program's file: under Mono the entry assembly, not mono itself.</summary>
            public static string? ProcessPath => Reflection.Assembly.GetEntryAssembly()?.Location is { Length: > 0 } entry
                ? entry : Process.GetCurrentProcess().MainModule?.FileName;

            // Multiplying by 1000 before dividing keeps the sub-second part: with a Frequency of
            // 10,000,000 and a timestamp of 25,000,000 the result is 2500 ms. The count starts
            // wherever Stopwatch timestamps start, so only the difference between two readings
            // carries meaning.
            public static long TickCount64 => Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency;
        }

        extension(Marshal)
        {
            // Scans byte by byte up to the first zero byte, so ptr must point at zero-terminated
            // memory; a null pointer gives null, and a pointer to an immediate zero byte gives an
            // empty string.
            public static string? PtrToStringUTF8(IntPtr ptr)
            {
                if (ptr == IntPtr.Zero) return null;
                var length = 0;
                while (Marshal.ReadByte(ptr, length) != 0) length++;
                var bytes = new byte[length];
                Marshal.Copy(ptr, bytes, 0, length);
                return Encoding.UTF8.GetString(bytes);
            }
        }

        extension(Directory)
        {
            // On a '/' platform, libc symlink takes the target first and the link path second, the
            // reverse of this method's order. On Windows, flag 1 marks a directory link and flag 2
            // allows creation without elevated rights when developer mode is on. Either failure
            // becomes an IOException.
            public static FileSystemInfo CreateSymbolicLink(string path, string pathToTarget)
            {
                var ok = Path.DirectorySeparatorChar == '/'
                    ? symlink(pathToTarget, path) == 0
                    : CreateSymbolicLinkW(path, pathToTarget, 1 | 2);
                if (!ok) throw new IOException("The link " + path + " could not be made.");
                return new DirectoryInfo(path);
            }
        }

        /// <summary>
        /// Returns 0 on success and -1 on failure.
        /// </summary>
        [DllImport("libc", SetLastError = true)]
        private static extern int symlink(string target, string path);

        /// <summary>
        /// Returns true when the link was created.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CreateSymbolicLinkW(string link, string target, int flags);

        extension(Path)
        {
            // Both paths are made absolute and split on either separator, empty pieces dropped.
            // The shared leading parts are counted, each remaining part of relativeTo becomes
            // "..", and then the rest of path follows. For example, relativeTo "/a/b/c" and path
            // "/a/d" give [a,b,c] and [a,d], one shared part, so the result is "../../d".
            // Identical paths give ".". On Windows, parts are compared ignoring case.
            public static string GetRelativePath(string relativeTo, string path)
            {
                var comparison = Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
                char[] separators = ['\\', '/'];
                var from = Path.GetFullPath(relativeTo).Split(separators, StringSplitOptions.RemoveEmptyEntries);
                var to = Path.GetFullPath(path).Split(separators, StringSplitOptions.RemoveEmptyEntries);
                var common = 0;
                while (common < from.Length && common < to.Length && string.Equals(from[common], to[common], comparison)) common++;
                // On Windows, no shared first part means different drives or roots, where no
                // relative path exists, so the full path is returned instead.
                if (common == 0 && Path.DirectorySeparatorChar == '\\') return Path.GetFullPath(path);
                var parts = Enumerable.Repeat("..", from.Length - common).Concat(to.Skip(common)).ToArray();
                return parts.Length == 0 ? "." : string.Join(Path.DirectorySeparatorChar.ToString(), parts);
            }
        }

        extension(Process process)
        {
            public Task WaitForExitAsync(CancellationToken ct = default)
            {
                // RunContinuationsAsynchronously keeps code awaiting this task from running inline
                // on the thread that raises Exited.
                var exited = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                process.EnableRaisingEvents = true;
                // The handler is attached before HasExited is checked, so an exit between the two
                // steps still completes the task. TrySetResult makes a second completion from both
                // paths harmless.
                process.Exited += (_, _) => exited.TrySetResult(true);
                if (process.HasExited) exited.TrySetResult(true);
                // An already-cancelled token runs the callback at once, so the task ends cancelled
                // unless the exit already completed it.
                ct.Register(() => exited.TrySetCanceled(ct));
                return exited.Task;
            }

            /// <summary>Kills the process and, with entireProcessTree, the processes it started:
            /// taskkill /t on Windows, the children named in /proc elsewhere.</summary>
            public void Kill(bool entireProcessTree)
            {
                // On Windows, taskkill /t /f ends the whole tree, and this code waits for taskkill
                // itself to finish before checking the root below.
                if (entireProcessTree && Path.DirectorySeparatorChar == '\\')
                    Process.Start(new ProcessStartInfo("taskkill", "/t /f /pid " + process.Id) { UseShellExecute = false, CreateNoWindow = true })?.WaitForExit();
                else if (entireProcessTree)
                    foreach (var dir in Directory.GetDirectories("/proc"))
                        try
                        {
                            var stat = File.ReadAllText(Path.Combine(dir, "stat"));
                            // The command name in parentheses may itself hold spaces or ')', so
                            // parsing starts after the last ')'. In "1234 (my app) S 1000 …" the
                            // fields are ["S","1000",…], and fields[1] is the parent's id. A match
                            // kills that child with its own tree first, so descendants go before
                            // their ancestors.
                            var fields = stat.Substring(stat.LastIndexOf(')') + 1).Split([' '], StringSplitOptions.RemoveEmptyEntries);
                            if (fields.Length > 1 && fields[1] == process.Id.ToString() && int.TryParse(Path.GetFileName(dir), out var child))
                                Process.GetProcessById(child).Kill(true);
                        }
                        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
                        {
                            // not a process, or one that has ended meanwhile
                        }
                // The root is killed last. After taskkill it may already be gone, so the HasExited
                // check keeps Kill from running on an ended process.
                if (!process.HasExited) process.Kill();
            }
        }

        extension(nint)
        {
            // nint and IntPtr are the same type, so this gives the same zero pointer.
            public static nint Zero => IntPtr.Zero;
        }

        extension(File)
        {
            public static void Move(string source, string destination, bool overwrite)
            {
                // Overwriting takes two steps, a delete and then a move. When overwrite is false
                // and the destination exists, File.Move throws IOException.
                if (overwrite && File.Exists(destination)) File.Delete(destination);
                File.Move(source, destination);
            }

            // The handle comes from a FileStream opened with the given mode, access and share, so
            // a missing file or denied access throws just as that constructor does.
            public static Microsoft.Win32.SafeHandles.SafeFileHandle OpenHandle(string path, FileMode mode, FileAccess access, FileShare share) =>
                new FileStream(path, mode, access, share).SafeFileHandle;
        }

        extension(FileSystemInfo info)
        {
            /// <summary>The target of a symbolic link or junction; null for anything else.</summary>
            public string? LinkTarget
            {
                get
                {
                    // Only an existing entry with the ReparsePoint attribute is examined. On
                    // Windows the getter returns null without resolving anything.
                    if (!info.Exists || (info.Attributes & FileAttributes.ReparsePoint) == 0) return null;
                    if (Path.DirectorySeparatorChar == '\\') return null;
                    var buffer = new byte[4096];
                    // readlink writes the target's bytes without a terminating zero and returns
                    // their count, or -1 on failure. Only the returned count is decoded, and a
                    // failure gives null.
                    var length = readlink(info.FullName, buffer, buffer.Length);
                    return length > 0 ? Encoding.UTF8.GetString(buffer, 0, (int)length) : null;
                }
            }
        }

        [DllImport("libc", SetLastError = true)]
        private static extern long readlink(string path, byte[] buffer, long size);

        extension(ProcessStartInfo info)
        {
            /// <summary>Arguments kept as a list; each change rewrites Arguments with Windows quoting.</summary>
            public Collection<string> ArgumentList => ArgumentLists.GetValue(info, i => new ArgumentCollection(i));
        }

        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ProcessStartInfo, ArgumentCollection> ArgumentLists = new();

        /// <summary>
        /// Every change to the list rewrites info.Arguments from the whole list. Text assigned to
        /// Arguments directly is replaced at the next list change, and the list never reads
        /// Arguments back.
        /// </summary>
        private sealed class ArgumentCollection(ProcessStartInfo info) : Collection<string>
        {
            protected override void InsertItem(int index, string item) { base.InsertItem(index, item); Update(); }
            protected override void SetItem(int index, string item) { base.SetItem(index, item); Update(); }
            protected override void RemoveItem(int index) { base.RemoveItem(index); Update(); }
            protected override void ClearItems() { base.ClearItems(); Update(); }

            private void Update() => info.Arguments = string.Join(" ", this.Select(Quote));

            /// <summary>
            /// Quotes the argument so that Windows command-line parsing gives it back unchanged.
            /// Backslashes are doubled only where a quote follows them, whether inner or closing,
            /// and each inner quote gets one more backslash. For example, a\"b becomes "a\\\"b",
            /// and C:\my dir\ becomes "C:\my dir\\".
            /// </summary>
            private static string Quote(string arg)
            {
                // An empty argument falls through and becomes "", so it still counts as one
                // argument.
                if (arg.Length > 0 && arg.IndexOfAny([' ', '\t', '"']) < 0) return arg;
                var sb = new StringBuilder("\"");
                int slashes = 0;
                foreach (var c in arg)
                {
                    if (c == '\\') { slashes++; continue; }
                    sb.Append('\\', c == '"' ? slashes * 2 + 1 : slashes).Append(c);
                    slashes = 0;
                }
                return sb.Append('\\', slashes * 2).Append('"').ToString();
            }
        }

        extension(RandomNumberGenerator)
        {
            // Each call creates and disposes its own generator and fills a fresh array of count
            // bytes.
            public static byte[] GetBytes(int count)
            {
                var bytes = new byte[count];
                using var rng = RandomNumberGenerator.Create();
                rng.GetBytes(bytes);
                return bytes;
            }
        }

        extension(Convert)
        {
            // Uses uppercase digits, two per byte: {0x0A, 0xFF} gives "0AFF", and an empty array
            // gives "".
            public static string ToHexString(byte[] bytes)
            {
                var sb = new StringBuilder(bytes.Length * 2);
                foreach (var b in bytes) sb.Append(b.ToString("X2"));
                return sb.ToString();
            }
        }

        extension(Math)
        {
            // min is tested before max: Clamp(15, 0, 10) gives 10, and Clamp(-3, 0, 10) gives 0.
            public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        }

        extension(Encoding encoding)
        {
            // Code page 28591 is ISO-8859-1, which maps each byte to the char of the same value.
            public static Encoding Latin1 => Encoding.GetEncoding(28591);
            // The span is copied to a new array first, because net48's GetString takes arrays.
            public string GetString(ReadOnlySpan<byte> bytes) => encoding.GetString(bytes.ToArray());
        }

        extension(string)
        {
            // The provider decides culture-dependent formatting of the interpolated holes: with
            // the invariant culture, 1.5 prints as "1.5", while a culture using a decimal comma
            // gives "1,5".
            public static string Create(IFormatProvider? provider, FormattableString text) => text.ToString(provider);
        }

        extension(string s)
        {
            public string[] Split(char separator, StringSplitOptions options) => s.Split([separator], options);
            public string[] Split(char separator, int count, StringSplitOptions options = StringSplitOptions.None) => s.Split([separator], count, options);

            // Ordinal goes straight to the built-in Replace. Any other comparison scans with
            // IndexOf under that comparison, copying the text between matches and appending
            // newValue; a null newValue appends nothing. For example, "Hello hello" with "HELLO" →
            // "x" under OrdinalIgnoreCase gives "x x".
            public string Replace(string oldValue, string? newValue, StringComparison comparison)
            {
                if (comparison == StringComparison.Ordinal) return s.Replace(oldValue, newValue);
                var sb = new StringBuilder();
                int at = 0, hit;
                while ((hit = s.IndexOf(oldValue, at, comparison)) >= 0)
                {
                    sb.Append(s, at, hit - at).Append(newValue);
                    at = hit + oldValue.Length;
                }
                return sb.Append(s, at, s.Length - at).ToString();
            }
        }

        extension(HttpContent content)
        {
            // Cancelling only stops the wait; the underlying read keeps running.
            public Task<string> ReadAsStringAsync(CancellationToken ct) => content.ReadAsStringAsync().WaitAsync(ct);
            public Task<Stream> ReadAsStreamAsync(CancellationToken ct) => content.ReadAsStreamAsync().WaitAsync(ct);
        }

        extension(TcpListener listener)
        {
            public async ValueTask<TcpClient> AcceptTcpClientAsync(CancellationToken ct)
            {
                // Stopping the listener is the only way to end a pending accept on net48.
                using (ct.Register(listener.Stop))
                {
                    try { return await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                    catch (Exception) when (ct.IsCancellationRequested) { throw new OperationCanceledException(ct); }
                }
            }
        }

        extension<T>(Task<T> task)
        {
            // WhenAny finishes with whichever task ends first, and awaiting that task yields
            // task's result or rethrows its exception, or throws OperationCanceledException for
            // the token. The registration is disposed afterwards. A task that loses the race keeps
            // running unobserved.
            public async Task<T> WaitAsync(CancellationToken ct)
            {
                var cancelled = new TaskCompletionSource<T>();
                using (ct.Register(() => cancelled.TrySetCanceled(ct)))
                    return await (await Task.WhenAny(task, cancelled.Task).ConfigureAwait(false)).ConfigureAwait(false);
            }
        }
    }
}

namespace System.Security.Cryptography
{
    /// <summary>
    /// VerifyData takes this format but never reads it; FromDer always parses a DER sequence.
    /// </summary>
    internal enum DSASignatureFormat { Rfc3279DerSequence }

    /// <summary>
    /// ECDSA P-256 signature checking in managed code: Mono has no ECDsa implementation
    /// (ECDsa.Create throws there), and net48 lacks ImportFromPem and the signature formats.
    /// Only the members that the code calls; it verifies, it never signs.
    /// </summary>
    internal sealed class ECDsa : IDisposable
    {
        /// <summary>
        /// P is the modulus of all coordinate arithmetic, N the modulus of scalars and the bound
        /// for r and s, B the constant in the curve check y² = x³ − 3x + B, and G the point that
        /// the digest scalar multiplies.
        /// </summary>
        private static readonly BigInteger P = Hex("FFFFFFFF00000001000000000000000000000000FFFFFFFFFFFFFFFFFFFFFFFF");
        private static readonly BigInteger N = Hex("FFFFFFFF00000000FFFFFFFFFFFFFFFFBCE6FAADA7179E84F3B9CAC2FC632551");
        private static readonly BigInteger B = Hex("5AC635D8AA3A93E7B3EBBD55769886BC651D06B0CC53B0F63BCE3C3E27D2604B");
        private static readonly (BigInteger X, BigInteger Y) G =
            (Hex("6B17D1F2E12C4247F8BCE6E563A440F277037D812DEB33A0F4A13945D898C296"),
             Hex("4FE342E2FE1A7F9B8EE7EB4A7C0F9E162BCE33576B315ECECBB6406837BF51F5"));
        /// <summary>
        /// Null until ImportFromPem accepts a key. A later import replaces it, while a failed
        /// import throws before assignment and leaves the earlier key in place.
        /// </summary>
        private (BigInteger X, BigInteger Y)? _q;

        public static ECDsa Create() => new();

        /// <summary>Imports a PEM "PUBLIC KEY" (SubjectPublicKeyInfo) of a P-256 key.</summary>
        public void ImportFromPem(string pem)
        {
            // Trim also removes the '\r' of CRLF line ends, and lines starting with "-----" are
            // the armour around the Base64 body.
            var body = string.Concat(pem.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("-----")));
            var der = Convert.FromBase64String(body);
            // The uncompressed point 04||X||Y closes the structure for a named-curve key.
            if (der.Length < 65 || der[der.Length - 65] != 0x04) throw new CryptographicException("Unsupported public key.");
            // X and Y are the last 64 bytes, 32 each, read big-endian.
            var q = (Num(der, der.Length - 64, 32), Num(der, der.Length - 32, 32));
            // The point must satisfy y² ≡ x³ − 3x + B (mod P). Mod folds a negative difference
            // back into [0, P) before the comparison with zero.
            if (Mod(q.Item2 * q.Item2 - (q.Item1 * q.Item1 * q.Item1 - 3 * q.Item1 + B), P) != 0) throw new CryptographicException("The key is not on the curve.");
            _q = q;
        }

        /// <summary>
        /// Computes w = s⁻¹ mod N, via s^(N−2) by Fermat's little theorem, then u1 = digest·w and
        /// u2 = r·w, and the point u1·G + u2·Q. The signature holds when that point's x mod N
        /// equals r. An r or s outside 1..N−1 gives false, while malformed DER or a missing key
        /// throws.
        /// </summary>
        public bool VerifyData(byte[] data, byte[] signature, HashAlgorithmName hash, DSASignatureFormat format)
        {
            if (_q is null || hash != HashAlgorithmName.SHA256) throw new CryptographicException("No key, or an unsupported hash.");
            var (r, s) = FromDer(signature);
            if (r <= 0 || r >= N || s <= 0 || s >= N) return false;
            byte[] digest;
            using (var sha = SHA256.Create()) digest = sha.ComputeHash(data);
            var w = BigInteger.ModPow(s, N - 2, N);
            var point = Add(Multiply(G, Mod(Num(digest, 0, 32) * w, N)), Multiply(_q.Value, Mod(r * w, N)));
            // Add returns null for the point at infinity, which fails the pattern and so gives
            // false.
            return point is { } x && Mod(x.X, N) == r;
        }

        public void Dispose() { }

        /// <summary>
        /// Accepts only single-byte lengths, so the whole sequence must be under 128 bytes. A
        /// typical signature is 30 44 02 20 ‹32 bytes› 02 20 ‹32 bytes›: 70 bytes with sig[1] =
        /// 0x44 = 68. Each INTEGER needs tag 0x02 and must fit inside the array; a leading 0x00 pad
        /// byte just adds nothing to the value.
        /// </summary>
        private static (BigInteger, BigInteger) FromDer(byte[] sig)
        {
            // SEQUENCE { INTEGER r, INTEGER s }
            if (sig.Length < 8 || sig[0] != 0x30 || sig[1] != sig.Length - 2) throw new CryptographicException("Malformed signature.");
            int at = 2;
            BigInteger Next()
            {
                if (at + 2 > sig.Length || sig[at] != 0x02 || at + 2 + sig[at + 1] > sig.Length) throw new CryptographicException("Malformed signature.");
                var v = Num(sig, at + 2, sig[at + 1]);
                at += 2 + sig[at + 1];
                return v;
            }
            return (Next(), Next());
        }

        /// <summary>
        /// Affine point addition on y² = x³ − 3x + B, where null stands for the point at infinity,
        /// the identity. Points with equal X whose Y values sum to 0 mod P are inverses and give
        /// null. Equal X otherwise means doubling, with slope (3x² − 3)/(2y). Division is
        /// multiplication by the inverse modulo P, taken as a power to P−2.
        /// </summary>
        private static (BigInteger X, BigInteger Y)? Add((BigInteger X, BigInteger Y)? a, (BigInteger X, BigInteger Y)? b)
        {
            if (a is not { } p1) return b;
            if (b is not { } p2) return a;
            BigInteger slope;
            if (p1.X == p2.X)
            {
                if (Mod(p1.Y + p2.Y, P) == 0) return null;
                slope = Mod((3 * p1.X * p1.X - 3) * BigInteger.ModPow(2 * p1.Y, P - 2, P), P);
            }
            else slope = Mod((p2.Y - p1.Y) * BigInteger.ModPow(Mod(p2.X - p1.X, P), P - 2, P), P);
            var x = Mod(slope * slope - p1.X - p2.X, P);
            return (x, Mod(slope * (p1.X - x) - p1.Y, P));
        }

        /// <summary>
        /// Double-and-add from the lowest bit. For k = 6 (binary 110): bit 0 only doubles addend to
        /// 2G; bit 1 sets result to 2G and addend to 4G; bit 2 adds 4G, giving 6G. k = 0 gives
        /// null.
        /// </summary>
        private static (BigInteger X, BigInteger Y)? Multiply((BigInteger X, BigInteger Y) point, BigInteger k)
        {
            (BigInteger X, BigInteger Y)? result = null, addend = point;
            for (; k > 0; k >>= 1)
            {
                if (!k.IsEven) result = Add(result, addend);
                addend = Add(addend, addend);
            }
            return result;
        }

        /// <summary>
        /// C# % keeps the dividend's sign, so adding m and reducing again gives a value in [0, m).
        /// For example, Mod(-3, 7) = (-3 + 7) % 7 = 4.
        /// </summary>
        private static BigInteger Mod(BigInteger v, BigInteger m) => ((v % m) + m) % m;
        /// <summary>
        /// The bytes are big-endian, while the BigInteger constructor reads little-endian two's
        /// complement; reversing them and appending a zero byte keeps the value non-negative, so
        /// {0x80} reads as 128, not -128.
        /// </summary>
        private static BigInteger Num(byte[] b, int offset, int length) =>
            new(b.Skip(offset).Take(length).Reverse().Concat(new byte[] { 0 }).ToArray());
        /// <summary>
        /// The leading "0" stops Parse from reading a first hex digit of 8 or above as a sign bit,
        /// which would make the value negative.
        /// </summary>
        private static BigInteger Hex(string hex) => BigInteger.Parse("0" + hex, System.Globalization.NumberStyles.HexNumber);
    }
}

namespace System.Buffers
{
    /// <summary>A growing buffer that a Utf8JsonWriter writes into.</summary>
    internal sealed class ArrayBufferWriter<T> : IBufferWriter<T>
    {
        /// <summary>
        /// Starts at 256 elements; Grow replaces the array as writes outrun it.
        /// </summary>
        private T[] _buffer = new T[256];
        public int WrittenCount { get; private set; }
        public ReadOnlySpan<T> WrittenSpan => _buffer.AsSpan(0, WrittenCount);
        public ReadOnlyMemory<T> WrittenMemory => _buffer.AsMemory(0, WrittenCount);
        /// <summary>
        /// The writer must call this after filling memory from GetMemory or GetSpan, or the bytes
        /// are not counted in WrittenCount.
        /// </summary>
        public void Advance(int count) => WrittenCount += count;
        public Memory<T> GetMemory(int sizeHint = 0) { Grow(sizeHint); return _buffer.AsMemory(WrittenCount); }
        public Span<T> GetSpan(int sizeHint = 0) { Grow(sizeHint); return _buffer.AsSpan(WrittenCount); }
        private void Grow(int sizeHint)
        {
            // A sizeHint of 0 counts as 1. Growth doubles the array or, if that is still too
            // small, makes it exactly large enough: with 256 slots, 250 written and a hint of 10,
            // only 6 are free, so the array grows to max(512, 260) = 512.
            if (_buffer.Length - WrittenCount >= Math.Max(sizeHint, 1)) return;
            Array.Resize(ref _buffer, Math.Max(_buffer.Length * 2, WrittenCount + Math.Max(sizeHint, 1)));
        }
    }
}

namespace System.IO.Compression
{
    /// <summary>A zlib stream (RFC 1950) read over DeflateStream: the two header bytes are skipped.</summary>
    internal sealed class ZLibStream : Stream
    {
        private readonly DeflateStream _inner;

        public ZLibStream(Stream stream, CompressionMode mode)
        {
            if (mode != CompressionMode.Decompress) throw new NotSupportedException();
            // Both header bytes are read and dropped without being examined, which leaves the
            // underlying stream at the start of the deflate data; fewer than two bytes throws.
            if (stream.ReadByte() < 0 || stream.ReadByte() < 0) throw new InvalidDataException("No zlib header.");
            _inner = new DeflateStream(stream, mode);
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        /// <summary>
        /// Returns 0 once DeflateStream reaches the end of the compressed data.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) => _inner.Read(buffer, offset, count);
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        /// <summary>
        /// DeflateStream was created without leaveOpen, so disposing it also closes the stream
        /// passed to the constructor.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) _inner.Dispose(); base.Dispose(disposing); }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// C# turns a range index on an array, such as arr[1..^1], into a call to GetSubArray.
    /// </summary>
    internal static class RuntimeHelpers
    {
        /// <summary>
        /// For a 5-element array and range 1..^1, GetOffsetAndLength gives offset 1 and length 3,
        /// so elements 1 to 3 are copied into a new array. A range that falls outside the array
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            var (offset, length) = range.GetOffsetAndLength(array.Length);
            var result = new T[length];
            Array.Copy(array, offset, result, 0, length);
            return result;
        }
    }
}
