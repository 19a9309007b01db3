/*
 * Runs the Windows built-in OCR engine over images and PDFs in opt-in folders under a vault root
 * and writes a Markdown sidecar next to each source. StartScan resolves the root and starts
 * RunOptInFoldersScanAsync on a background task, which discovers candidates and calls
 * ProcessFileAsync for each, counting it as processed, skipped or failed. ProcessFileAsync skips
 * files whose saved record still matches, sends PDFs through ExtractPdfAsync and images through
 * RecognizeImageFileAsync, and both end in RecognizeStreamAsync. Settings and per-file records
 * live in two JSON files, all mutable fields are guarded by _lock, and StateChanged gets a fresh
 * snapshot after each change.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Data.Pdf;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage;
using Windows.Storage.Streams;
using SolviDor.Core.Studio;

namespace SolviDor.App.Media;

internal sealed class WindowsLocalOcrWorker
{
    private readonly string _configPath;
    private readonly string _statePath;
    private readonly string _syncRootPath;
    private readonly string _driveFolderName;
    private readonly Core.ILog _log;

    /// <summary>
    /// Loaded once in the constructor and then edited in place; read and written under _lock and
    /// persisted through SaveConfigLocked and SaveStateLocked.
    /// </summary>
    private LocalMediaConfig _config;
    private LocalMediaState _state;
    /// <summary>
    /// Belongs to the current scan; CancelScan nulls it, and the scan's finally block uses that to
    /// tell whether it still owns the running state.
    /// </summary>
    private CancellationTokenSource _activeCts;
    private bool _isRunning;
    private bool _isPausedOnBattery;
    private string _currentFile;
    /// <summary>
    /// Candidates not yet finished in the current run; decremented once per completed file and
    /// reset to zero whenever a run ends.
    /// </summary>
    private int _queuedCount;
    private int _processedCount;
    private int _skippedCount;
    private int _failedCount;
    private string _lastError;
    /// <summary>
    /// Guards every mutable field above plus the contents of _config and _state; it is released
    /// before any OCR work.
    /// </summary>
    private readonly object _lock = new();

    public event Action<LocalOcrStatusSnapshot> StateChanged;

    public WindowsLocalOcrWorker(string mediaDataDir, string syncRootPath, string driveFolderName, Core.ILog log)
    {
        // Settings and per-file records are separate files, so rewriting the state after each
        // processed file never touches the settings.
        _configPath = Path.Combine(mediaDataDir, "local-ocr.json");
        _statePath = Path.Combine(mediaDataDir, "local-ocr-state.json");
        _syncRootPath = syncRootPath;
        _driveFolderName = driveFolderName;
        _log = log;

        _config = LocalMediaJson.Parse<LocalMediaConfig>(MediaPlatformHelpers.TryReadText(_configPath));
        _state = LocalMediaJson.Parse<LocalMediaState>(MediaPlatformHelpers.TryReadText(_statePath));

        // Computed once here; later power changes are seen only through RefreshPowerSourceState,
        // SetPauseOnBattery or StartScan.
        _isPausedOnBattery = _config.PauseOnBattery && MediaPlatformHelpers.IsOnBatteryPower();
    }

    /// <summary>
    /// Counters are copied under the lock so readers see one consistent moment; the folder list is
    /// copied so subscribers cannot edit the live config.
    /// </summary>
    public LocalOcrStatusSnapshot GetSnapshot()
    {
        lock (_lock)
        {
            return new LocalOcrStatusSnapshot
            {
                IsRunning = _isRunning,
                IsPausedOnBattery = _isPausedOnBattery,
                CurrentFile = _currentFile,
                QueuedCount = _queuedCount,
                ProcessedCount = _processedCount,
                SkippedCount = _skippedCount,
                FailedCount = _failedCount,
                LastError = _lastError,
                PauseOnBattery = _config.PauseOnBattery,
                OptInFolders = new List<string>(_config.OptInFolders ?? new List<string>()),
            };
        }
    }

    public void SetOptInFolders(IEnumerable<string> folders)
    {
        // Cleaning depends only on the input, so it runs before taking the lock; the result
        // replaces the earlier list wholesale.
        var clean = LocalMediaPaths.CleanFolderList(folders, _driveFolderName);
        lock (_lock)
        {
            _config.OptInFolders = clean;
            _config.UpdatedAt = SpeakerBank.Iso(DateTime.UtcNow);
            // Write errors are swallowed inside SaveConfigLocked, so the new setting still takes
            // effect in memory for this session.
            SaveConfigLocked();
        }
        // Raised after the lock is released, so subscribers run without _lock held.
        EmitState();
    }

    public void SetPauseOnBattery(bool pause)
    {
        lock (_lock)
        {
            _config.PauseOnBattery = pause;
            _config.UpdatedAt = SpeakerBank.Iso(DateTime.UtcNow);
            // Turning the option off clears the pause at once; turning it on pauses only if the PC
            // is on battery right now.
            _isPausedOnBattery = pause && MediaPlatformHelpers.IsOnBatteryPower();
            SaveConfigLocked();
        }
        EmitState();
    }

    /// <summary>
    /// Polled once per file by the scan loop and callable from outside; it raises StateChanged only
    /// when the flag flips, for example true to false after plugging in.
    /// </summary>
    public void RefreshPowerSourceState()
    {
        bool shouldEmit;
        lock (_lock)
        {
            var next = _config.PauseOnBattery && MediaPlatformHelpers.IsOnBatteryPower();
            shouldEmit = next != _isPausedOnBattery;
            _isPausedOnBattery = next;
        }
        if (shouldEmit)
            EmitState();
    }

    /// <summary>
    /// Returns at once if a scan is already running. With force true, every candidate is OCR'd
    /// again even if its record says unchanged.
    /// </summary>
    public void StartScan(string vaultRootOverride = null, bool force = false)
    {
        string vaultRoot;
        CancellationTokenSource cts;
        lock (_lock)
        {
            if (_isRunning)
                return;

            // Power is re-read here rather than trusting the cached flag, so a scan refused
            // earlier can start once the PC is plugged in.
            _isPausedOnBattery = _config.PauseOnBattery && MediaPlatformHelpers.IsOnBatteryPower();
            if (_isPausedOnBattery)
            {
                _lastError = "Paused on battery power. Plug in PC or allow battery OCR.";
                // This branch is still inside the lock, so the notification goes to a pool thread
                // instead of being raised here.
                EmitStateOutsideLock();
                return;
            }

            _activeCts = new CancellationTokenSource();
            cts = _activeCts;
            _isRunning = true;
            _lastError = null;
            // Counters restart per run, so snapshots after StartScan describe only this scan.
            _processedCount = _skippedCount = _failedCount = 0;
            _currentFile = null;
            _queuedCount = 0;
            // A non-blank override wins; otherwise the root is resolved from the saved setting,
            // the sync root and the drive folder name.
            vaultRoot = !string.IsNullOrWhiteSpace(vaultRootOverride)
                ? vaultRootOverride
                : MediaPlatformHelpers.ResolveVaultRoot(_config.VaultRootPath, _syncRootPath, _driveFolderName);
        }

        EmitState();
        // Fire-and-forget: results show only through the counters, _lastError and StateChanged,
        // not through a returned task.
        _ = Task.Run(() => RunOptInFoldersScanAsync(vaultRoot, force, cts.Token));
    }

    /// <summary>
    /// Cancels the token and marks the worker idle without waiting for the loop; the loop stops at
    /// its next check, and its finally block re-clears these fields only if no newer scan has
    /// started.
    /// </summary>
    public void CancelScan()
    {
        lock (_lock)
        {
            if (_activeCts is not null)
            {
                // Any exception from Cancel is ignored so the idle state below is still applied.
                try { _activeCts.Cancel(); } catch (Exception) { }
                _activeCts = null;
            }
            _isRunning = false;
            _currentFile = null;
            _queuedCount = 0;
        }
        EmitState();
    }

    private async Task RunOptInFoldersScanAsync(string vaultRoot, bool force, CancellationToken ct)
    {
        try
        {
            List<string> roots;
            // Copied under the lock so a concurrent SetOptInFolders cannot change the list during
            // discovery.
            lock (_lock)
                roots = new List<string>(_config.OptInFolders ?? new List<string>());

            // Discovery runs outside the lock and the list is fixed for the run; files added
            // meanwhile wait for the next scan.
            var candidates = MediaPlatformHelpers.DiscoverCandidates(vaultRoot, roots, LocalMediaPaths.IsOcrCandidate);
            lock (_lock)
            {
                _queuedCount = candidates.Count;
            }
            EmitState();

            foreach (var candidate in candidates)
            {
                if (ct.IsCancellationRequested) break;
                // Re-checked before every file, so unplugging stops the scan after the file in
                // progress finishes.
                RefreshPowerSourceState();
                lock (_lock)
                {
                    if (_isPausedOnBattery)
                    {
                        _lastError = "Paused on battery power.";
                        // The remaining candidates are left unprocessed; the finally block then
                        // marks the worker idle.
                        break;
                    }
                    _currentFile = candidate.RelativePath;
                }
                EmitState();

                try
                {
                    // The shared token lets CancelScan interrupt the WinRT calls inside
                    // ProcessFileAsync, not only the loop.
                    var result = await ProcessFileAsync(candidate.FullPath, candidate.RelativePath, force, ct).ConfigureAwait(false);
                    lock (_lock)
                    {
                        // A result without output (unchanged, unsupported type or a PDF skip)
                        // counts as skipped, not failed.
                        if (result.DidWriteOutput) _processedCount++;
                        else _skippedCount++;
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is not counted as a failure, sets no _lastError, and skips the
                    // queue decrement below.
                    break;
                }
                catch (Exception ex)
                {
                    _log?.Warn($"local-ocr: failed {candidate.RelativePath} ({ex.Message})");
                    lock (_lock)
                    {
                        _failedCount++;
                        // Only the latest failure message is kept; the loop moves on to the next
                        // candidate.
                        _lastError = ex.Message;
                    }
                }

                lock (_lock)
                    _queuedCount = Math.Max(0, _queuedCount - 1);
                EmitState();
            }
        }
        finally
        {
            lock (_lock)
            {
                // Tokens compare equal only when they come from the same source, so a run that was
                // cancelled and replaced by a newer StartScan leaves the newer run's state alone.
                if (_activeCts is null || _activeCts.Token == ct)
                {
                    _isRunning = false;
                    _currentFile = null;
                    _queuedCount = 0;
                    _activeCts = null;
                }
            }
            EmitState();
        }
    }

    /// <summary>
    /// Also usable on one file outside a scan. The relative path keys the saved record and the
    /// sidecar; if omitted, the bare file name is used. Unchanged, unsupported and skipped PDFs
    /// come back with SkippedReason set, while a missing engine or recognition error throws.
    /// </summary>
    public async Task<LocalOcrFileResult> ProcessFileAsync(
        string sourcePath,
        string relativePath = null,
        bool force = false,
        CancellationToken ct = default)
    {
        var fullPath = Path.GetFullPath(sourcePath);
        var rel = LocalMediaPaths.NormalizeRelativePath(relativePath ?? Path.GetFileName(fullPath), _driveFolderName);
        var ext = LocalMediaPaths.ExtensionOf(fullPath);
        var outPath = LocalMediaPaths.OcrSidecarPath(fullPath);
        var outRel = LocalMediaPaths.OcrSidecarPath(rel);

        // Size and mtime are read before OCR, so the saved record describes the file as it was
        // when processing began.
        MediaPlatformHelpers.GetFileMetadata(fullPath, out var sizeBytes, out var mtimeEpoch);

        if (!force)
        {
            LocalMediaFileRecord prior;
            lock (_lock)
                _state.Files.TryGetValue(rel, out prior);
            // Skipping needs a saved record for this relative path; a file never processed, or any
            // call with force true, goes on to OCR.
            if (prior is not null && LocalMediaPaths.IsUnchanged(prior.SizeBytes, prior.ModifiedAtEpoch, sizeBytes, mtimeEpoch, File.Exists(outPath)))
            {
                return new LocalOcrFileResult
                {
                    SourcePath = fullPath,
                    OutputPath = null,
                    PageCount = prior.PageCount,
                    OcrPageCount = 0,
                    SkippedReason = "unchanged",
                };
            }
        }

        var isPdf = ext == "pdf";
        var isImage = LocalMediaPaths.ImageExtensions.Contains(ext);
        // Unsupported types return before the engine is created, so they never fail for a missing
        // language pack.
        if (!isPdf && !isImage)
            return new LocalOcrFileResult { SourcePath = fullPath, SkippedReason = "unsupported_extension" };

        using var readable = TransientReadableFile.Prepare(fullPath, "solvidor-ocr");
        var engine = CreateOcrEngine();
        // In a scan this exception is counted as a failure and stored in _lastError.
        if (engine is null)
            throw new InvalidOperationException("Windows OCR engine is unavailable (no OCR language pack installed).");

        List<OcrPageText> pages;
        int ocrPageCount;
        string skipped;

        if (isPdf)
        {
            var outcome = await ExtractPdfAsync(readable.ReadablePath, sizeBytes, engine, ct).ConfigureAwait(false);
            pages = outcome.Pages;
            ocrPageCount = outcome.OcrPageCount;
            skipped = outcome.SkippedReason;
        }
        else
        {
            var text = await RecognizeImageFileAsync(readable.ReadablePath, engine, ct).ConfigureAwait(false);
            // An image becomes a single page numbered 1, matching a one-page PDF.
            pages = new List<OcrPageText> { new(1, text) };
            ocrPageCount = 1;
            skipped = null;
        }

        // Skipped files write no sidecar and no record, so the same file is evaluated again on the
        // next scan.
        if (!string.IsNullOrEmpty(skipped))
        {
            return new LocalOcrFileResult
            {
                SourcePath = fullPath,
                OutputPath = null,
                PageCount = pages?.Count ?? 0,
                OcrPageCount = 0,
                SkippedReason = skipped,
            };
        }

        var md = LocalOcrFormat.RenderOcrMarkdown(rel, pages, "windows_ocr");
        // The sidecar is written before the record, so if the record is never saved the file is
        // not marked done and is redone later.
        MediaPlatformHelpers.WriteAtomicUtf8(outPath, md);

        lock (_lock)
        {
            // Keyed by the normalized relative path; any earlier record is replaced, and the whole
            // state file is rewritten after every processed file.
            _state.Files[rel] = new LocalMediaFileRecord
            {
                RelativePath = rel,
                SizeBytes = sizeBytes,
                ModifiedAtEpoch = mtimeEpoch,
                OutputRelativePath = outRel,
                PageCount = pages.Count,
                ProcessedAt = SpeakerBank.Iso(DateTime.UtcNow),
            };
            SaveStateLocked();
        }

        return new LocalOcrFileResult
        {
            SourcePath = fullPath,
            OutputPath = outPath,
            PageCount = pages.Count,
            OcrPageCount = ocrPageCount,
            SkippedReason = null,
        };
    }

    /// <summary>
    /// Tries the user's profile languages, then en-US, then the first installed recognizer
    /// language; null only when none of these gives an engine.
    /// </summary>
    public static OcrEngine CreateOcrEngine()
    {
        var e = OcrEngine.TryCreateFromUserProfileLanguages();
        if (e is not null) return e;
        // Creating the en-US engine may throw on some systems; a failure just falls through to the
        // next option.
        try
        {
            e = OcrEngine.TryCreateFromLanguage(new Language("en-US"));
            if (e is not null) return e;
        }
        catch (Exception) { }
        var langs = OcrEngine.AvailableRecognizerLanguages;
        if (langs is not null && langs.Count > 0)
            return OcrEngine.TryCreateFromLanguage(langs[0]);
        return null;
    }

    /// <summary>
    /// Returns text for every page, or no pages plus a skip reason when the PDF has zero pages or
    /// the text probe gives a skip reason.
    /// </summary>
    private static async Task<PdfExtractOutcome> ExtractPdfAsync(string pdfPath, long originalFileSizeBytes, OcrEngine engine, CancellationToken ct)
    {
        var fullPath = Path.GetFullPath(pdfPath);
        var file = await StorageFile.GetFileFromPathAsync(fullPath).AsTask(ct).ConfigureAwait(false);
        var document = await PdfDocument.LoadFromFileAsync(file).AsTask(ct).ConfigureAwait(false);
        var pageCount = (int)document.PageCount;
        if (pageCount <= 0)
        {
            return new PdfExtractOutcome
            {
                Pages = new List<OcrPageText>(),
                SkippedReason = "empty_pdf",
            };
        }

        // The probe runs only for files up to 15 MiB (15,728,640 bytes); larger PDFs go straight
        // to page-by-page OCR.
        if (originalFileSizeBytes <= 15728640L)
        {
            // Reads from the readable copy while the size limit was checked against the original
            // file's size.
            var sniff = await ReadFileBytesBoundedAsync(pdfPath, 15728640, ct).ConfigureAwait(false);
            var analysis = PdfTextProbe.Analyze(sniff);
            var preSkip = LocalOcrFormat.PdfSkipReason(pageCount, originalFileSizeBytes, analysis);
            if (!string.IsNullOrEmpty(preSkip))
            {
                return new PdfExtractOutcome
                {
                    Pages = new List<OcrPageText>(),
                    SkippedReason = preSkip,
                };
            }
        }

        var pages = new List<OcrPageText>(pageCount);
        var ocrCount = 0;
        // Pages are rendered and recognized in order, with cancellation checked before each page.
        for (uint idx = 0; idx < document.PageCount; idx++)
        {
            ct.ThrowIfCancellationRequested();
            using var page = document.GetPage(idx);
            using var memStream = new InMemoryRandomAccessStream();
            // Pages render at twice their reported size, at least 128 px a side, scaled so the
            // longer side is at most 4096: 612 x 792 gives 1224 x 1584 with scale 1, while 2000 x
            // 3000 gives 4000 x 6000, scale 4096/6000 ≈ 0.683, rendered at 2731 x 4096.
            var w = Math.Max(128.0, page.Size.Width * 2.0);
            var h = Math.Max(128.0, page.Size.Height * 2.0);
            var scale = Math.Min(1.0, 4096.0 / Math.Max(w, h));
            var opts = new PdfPageRenderOptions
            {
                DestinationWidth = (uint)Math.Max(128, Math.Round(w * scale)),
                DestinationHeight = (uint)Math.Max(128, Math.Round(h * scale)),
            };
            await page.RenderToStreamAsync(memStream, opts).AsTask(ct).ConfigureAwait(false);
            // Rewinds the rendered stream so the decoder reads the image from its start.
            memStream.Seek(0);
            var text = await RecognizeStreamAsync(memStream, engine, ct).ConfigureAwait(false);
            // Page numbers are 1-based, as in the image case.
            pages.Add(new OcrPageText((int)idx + 1, text));
            ocrCount++;
        }

        return new PdfExtractOutcome { Pages = pages, OcrPageCount = ocrCount, SkippedReason = null };
    }

    /// <summary>
    /// Opens the file read-only as a WinRT stream, the form the bitmap decoder takes.
    /// </summary>
    private static async Task<string> RecognizeImageFileAsync(string imagePath, OcrEngine engine, CancellationToken ct)
    {
        var file = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(imagePath)).AsTask(ct).ConfigureAwait(false);
        using var stream = await file.OpenAsync(FileAccessMode.Read).AsTask(ct).ConfigureAwait(false);
        return await RecognizeStreamAsync(stream, engine, ct).ConfigureAwait(false);
    }

    private static async Task<string> RecognizeStreamAsync(IRandomAccessStream stream, OcrEngine engine, CancellationToken ct)
    {
        var decoder = await BitmapDecoder.CreateAsync(stream).AsTask(ct).ConfigureAwait(false);
        using var bitmap = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied)
            .AsTask(ct)
            .ConfigureAwait(false);

        var result = await engine.RecognizeAsync(bitmap).AsTask(ct).ConfigureAwait(false);
        // No recognized lines gives an empty string; callers still get a page entry for it.
        if (result is null || result.Lines is null || result.Lines.Count == 0)
            return "";

        var lines = new List<OcrLineBox>(result.Lines.Count);
        foreach (var line in result.Lines)
        {
            // Each line's box uses the smallest top and left and the largest height over its
            // words; the default height of 16 applies only when a line has no words.
            if (string.IsNullOrWhiteSpace(line.Text)) continue;
            var minTop = double.MaxValue;
            var minLeft = double.MaxValue;
            var maxHeight = 16.0;
            if (line.Words is not null && line.Words.Count > 0)
            {
                maxHeight = 0;
                foreach (var word in line.Words)
                {
                    if (word.BoundingRect.Top < minTop) minTop = word.BoundingRect.Top;
                    if (word.BoundingRect.Left < minLeft) minLeft = word.BoundingRect.Left;
                    if (word.BoundingRect.Height > maxHeight) maxHeight = word.BoundingRect.Height;
                }
            }
            else
            {
                // Lines without word boxes get tops 0, 20, 40 and so on in arrival order, so
                // sorting keeps that order.
                minTop = lines.Count * 20.0;
                minLeft = 0;
            }
            // Height is floored at 4 so a zero-height word box still gives a usable line height.
            lines.Add(new OcrLineBox(line.Text, minTop, minLeft, Math.Max(4.0, maxHeight)));
        }

        return LocalOcrFormat.JoinLinesInReadingOrder(lines);
    }

    /// <summary>
    /// Reads in 64 KiB chunks, shrinking the last read so the total never passes maxBytes: with
    /// 100000 it reads 65536 then 34464 bytes. A shorter file stops at end of file.
    /// </summary>
    private static async Task<byte[]> ReadFileBytesBoundedAsync(string path, int maxBytes, CancellationToken ct)
    {
        // FileShare.ReadWrite lets the file open even while another process has it open for
        // writing.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536, useAsync: true);
        using var ms = new MemoryStream();
        var buffer = new byte[65536];
        var total = 0;
        int read;
        while (total < maxBytes && (read = await fs.ReadAsync(buffer, 0, Math.Min(buffer.Length, maxBytes - total), ct).ConfigureAwait(false)) > 0)
        {
            ms.Write(buffer, 0, read);
            total += read;
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Called with _lock held; a failed write is ignored and the in-memory config stays in effect.
    /// </summary>
    private void SaveConfigLocked()
    {
        try { MediaPlatformHelpers.WriteAtomicUtf8(_configPath, LocalMediaJson.Serialize(_config)); }
        catch (Exception) { }
    }

    /// <summary>
    /// Rewrites the whole state file under _lock; errors are ignored, so records added since the
    /// last good save exist only in memory.
    /// </summary>
    private void SaveStateLocked()
    {
        try { MediaPlatformHelpers.WriteAtomicUtf8(_statePath, LocalMediaJson.Serialize(_state)); }
        catch (Exception) { }
    }

    /// <summary>
    /// Reads the event once so the null check and the call use the same delegate; callers invoke
    /// this after leaving _lock.
    /// </summary>
    private void EmitState()
    {
        var handler = StateChanged;
        handler?.Invoke(GetSnapshot());
    }

    /// <summary>
    /// Used from inside the lock: the handler runs on a pool thread, and its GetSnapshot call waits
    /// until the caller releases _lock.
    /// </summary>
    private void EmitStateOutsideLock()
    {
        var handler = StateChanged;
        if (handler is not null)
            _ = Task.Run(() => handler(GetSnapshot()));
    }

    /// <summary>
    /// Result of ExtractPdfAsync; when SkippedReason is set, Pages is empty and nothing was
    /// recognized.
    /// </summary>
    private sealed class PdfExtractOutcome
    {
        public List<OcrPageText> Pages;

        public int OcrPageCount;

        public string SkippedReason;
    }
}
