/*
 * Carries out agent-side actions for the studio. It attaches an MCP optimization preview to a chat
 * message and reports its totals, stages moves from that preview, sends cache paths to the Recycle
 * Bin, reveals paths in Explorer, and picks or accepts dropped attachments through native dialogs.
 * It also records MCP-staged transfers and keeps the agent workspace files and their pending
 * updates under ".solvidor-updates" in step with the UI. _aiLock guards the chat threads, the
 * active ids and _lastStaged, while _parityLock guards the staging modal state. Most actions run
 * their disk work through Task.Run and report back through PushStudioPatch or PushAiNotice, so
 * callers return at once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SolviDor.App.Host;
using SolviDor.Core.Studio;

namespace SolviDor.App.Studio
{
    internal sealed partial class StudioService : IHostService
    {

        /// <summary>
        /// Gets free and total bytes from the system drive, parses the preview against them, tries
        /// to attach it to a chat message and writes the result fields. Invalid arguments produce
        /// only the error and message fields.
        /// </summary>
        private void WriteAiOptimizationPreviewMcpResult(Utf8JsonWriter w, JsonElement args)
        {
            var drives = _platform.GetDrives();
            // Falls back to the first drive when none is flagged as the system drive. With no
            // drives at all, free and total stay 0, so the projected free space equals the
            // reclaimable bytes.
            var system = drives.FirstOrDefault(d => d.IsSystemDrive) ?? drives.FirstOrDefault();
            long freeBytes = system?.FreeBytes ?? 0;
            long totalBytes = system?.TotalBytes ?? 0;
            string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var preview = AiConversationStore.ParseOptimizationPreview(args, freeBytes, totalBytes,
                userProfile, out var err);
            if (preview is null)
            {
                w.WriteString("error", "invalid_arguments");
                // The parser's own error text is used when it gives one, otherwise a generic hint
                // about the required fields.
                w.WriteString("message", err ?? "Provide 'title', 'summary', and non-empty array 'items'.");
                return;
            }

            // These snapshots are filled inside the lock so that PushAiThreads can run after the
            // lock is released.
            List<AiConversationThread>? threadsSnapshot = null;
            string? activeSnap = null;
            bool streamingSnap = false;

            lock (_aiLock)
            {
                // Prefer the live streaming list over the disk copy so in-memory previews are not lost.
                var threads = _aiLiveThreads ?? _conversations.LoadThreads();
                AiConversationThread? thread = null;
                AiChatMessage? target = null;
                // The first choice is the exact message the in-progress AI turn is writing to,
                // matched by thread id and message id.
                if (!string.IsNullOrEmpty(_aiActiveTargetThreadId))
                {
                    thread = threads.FirstOrDefault(t =>
                        string.Equals(t.Id, _aiActiveTargetThreadId, StringComparison.Ordinal));
                    if (thread?.Messages is not null && !string.IsNullOrEmpty(_aiActiveTargetMessageId))
                    {
                        target = thread.Messages.FirstOrDefault(m =>
                            string.Equals(m.Id, _aiActiveTargetMessageId, StringComparison.Ordinal));
                    }
                }
                // The fallback is the last assistant message in the active thread. This also runs
                // when the target thread was found but its message was not, and it replaces the
                // thread found in the first step.
                if (target is null && !string.IsNullOrEmpty(_activeThreadId))
                {
                    thread = threads.FirstOrDefault(t =>
                        string.Equals(t.Id, _activeThreadId, StringComparison.Ordinal));
                    if (thread?.Messages is not null)
                    {
                        target = thread.Messages.LastOrDefault(m =>
                            string.Equals(m.Role, "assistant", StringComparison.Ordinal));
                    }
                }
                if (target is not null)
                {
                    target.Preview = preview;
                    // thread is non-null here because target is only ever set after a thread was
                    // found. The "o" format stores an ISO 8601 round-trip timestamp.
                    thread!.UpdatedUtc = DateTime.UtcNow.ToString("o");
                    // Saves the whole list to disk, including when it is the live streaming list,
                    // so the preview survives a reload.
                    _conversations.SaveThreads(threads);
                    threadsSnapshot = threads;
                    // The active thread id takes precedence; the thread that received the preview
                    // is used only when no thread is active.
                    activeSnap = _activeThreadId ?? thread.Id;
                    streamingSnap = _aiStreaming;
                }
            }
            // When no message was found, the preview is stored nowhere, but its totals are still
            // written below.
            if (threadsSnapshot is not null)
            {
                PushAiThreads(activeSnap, streamingSnap, threadsSnapshot);
            }

            // Worked example: 10 GB free and 2 GB reclaimable gives projected_free_bytes of 12 GB.
            // The projection is only the sum and is not capped at the drive's total size.
            long reclaim = preview.TotalReclaimableBytes;
            w.WriteString("preview_id", preview.Id);
            w.WriteString("title", preview.Title);
            // item_count is 0 when the preview carries no item list.
            w.WriteNumber("item_count", preview.Items?.Count ?? 0);
            w.WriteNumber("total_reclaimable_bytes", reclaim);
            w.WriteNumber("current_free_bytes", freeBytes);
            w.WriteNumber("projected_free_bytes", freeBytes + reclaim);
        }

        /// <summary>
        /// Merges the paths of every object item into one list, tilde-expanded and de-duplicated,
        /// then hands it to the move engine in the background and opens the staging modal. Across
        /// all items, the first non-empty destination and the first non-empty preserve_from win.
        /// </summary>
        private void StagePreviewMoves(JsonElement payload)
        {
            string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            List<string> orderedUnique = new();
            HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
            string? destination = null;
            string? preserveFrom = null;
            bool sawItem = false;
            bool isCopy = true;

            if (payload.ValueKind == JsonValueKind.Object
                && payload.TryGetProperty("items", out var itemsEl)
                && itemsEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in itemsEl.EnumerateArray())
                {
                    // Non-object array entries are ignored and do not count as items.
                    if (item.ValueKind != JsonValueKind.Object) continue;
                    sawItem = true;
                    // A single item with is_copy false or missing turns the whole plan into a
                    // move.
                    if (!GetBool(item, "is_copy", false)) isCopy = false;
                    string dest = (GetStr(item, "destination") ?? "").Trim();
                    if (string.IsNullOrEmpty(destination) && dest.Length > 0)
                    {
                        destination = dest;
                    }
                    string pres = (GetStr(item, "preserve_from") ?? "").Trim();
                    if (string.IsNullOrEmpty(preserveFrom) && pres.Length > 0)
                    {
                        // preserve_from is tilde-expanded, but destination is passed on as
                        // written.
                        preserveFrom = AiConversationStore.ExpandLeadingTilde(pres, userProfile);
                    }
                    foreach (var raw in GetStrArray(item, "paths"))
                    {
                        var expanded = AiConversationStore.ExpandLeadingTilde(raw, userProfile);
                        if (expanded.Length == 0) continue;
                        // Case-insensitive de-duplication keeps the first spelling and its
                        // position, so "C:\A" and later "c:\a" stage only once.
                        if (!seen.Add(expanded)) continue;
                        orderedUnique.Add(expanded);
                    }
                }
            }
            // Also reached when the payload is not an object or has no "items" array.
            if (orderedUnique.Count == 0)
            {
                PushAiNotice("No local paths were available to stage.", problem: true);
                return;
            }
            // With no destination on any item, moves go to "Archive".
            string finalDest = string.IsNullOrWhiteSpace(destination) ? "Archive" : destination!;
            string? finalPreserve = string.IsNullOrWhiteSpace(preserveFrom) ? null : preserveFrom;
            // Only forward as a copy when every item explicitly chose copy; any move item or a
            // missing is_copy makes the whole plan a move.
            bool finalIsCopy = sawItem && isCopy;
            // Staging may touch the disk, so it runs off the calling thread. The modal state is
            // set under _parityLock before the flyout and the patch are notified, so both read the
            // new state.
            _ = Task.Run(() =>
            {
                var staged = _moveEngine.Stage(orderedUnique, finalDest, finalPreserve, finalIsCopy);
                lock (_parityLock)
                {
                    // Keeps a separate list of the staged source paths, or an empty list when the
                    // engine returns none.
                    _openStagedPaths = staged.SourcePaths?.ToList() ?? new List<string>();
                    _stageModalOpen = true;
                    _pendingStageModal = staged;
                }
                NotifyFlyoutTransferState();
                PushStudioPatch(w =>
                {
                    w.WriteBoolean("open_stage", true);
                    w.WritePropertyName("staged");
                    WriteStaged(w, staged);
                    WriteParityState(w);
                });
            });
        }

        /// <summary>
        /// Resolves each path, filters it against protected roots, measures it and recycles it in
        /// the background, then posts one summary notice. Nothing is deleted permanently; recycling
        /// is requested with permanent: false.
        /// </summary>
        private void TrashPreviewCaches(List<string> rawPaths)
        {
            if (rawPaths is null || rawPaths.Count == 0)
            {
                PushAiNotice("No cache paths were selected.", problem: true);
                return;
            }
            _ = Task.Run(() =>
            {
                // These roots are handed to AiChatDiscovery.IsSafeReclaimRecyclePath together with
                // each candidate path.
                string sync = _platform.SyncRootPath;
                string dataFolder = _context.Identity.DataFolder;
                string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                string localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string roamingApp = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string tmp = Path.GetTempPath();
                string winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                string pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
                int ok = 0;
                int skipped = 0;
                long freed = 0;
                foreach (var raw in rawPaths)
                {
                    var expanded = AiConversationStore.ExpandLeadingTilde(raw, userProfile);
                    string full;
                    // Path.GetFullPath throws on malformed paths, and such entries count as
                    // skipped instead of ending the batch.
                    try { full = Path.GetFullPath(expanded); }
                    catch (Exception) { skipped++; continue; }

                    // Paths that AiChatDiscovery.IsSafeReclaimRecyclePath rejects against the
                    // roots above are counted as skipped.
                    if (!AiChatDiscovery.IsSafeReclaimRecyclePath(full, sync, dataFolder, userProfile,
                            localApp, roamingApp, tmp, winDir, pf, pf86))
                    {
                        skipped++;
                        continue;
                    }

                    bool exists = File.Exists(full) || Directory.Exists(full);
                    bool isDir = !File.Exists(full) && Directory.Exists(full);
                    if (!exists) { skipped++; continue; }
                    try
                    {
                        // Symbolic links and junctions are skipped, and so are paths whose
                        // attributes cannot be read.
                        if ((File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0) { skipped++; continue; }
                    }
                    catch (Exception) { skipped++; continue; }

                    // The size is measured before recycling because the path is gone afterwards.
                    // It is bounded to 15,000 files or 400 ms, so the freed total can undercount
                    // large directories.
                    long bytes = MeasurePathBytesBounded(full, isFile: File.Exists(full), maxEntries: 15_000, maxMs: 400);
                    if (RecycleOrDeleteLocalPath(full, permanent: false))
                    {
                        ok++;
                        // Only successfully recycled items add to the freed total; a negative size
                        // would add nothing.
                        freed += Math.Max(0, bytes);
                    }
                    else
                    {
                        skipped++;
                    }
                }
                // Example: 3 recycled items totalling 1610612736 bytes with 1 skip reads "Moved 3
                // cache items to the Recycle Bin (1.5 GB); skipped 1 protected or missing."
                if (ok > 0)
                {
                    string noun = ok == 1 ? "cache item" : "cache items";
                    string freedLabel = FormatChatBytes(freed);
                    string msg = skipped > 0
                        ? $"Moved {ok} {noun} to the Recycle Bin ({freedLabel}); skipped {skipped} protected or missing."
                        : $"Moved {ok} {noun} to the Recycle Bin ({freedLabel}).";
                    PushAiNotice(msg, problem: false);
                }
                else
                {
                    PushAiNotice("No safe cache items could be moved to the Recycle Bin.", problem: true);
                }
            });
        }

        /// <summary>
        /// Bounded on-disk size for preview/reclaim UI — stops after <paramref name="maxEntries"/>
        /// or <paramref name="maxMs"/> so huge caches cannot stall the studio.
        /// </summary>
        private static long MeasurePathBytesBounded(string fullPath, bool isFile, int maxEntries, int maxMs)
        {
            try
            {
                if (isFile)
                {
                    // A file's length is returned directly and is not subject to either bound.
                    return new FileInfo(fullPath).Length;
                }
                var sw = Stopwatch.StartNew();
                long total = 0;
                int seen = 0;
                // The directory walk is depth-first with an explicit stack, so deep trees cannot
                // overflow the call stack.
                var stack = new Stack<DirectoryInfo>();
                stack.Push(new DirectoryInfo(fullPath));
                // Both bounds are also checked inside the file and subdirectory loops, so the walk
                // stops partway through a directory once a limit is hit and returns the partial
                // total.
                while (stack.Count > 0 && seen < maxEntries && sw.ElapsedMilliseconds < maxMs)
                {
                    var current = stack.Pop();
                    try
                    {
                        // Reparse-point directories are not descended. If the root itself is one,
                        // the result is 0.
                        if ((current.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                        foreach (var file in current.EnumerateFiles())
                        {
                            seen++;
                            // A file whose length cannot be read still counts toward maxEntries
                            // but adds no bytes.
                            try { total += file.Length; } catch (Exception) { }
                            if (seen >= maxEntries || sw.ElapsedMilliseconds >= maxMs) break;
                        }
                        foreach (var dir in current.EnumerateDirectories())
                        {
                            if (seen >= maxEntries || sw.ElapsedMilliseconds >= maxMs) break;
                            stack.Push(dir);
                        }
                    }
                    catch (Exception) { }
                }
                return total;
            }
            catch (Exception)
            {
                // A failure outside the walk, such as an invalid path, reports 0 bytes.
                return 0;
            }
        }

        /// <summary>
        /// Divides by 1024 until the value is under 1024 or the unit reaches TB. Examples: 1023
        /// gives "1023 B", 1024 gives "1 KB", 1536 gives "1.5 KB" and 2^52 gives "4096 TB". Zero
        /// and negative input give "0 B".
        /// </summary>
        private static string FormatChatBytes(long bytes)
        {
            if (bytes <= 0) return "0 B";
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double v = bytes;
            int u = 0;
            while (v >= 1024 && u < units.Length - 1)
            {
                v /= 1024;
                u++;
            }
            // Bytes are shown as a whole number and larger units with at most one decimal. The
            // invariant culture always uses '.' as the decimal separator.
            return u == 0
                ? string.Create(CultureInfo.InvariantCulture, $"{v:0} {units[u]}")
                : string.Create(CultureInfo.InvariantCulture, $"{v:0.#} {units[u]}");
        }

        /// <summary>Agent result strip (problem or informational).</summary>
        private void PushAiNotice(string text, bool problem)
        {
            PushStudioPatch(w =>
            {
                w.WriteStartObject("aiNotice");
                // A null text is sent as an empty string so the UI always gets a string.
                w.WriteString("text", text ?? "");
                w.WriteBoolean("problem", problem);
                w.WriteEndObject();
            });
        }

        private void RevealLocalPath(string rawPath)
        {
            // Does nothing under a test identity or for a blank path.
            if (_context.Identity.IsTest || string.IsNullOrWhiteSpace(rawPath)) return;
            try
            {
                string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                string expanded = AiConversationStore.ExpandLeadingTilde(rawPath, userProfile);
                string full = Path.GetFullPath(expanded);
                // With UseShellExecute false, ArgumentList passes "/select,<path>" to Explorer as
                // a single argument and the runtime handles the quoting.
                var psi = new ProcessStartInfo("explorer.exe")
                {
                    UseShellExecute = false,
                };
                if (File.Exists(full) || Directory.Exists(full))
                {
                    psi.ArgumentList.Add("/select," + full);
                }
                else
                {
                    // For a missing path, Explorer opens its parent folder when that exists;
                    // otherwise nothing is launched.
                    string? parent = Path.GetDirectoryName(full);
                    if (!string.IsNullOrWhiteSpace(parent) && Directory.Exists(parent))
                        psi.ArgumentList.Add(parent);
                    else
                        return;
                }
                // The Process handle is disposed at once; Explorer keeps running on its own. Any
                // failure is swallowed silently.
                using var _ = Process.Start(psi);
            }
            catch (Exception)
            {
            }
        }

        // ----- Native attachment picker -----

        private void PickAiAttachments(string kind)
        {
            // The owner handle is read here on the calling thread and only while the window is
            // alive, so dialogs shown from the picker thread can be parented to it.
            if (_context.Identity.IsTest) return;
            IntPtr ownerHandle = IntPtr.Zero;
            if (_window is not null && !_window.IsDisposed && _window.IsHandleCreated)
                ownerHandle = _window.Handle;
            // "folders" and "files" are matched after trimming and lower-casing. Any other kind,
            // including null, first asks the user which of the two they want.
            string requestedKind = (kind ?? "").Trim().ToLowerInvariant();
            var picker = new Thread(() =>
            {
                try
                {
                    List<string>? picked = null;
                    if (requestedKind == "folders")
                    {
                        picked = ShowNativeFileOpenDialog(ownerHandle, pickFolders: true);
                    }
                    else if (requestedKind == "files")
                    {
                        picked = ShowNativeFileOpenDialog(ownerHandle, pickFolders: false);
                    }
                    else
                    {
                        bool? choice = PromptAttachmentKindChoice(ownerHandle);
                        // true means folders, false means files, and null (cancel) opens no
                        // picker.
                        if (choice == true) picked = ShowNativeFileOpenDialog(ownerHandle, pickFolders: true);
                        else if (choice == false) picked = ShowNativeFileOpenDialog(ownerHandle, pickFolders: false);
                    }
                    // A cancelled or empty pick sends no patch. Results use the same
                    // "aiPickedAttachments" key as dropped files.
                    if (picked is not null && picked.Count > 0)
                    {
                        PushStudioPatch(w =>
                        {
                            w.WriteStartArray("aiPickedAttachments");
                            foreach (var fp in picked) w.WriteStringValue(fp);
                            w.WriteEndArray();
                        });
                    }
                }
                catch (Exception)
                {
                }
            });
            // The shell dialogs are COM objects that need a single-threaded apartment, and the
            // apartment state must be set before Start.
            picker.SetApartmentState(ApartmentState.STA);
            // As a background thread it does not keep the process alive if the app exits while a
            // dialog is open.
            picker.IsBackground = true;
            picker.Start();
        }

        /// <summary>
        /// Returns true for folders, false for files and null for cancel. If the task dialog itself
        /// fails, it falls back to false, so the file picker opens.
        /// </summary>
        private static bool? PromptAttachmentKindChoice(IntPtr ownerHandle)
        {
            try
            {
                var filesButton = new TaskDialogCommandLinkButton(
                    "Attach files",
                    "Pick one or more files from this PC",
                    enabled: true,
                    allowCloseDialog: true);
                var foldersButton = new TaskDialogCommandLinkButton(
                    "Attach folders",
                    "Pick one or more folders to inspect",
                    enabled: true,
                    allowCloseDialog: true);

                var page = new TaskDialogPage
                {
                    Caption = "Attach to Ask SolviDor",
                    Heading = "What would you like to attach?",
                    AllowCancel = true,
                };
                page.Buttons.Add(filesButton);
                page.Buttons.Add(foldersButton);
                page.Buttons.Add(TaskDialogButton.Cancel);

                // Without an owner handle the dialog is shown unparented.
                var chosen = ownerHandle != IntPtr.Zero
                    ? TaskDialog.ShowDialog(ownerHandle, page, TaskDialogStartupLocation.CenterOwner)
                    : TaskDialog.ShowDialog(page, TaskDialogStartupLocation.CenterOwner);

                // The chosen button is matched by reference against the instances added to the
                // page.
                if (ReferenceEquals(chosen, filesButton)) return false;
                if (ReferenceEquals(chosen, foldersButton)) return true;
                return null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Creates the shell open dialog from its CLSID, allows multi-select and file-system items
        /// only, and collects the file-system path of each chosen item. A non-zero HRESULT from
        /// Show, such as a cancel, returns an empty list.
        /// </summary>
        private static List<string> ShowNativeFileOpenDialog(IntPtr ownerHandle, bool pickFolders)
        {
            var list = new List<string>();
            IFileOpenDialog? dialog = null;
            IShellItemArray? items = null;
            try
            {
                var dialogType = Type.GetTypeFromCLSID(new Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7"))!;
                dialog = (IFileOpenDialog)Activator.CreateInstance(dialogType)!;
                uint opts;
                // The dialog's existing options are read first and extended, so its default flags
                // are kept.
                dialog.GetOptions(out opts);
                opts |= FosForceFileSystem | FosAllowMultiSelect | FosPathMustExist;
                // Folder mode adds the pick-folders flag; file mode instead requires every chosen
                // file to exist.
                if (pickFolders) opts |= FosPickFolders;
                else opts |= FosFileMustExist;
                dialog.SetOptions(opts);
                dialog.SetTitle(pickFolders ? "Choose folders to attach" : "Choose files to attach");
                int hr = dialog.Show(ownerHandle);
                if (hr != 0) return list;

                dialog.GetResults(out items);
                if (items is null) return list;
                uint count;
                items.GetCount(out count);
                for (uint i = 0; i < count; i++)
                {
                    IShellItem? one = null;
                    try
                    {
                        items.GetItemAt(i, out one);
                        if (one is null) continue;
                        string target;
                        one.GetDisplayName(SigdnFileSysPath, out target);
                        if (!string.IsNullOrWhiteSpace(target)) list.Add(target);
                    }
                    finally
                    {
                        // Each shell item is released in finally, including when the loop moves on
                        // after a null item.
                        if (one is not null) Marshal.ReleaseComObject(one);
                    }
                }
            }
            catch (Exception)
            {
                // If the COM path throws, the WinForms dialogs are used instead. The folder
                // fallback allows only one folder and has no owner window.
                if (!pickFolders)
                {
                    using var fileDlg = new OpenFileDialog
                    {
                        Title = "Choose files to attach",
                        Multiselect = true,
                    };
                    if (fileDlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        list.AddRange(fileDlg.FileNames ?? Array.Empty<string>());
                }
                else
                {
                    using var folderDlg = new FolderBrowserDialog
                    {
                        Description = "Choose folder to attach",
                        UseDescriptionForTitle = true,
                    };
                    if (folderDlg.ShowDialog() == System.Windows.Forms.DialogResult.OK
                        && !string.IsNullOrWhiteSpace(folderDlg.SelectedPath))
                        list.Add(folderDlg.SelectedPath);
                }
            }
            finally
            {
                // Both COM objects are released on every exit path, including the early returns
                // inside the try.
                if (items is not null) Marshal.ReleaseComObject(items);
                if (dialog is not null) Marshal.ReleaseComObject(dialog);
            }
            return list;
        }

        /// <summary>
        /// Tilde-expands dropped paths, drops blank ones and removes case-insensitive duplicates,
        /// keeping first-seen order. It does not check that the paths exist, and it reports them
        /// the same way as paths picked in the dialog.
        /// </summary>
        private void HandleDropAiAttachments(List<string> rawPaths)
        {
            if (rawPaths is null || rawPaths.Count == 0) return;
            string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            List<string> cleaned = rawPaths
                .Select(p => AiConversationStore.ExpandLeadingTilde(p, userProfile))
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (cleaned.Count == 0) return;
            PushStudioPatch(w =>
            {
                w.WriteStartArray("aiPickedAttachments");
                foreach (var fp in cleaned) w.WriteStringValue(fp);
                w.WriteEndArray();
            });
        }

        // ----- MCP-triggered actions -----

        private void OnMcpStageMove(StagedTransferRequest staged)
        {
            // A null request clears the stored transfer and sends "staged": null to the UI.
            lock (_aiLock) _lastStaged = staged;
            NotifyFlyoutTransferState();
            PushStudioPatch(w =>
            {
                if (staged is not null)
                {
                    w.WritePropertyName("staged");
                    WriteStaged(w, staged);
                }
                else
                {
                    w.WriteNull("staged");
                }
            });
        }

        private void ClearStagedTransfer()
        {
            lock (_aiLock) _lastStaged = null;
            NotifyFlyoutTransferState();
            // Mirrors OnMcpStageMove with null: clears the stored request, refreshes the flyout
            // and nulls "staged" in the UI.
            PushStudioPatch(w => { w.WriteNull("staged"); });
        }

        // ----- Agent workspace -----

        /// <summary>
        /// Opens the agent workspace folder in Explorer, creating it first if needed.
        /// </summary>
        private void OpenAgentWorkspaceFolder()
        {
            // Skipped under a test identity, like the other Explorer launches. CreateDirectory
            // does nothing when the folder already exists, and failures are swallowed.
            if (_context.Identity.IsTest) return;
            try
            {
                string path = _platform.AgentWorkspaceFolder;
                Directory.CreateDirectory(path);
                var psi = new ProcessStartInfo("explorer.exe") { UseShellExecute = false };
                psi.ArgumentList.Add(path);
                using var _ = Process.Start(psi);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Persists an in-app edit to an agent workspace file and drops any pending update
        /// for that file.
        /// </summary>
        private void SaveAgentWorkspaceFile(string rawRelPath, string content)
        {
            string rel = AgentWorkspaceLogic.NormalizeWorkspaceRelPath(rawRelPath);
            // NormalizeWorkspaceRelPath returns null for paths it rejects, and then nothing is
            // written.
            if (rel is null)
            {
                PushAiNotice("Invalid workspace file path.", problem: true);
                return;
            }
            _ = Task.Run(() =>
            {
                try
                {
                    string root = _platform.AgentWorkspaceFolder;
                    // Normalized relative paths use '/', which is converted to the platform
                    // separator before joining with the workspace root.
                    string native = rel.Replace('/', Path.DirectorySeparatorChar);
                    string full = Path.Combine(root, native);
                    string? parent = Path.GetDirectoryName(full);
                    if (!string.IsNullOrWhiteSpace(parent)) Directory.CreateDirectory(parent);
                    // A null content writes an empty file. Parent folders are created first so new
                    // skill or agent paths can be saved.
                    File.WriteAllText(full, content ?? "", Encoding.UTF8);
                    // A pending update lives at the same relative path under .solvidor-updates.
                    // Deleting it after a save means the user's edit replaces the pending update.
                    string updatePath = Path.Combine(root, ".solvidor-updates", native);
                    if (File.Exists(updatePath))
                    {
                        // An edited agent file is no longer a Studio update pending apply.
                        try { File.Delete(updatePath); } catch (Exception) { }
                    }
                    // Refreshes the workspace list so the UI shows the saved content and any
                    // cleared pending update.
                    PushAgentWorkspaceEntries();
                }
                catch (Exception ex)
                {
                    // Only the exception's type name reaches the notice, not its message.
                    PushAiNotice("Could not save workspace file (" + ex.GetType().Name + ").", true);
                }
            });
        }

        /// <summary>
        /// Restores a workspace file: a pending update wins and is consumed, otherwise the bundled
        /// template is used. A rejected path is ignored without a notice.
        /// </summary>
        private void ResetAgentWorkspaceFile(string rawRelPath)
        {
            string rel = AgentWorkspaceLogic.NormalizeWorkspaceRelPath(rawRelPath);
            if (rel is null) return;
            _ = Task.Run(() =>
            {
                try
                {
                    string root = _platform.AgentWorkspaceFolder;
                    var bundled = AgentWorkspaceLogic.BuildBundledFiles();
                    string updatePath = Path.Combine(root, ".solvidor-updates",
                        rel.Replace('/', Path.DirectorySeparatorChar));
                    string full = Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar));
                    string? restore = null;
                    // Resetting while an update is pending applies that update and removes it from
                    // ".solvidor-updates".
                    if (File.Exists(updatePath))
                    {
                        restore = File.ReadAllText(updatePath, Encoding.UTF8);
                        try { File.Delete(updatePath); } catch (Exception) { }
                    }
                    else if (bundled.TryGetValue(rel, out var bundledContent))
                    {
                        restore = bundledContent;
                    }
                    // With neither a pending update nor a bundled template, the file is left as it
                    // is, but the list is still refreshed.
                    if (restore is not null)
                    {
                        string? parent = Path.GetDirectoryName(full);
                        if (!string.IsNullOrWhiteSpace(parent)) Directory.CreateDirectory(parent);
                        File.WriteAllText(full, restore, Encoding.UTF8);
                    }
                    PushAgentWorkspaceEntries();
                }
                catch (Exception ex)
                {
                    PushAiNotice("Could not reset workspace file (" + ex.GetType().Name + ").", true);
                }
            });
        }

        /// <summary>
        /// Discards the pending update and keeps the current file unchanged. Errors are swallowed,
        /// and in that case the list is not refreshed.
        /// </summary>
        private void KeepAgentWorkspaceFile(string rawRelPath)
        {
            string rel = AgentWorkspaceLogic.NormalizeWorkspaceRelPath(rawRelPath);
            if (rel is null) return;
            _ = Task.Run(() =>
            {
                try
                {
                    string updatePath = Path.Combine(_platform.AgentWorkspaceFolder, ".solvidor-updates",
                        rel.Replace('/', Path.DirectorySeparatorChar));
                    if (File.Exists(updatePath)) File.Delete(updatePath);
                    PushAgentWorkspaceEntries();
                }
                catch (Exception)
                {
                }
            });
        }

        /// <summary>
        /// Reads the workspace entries and probes the agent CLIs on a worker thread, then sends
        /// both in a single patch.
        /// </summary>
        private void PushAgentWorkspaceEntries()
        {
            _ = Task.Run(() =>
            {
                var entries = ReadAgentWorkspaceEntries();
                var clis = _platform.ProbeAgentClis();
                PushStudioPatch(w =>
                {
                    w.WritePropertyName("agentWorkspaceEntries");
                    WriteAgentWorkspaceEntries(w, entries);
                    w.WritePropertyName("agentClis");
                    WriteAgentClis(w, clis);
                });
            });
        }

        /// <summary>
        /// Builds three case-insensitive maps keyed by '/' relative path: the bundled templates,
        /// the current on-disk content and the pending updates, then lets
        /// AgentWorkspaceLogic.BuildWorkspaceEntries combine them. When the root is missing, only
        /// the bundled map is filled.
        /// </summary>
        private List<AgentWorkspaceEntry> ReadAgentWorkspaceEntries()
        {
            var bundled = AgentWorkspaceLogic.BuildBundledFiles();
            var current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var updates = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string root = _platform.AgentWorkspaceFolder;
                if (Directory.Exists(root))
                {
                    // 1) Files from the bundled template list.
                    foreach (string rel in bundled.Keys)
                    {
                        string full = Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar));
                        // Bundled templates absent from disk, or unreadable, get no current entry.
                        if (!File.Exists(full)) continue;
                        try { current[rel] = File.ReadAllText(full, Encoding.UTF8); }
                        catch (Exception) { }
                    }
                    // 2) Skills and agents present on disk.
                    string skillsDir = Path.Combine(root, ".claude", "skills");
                    if (Directory.Exists(skillsDir))
                    {
                        foreach (var dir in Directory.EnumerateDirectories(skillsDir))
                        {
                            string file = Path.Combine(dir, "SKILL.md");
                            if (!File.Exists(file)) continue;
                            // The key is built from the skill folder's name, so
                            // ".claude/skills/x/SKILL.md" matches a bundled key of the same
                            // spelling and overwrites it with the same content.
                            string rel = ".claude/skills/" + Path.GetFileName(dir) + "/SKILL.md";
                            try { current[rel] = File.ReadAllText(file, Encoding.UTF8); }
                            catch (Exception) { }
                        }
                    }
                    string agentsDir = Path.Combine(root, ".claude", "agents");
                    if (Directory.Exists(agentsDir))
                    {
                        // Only top-level ".md" files in the agents folder are read; subfolders are
                        // not searched.
                        foreach (var file in Directory.EnumerateFiles(agentsDir, "*.md"))
                        {
                            string rel = ".claude/agents/" + Path.GetFileName(file);
                            try { current[rel] = File.ReadAllText(file, Encoding.UTF8); }
                            catch (Exception) { }
                        }
                    }
                    // 3) Pending updates.
                    string updatesDir = Path.Combine(root, ".solvidor-updates");
                    if (Directory.Exists(updatesDir))
                    {
                        foreach (var file in Directory.EnumerateFiles(updatesDir, "*", SearchOption.AllDirectories))
                        {
                            // Update paths are turned into '/' keys and normalized the same way as
                            // the other keys; any path the normalizer rejects is skipped.
                            string rel = AgentWorkspaceLogic.NormalizeWorkspaceRelPath(
                                Path.GetRelativePath(updatesDir, file).Replace('\\', '/'));
                            if (rel is null) continue;
                            try { updates[rel] = File.ReadAllText(file, Encoding.UTF8); }
                            catch (Exception) { }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            // If enumeration fails partway, the maps keep whatever was read before the failure.
            return AgentWorkspaceLogic.BuildWorkspaceEntries(bundled, current, updates);
        }

    }
}
