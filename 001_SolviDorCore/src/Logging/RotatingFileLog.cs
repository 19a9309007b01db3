/*
 * Appends timestamped single-line entries to a log file in a folder and rotates to numbered older
 * files when the current file would pass a size limit. A lock serialises writes. The current size
 * is read from disk once, tracked from then on, and forgotten after any failure so the next write
 * re-reads it. A failed write never throws and is counted in DroppedCount.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using SolviDor.Core.Engine;

namespace SolviDor.Core.Logging;

public sealed class RotatingFileLog : ILog
{
    public const int DefaultMaxBytes = 1024 * 1024;
    public const int DefaultMaxFiles = 5;
    public const string BaseName = "solvidor";

    private const int MaxMessageChars = 2000;

    private readonly string _folder;
    private readonly long _maxBytes;
    private readonly int _maxFiles;
    private readonly IClock _clock;
    private readonly object _lock = new();
    private int _dropped;
    /// <summary>
    /// -1 means the size of the current file is not known and must be read from disk.
    /// </summary>
    private long _currentBytes = -1;

    public RotatingFileLog(string folder, long maxBytes = DefaultMaxBytes, int maxFiles = DefaultMaxFiles, IClock? clock = null)
    {
        _folder = folder;
        // Limits are floored at 1 KiB per file and one file.
        _maxBytes = Math.Max(1024, maxBytes);
        _maxFiles = Math.Max(1, maxFiles);
        _clock = clock ?? new SystemClock();
    }

    public int DroppedCount => Volatile.Read(ref _dropped);

    public string CurrentFile => Path.Combine(_folder, BaseName + ".log");

    public void Info(string message) => Write("INFO", message);
    public void Warn(string message) => Write("WARN", message);
    public void Error(string message) => Write("ERROR", message);

    private string OlderFile(int number) => Path.Combine(_folder, BaseName + "." + number + ".log");

    private void Write(string level, string message)
    {
        try
        {
            // Line breaks become spaces so each entry stays on one line, and the text is cut to
            // 2,000 characters.
            string text = (message ?? "").Replace('\r', ' ').Replace('\n', ' ');
            if (text.Length > MaxMessageChars)
            {
                text = text.Substring(0, MaxMessageChars);
            }
            string line = _clock.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture) + " " + level + " " + text + "\n";
            // The UTF-8 byte count matches the writer's encoding without a BOM, so the tracked
            // size follows the file length.
            int bytes = Encoding.UTF8.GetByteCount(line);

            lock (_lock)
            {
                // The folder is created on each write, so logging continues if the folder was
                // deleted.
                new DirectoryInfo(_folder).Create();
                FileInfo info = new(CurrentFile);
                if (_currentBytes < 0)
                {
                    _currentBytes = info.Exists ? info.Length : 0;
                }
                // Example: with a limit of 1,024, a file holding 1,000 bytes and a 50-byte line,
                // the file rotates first. An empty file never rotates, so a line longer than the
                // limit is still written.
                if (_currentBytes > 0 && _currentBytes + bytes > _maxBytes)
                {
                    Rotate();
                    _currentBytes = 0;
                }
                using (StreamWriter writer = new(CurrentFile, append: true, encoding: new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)))
                {
                    writer.Write(line);
                }
                _currentBytes += bytes;
            }
        }
        catch (Exception)
        {
            Interlocked.Increment(ref _dropped);
            lock (_lock)
            {
                _currentBytes = -1;
            }
        }
    }

    /// <summary>
    /// With 5 files, solvidor.4.log is deleted, 3 to 1 shift up by one, and the current file
    /// becomes solvidor.1.log.
    /// </summary>
    private void Rotate()
    {
        // With a single file allowed, the current file is deleted instead of being kept as an
        // older file.
        if (_maxFiles == 1)
        {
            new FileInfo(CurrentFile).Delete();
            return;
        }
        FileInfo oldest = new(OlderFile(_maxFiles - 1));
        if (oldest.Exists)
        {
            oldest.Delete();
        }
        // Shifting from the highest number down means each target name has just been freed, so
        // MoveTo does not meet an existing file.
        for (int number = _maxFiles - 2; number >= 1; number--)
        {
            FileInfo file = new(OlderFile(number));
            if (file.Exists)
            {
                file.MoveTo(OlderFile(number + 1));
            }
        }
        new FileInfo(CurrentFile).MoveTo(OlderFile(1));
    }
}
