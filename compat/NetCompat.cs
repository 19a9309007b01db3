// .NET 8 members that net48 lacks, added once as C# 14 extension members (../shared/DESIGN.md).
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
    internal static class NetCompat
    {
        extension(SHA256)
        {
            public static byte[] HashData(byte[] data)
            {
                using var sha = SHA256.Create();
                return sha.ComputeHash(data);
            }
        }

        extension(SHA256)
        {
            public static byte[] HashData(Stream stream)
            {
                using var sha = SHA256.Create();
                return sha.ComputeHash(stream);
            }
        }

        extension(Environment)
        {
            /// <summary>The running program's file: under Mono the entry assembly, not mono itself.</summary>
            public static string? ProcessPath => Reflection.Assembly.GetEntryAssembly()?.Location is { Length: > 0 } entry
                ? entry : Process.GetCurrentProcess().MainModule?.FileName;

            public static long TickCount64 => Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency;
        }

        extension(nint)
        {
            public static nint Zero => IntPtr.Zero;
        }

        extension(File)
        {
            public static void Move(string source, string destination, bool overwrite)
            {
                if (overwrite && File.Exists(destination)) File.Delete(destination);
                File.Move(source, destination);
            }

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
                    if (!info.Exists || (info.Attributes & FileAttributes.ReparsePoint) == 0) return null;
                    if (Path.DirectorySeparatorChar == '\\') return null;
                    var buffer = new byte[4096];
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

        private sealed class ArgumentCollection(ProcessStartInfo info) : Collection<string>
        {
            protected override void InsertItem(int index, string item) { base.InsertItem(index, item); Update(); }
            protected override void SetItem(int index, string item) { base.SetItem(index, item); Update(); }
            protected override void RemoveItem(int index) { base.RemoveItem(index); Update(); }
            protected override void ClearItems() { base.ClearItems(); Update(); }

            private void Update() => info.Arguments = string.Join(" ", this.Select(Quote));

            private static string Quote(string arg)
            {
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
            public static string ToHexString(byte[] bytes)
            {
                var sb = new StringBuilder(bytes.Length * 2);
                foreach (var b in bytes) sb.Append(b.ToString("X2"));
                return sb.ToString();
            }
        }

        extension(Math)
        {
            public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
            public static long Clamp(long value, long min, long max) => value < min ? min : value > max ? max : value;
            public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
        }

        extension(Encoding encoding)
        {
            public static Encoding Latin1 => Encoding.GetEncoding(28591);
            public string GetString(ReadOnlySpan<byte> bytes) => encoding.GetString(bytes.ToArray());
        }

        extension(string s)
        {
            public string[] Split(char separator, StringSplitOptions options) => s.Split([separator], options);
            public string[] Split(char separator, int count, StringSplitOptions options) => s.Split([separator], count, options);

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
            public async Task<T> WaitAsync(CancellationToken ct)
            {
                var cancelled = new TaskCompletionSource<T>();
                using (ct.Register(() => cancelled.TrySetCanceled(ct)))
                    return await (await Task.WhenAny(task, cancelled.Task).ConfigureAwait(false)).ConfigureAwait(false);
            }
        }

        extension(ECDsa ecdsa)
        {
            /// <summary>Imports a PEM "PUBLIC KEY" (SubjectPublicKeyInfo) of a P-256 key.</summary>
            public void ImportFromPem(string pem)
            {
                var body = string.Concat(pem.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("-----")));
                var der = Convert.FromBase64String(body);
                // The uncompressed point 04||X||Y closes the structure for a named-curve key.
                if (der.Length < 65 || der[der.Length - 65] != 0x04) throw new CryptographicException("Unsupported public key.");
                ecdsa.ImportParameters(new ECParameters
                {
                    Curve = ECCurve.NamedCurves.nistP256,
                    Q = new ECPoint { X = der.Skip(der.Length - 64).Take(32).ToArray(), Y = der.Skip(der.Length - 32).ToArray() },
                });
            }

            public bool VerifyData(byte[] data, byte[] signature, HashAlgorithmName hash, DSASignatureFormat format)
            {
                if (format == DSASignatureFormat.IeeeP1363FixedFieldConcatenation) return ecdsa.VerifyData(data, signature, hash);
                // DER: SEQUENCE { INTEGER r, INTEGER s } to the fixed r||s form.
                int at = 2;
                if (signature.Length < 8 || signature[0] != 0x30) throw new CryptographicException("Malformed signature.");
                if ((signature[1] & 0x80) != 0) at += signature[1] & 0x7F;
                byte[] Next()
                {
                    if (signature[at] != 0x02) throw new CryptographicException("Malformed signature.");
                    int len = signature[at + 1];
                    var v = signature.Skip(at + 2).Take(len).SkipWhile(b => b == 0).ToArray();
                    at += 2 + len;
                    if (v.Length > 32) throw new CryptographicException("Malformed signature.");
                    return new byte[32 - v.Length].Concat(v).ToArray();
                }
                return ecdsa.VerifyData(data, Next().Concat(Next()).ToArray(), hash);
            }
        }
    }
}

namespace System.Security.Cryptography
{
    internal enum DSASignatureFormat { IeeeP1363FixedFieldConcatenation, Rfc3279DerSequence }
}

namespace System.Buffers
{
    /// <summary>A growing buffer that a Utf8JsonWriter writes into.</summary>
    internal sealed class ArrayBufferWriter<T> : IBufferWriter<T>
    {
        private T[] _buffer = new T[256];
        public int WrittenCount { get; private set; }
        public ReadOnlySpan<T> WrittenSpan => _buffer.AsSpan(0, WrittenCount);
        public ReadOnlyMemory<T> WrittenMemory => _buffer.AsMemory(0, WrittenCount);
        public void Advance(int count) => WrittenCount += count;
        public Memory<T> GetMemory(int sizeHint = 0) { Grow(sizeHint); return _buffer.AsMemory(WrittenCount); }
        public Span<T> GetSpan(int sizeHint = 0) { Grow(sizeHint); return _buffer.AsSpan(WrittenCount); }
        private void Grow(int sizeHint)
        {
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
            if (stream.ReadByte() < 0 || stream.ReadByte() < 0) throw new InvalidDataException("No zlib header.");
            _inner = new DeflateStream(stream, mode);
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override int Read(byte[] buffer, int offset, int count) => _inner.Read(buffer, offset, count);
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        protected override void Dispose(bool disposing) { if (disposing) _inner.Dispose(); base.Dispose(disposing); }
    }
}

namespace System.Runtime.CompilerServices
{
    internal static class RuntimeHelpers
    {
        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            var (offset, length) = range.GetOffsetAndLength(array.Length);
            var result = new T[length];
            Array.Copy(array, offset, result, 0, length);
            return result;
        }
    }
}
