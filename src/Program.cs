/*
 * Keeps a game folder in step with a file manifest served over HTTP, then starts the game
 * executable. Main first finishes any staged replacement of the updater itself; otherwise it shows
 * a small window whose background thread downloads the manifest, finds files whose size or SHA-256
 * differ from it, and fetches them either one by one with resume or as one tar archive when there
 * are many. Every downloaded file is written to a staging folder, verified, and only then moved
 * over its target. A cache of size, write time and hash per path lets later runs skip rehashing
 * untouched files, and the manifest version saved after a successful run drives a conditional
 * request next time. All UI changes from the worker go through BeginInvoke onto the window's
 * thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class Updater
{
    /// <summary>
    /// The environment variable, when set, replaces the default server base URL; request paths such
    /// as /manifest.json are appended to it verbatim.
    /// </summary>
    private static readonly string ServerUrl = Environment.GetEnvironmentVariable("FFG_UPDATE_SERVER") ?? "http://203.0.113.10:11200";
    private const string GameExecutable = "FFG.exe";
    private const string UpdaterExecutable = "updater.exe";
    private const string CacheFileName = "update.cache";
    private const string StateFileName = "update.version";
    private const string ManifestCacheFileName = "update.manifest";
    private const string ErrorLogFileName = "updater-error.log";
    /// <summary>
    /// With this many or more outdated files the worker asks for one batch archive instead of
    /// separate downloads; five files still go one by one.
    /// </summary>
    private const int BatchThreshold = 6;
    private const int BufferSize = 64 * 1024;
    /// <summary>
    /// Win32 MoveFileEx flags: replace an existing target, and return only after the move has been
    /// flushed to disk.
    /// </summary>
    private const int MoveFileReplaceExisting = 0x1;
    private const int MoveFileWriteThrough = 0x8;
    private const uint MessageBoxIconError = 0x00000010u;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool MoveFileEx(string existingFileName, string newFileName, int flags);

    [DllImport("user32.dll", EntryPoint = "MessageBox", CharSet = CharSet.Unicode)]
    private static extern int NativeMessageBox(IntPtr owner, string text, string caption, uint type);

    [STAThread]
    private static void Main()
    {
        // The updater's own folder is the game root; every manifest path is resolved under it.
        string root = Path.GetDirectoryName(Application.ExecutablePath);
        try
        {
            // Sweeps old updater backups left by an earlier self-replacement before anything else
            // touches the folder.
            CleanStaleBackups(root);
            // When a staged updater existed and its replacement was started, this process has
            // nothing left to do.
            if (TryApplyPendingSelfUpdate(root))
            {
                return;
            }

            Application.Run(new UpdaterForm(root));
            // Ends the worker too: Mono would wait for it while it waits on the server.
            Environment.Exit(0);
        }
        catch (Exception exception)
        {
            // The window could not be created or run, so the error goes to the log and a native
            // Win32 message box is used instead of WinForms.
            WriteErrorLog(root, exception);
            NativeMessageBox(IntPtr.Zero,
                              "Не удалось открыть окно обновления. Игра будет запущена без проверки обновлений.\n\nПодробности: " +
                              Path.Combine(root, ErrorLogFileName),
                              "Atom Fishing",
                              MessageBoxIconError);
            // Falls back to starting the game without any update check.
            TryLaunchGame(root);
        }
    }

    private static void WriteErrorLog(string root, Exception exception)
    {
        try
        {
            // Appends a timestamped entry per failure; a failure to write the log is swallowed so
            // it cannot mask the original error.
            File.AppendAllText(Path.Combine(root, ErrorLogFileName),
                               DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine +
                               exception + Environment.NewLine + Environment.NewLine,
                               new UTF8Encoding(false));
        }
        catch
        {
        }
    }

    private static void TryLaunchGame(string root)
    {
        try
        {
            // Silently does nothing when the game executable is missing, since this is already the
            // error path.
            string game = Path.Combine(root, GameExecutable);
            if (File.Exists(game))
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = game,
                    WorkingDirectory = root,
                    UseShellExecute = true
                });
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Swaps in a staged updater.exe.new and starts it. Returns true only when the new process was
    /// started; on any failure it tries to put the previous executable back and deletes the staged
    /// file so the next run does not retry it.
    /// </summary>
    private static bool TryApplyPendingSelfUpdate(string root)
    {
        string current = Path.Combine(root, UpdaterExecutable);
        string staged = current + ".new";
        if (!File.Exists(staged))
        {
            return false;
        }

        // If updater.exe.old is still there (its deletion failed earlier), a random
        // eight-hex-digit suffix keeps the backup name unique, e.g. updater.exe.1a2b3c4d.old,
        // which the stale-backup pattern still matches.
        string backup = current + ".old";
        if (File.Exists(backup))
        {
            backup = current + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".old";
        }

        bool movedCurrent = false;
        try
        {
            if (File.Exists(current))
            {
                // The current executable is renamed, not deleted; CleanStaleBackups removes it on
                // a later start.
                File.Move(current, backup);
                movedCurrent = true;
            }
            File.Move(staged, current);
            Process.Start(new ProcessStartInfo
            {
                FileName = current,
                WorkingDirectory = root,
                UseShellExecute = false
            });
            return true;
        }
        catch
        {
            // Restores the backup only when the staged move did not already land, so a
            // started-but-failed launch does not overwrite the new executable.
            if (movedCurrent && !File.Exists(current))
            {
                try { File.Move(backup, current); } catch { }
            }
            DeleteQuietly(staged);
            return false;
        }
    }

    private static void CleanStaleBackups(string root)
    {
        try
        {
            // The pattern matches both updater.exe.old and the suffixed names built in
            // TryApplyPendingSelfUpdate.
            string[] backups = Directory.GetFiles(root, UpdaterExecutable + ".*old");
            for (int i = 0; i < backups.Length; i++)
            {
                DeleteQuietly(backups[i]);
            }
        }
        catch
        {
        }
    }

    private static void DeleteQuietly(string path)
    {
        try { DeleteIfExists(path); } catch { }
    }

    private static void DeleteIfExists(string path)
    {
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// The update window. Its constructor only builds controls; the worker thread runs UpdateClient
    /// and reports back through the Set* and Show* methods, each of which posts its change to the
    /// UI thread.
    /// </summary>
    private sealed class UpdaterForm : Form
    {
        private readonly string root;
        private readonly Label statusLabel;
        private readonly ProgressBar progressBar;
        private readonly Button launchButton;
        private readonly Thread worker;

        public UpdaterForm(string root)
        {
            this.root = root;
            Text = "Atom Fishing: обновление";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = true;
            StartPosition = FormStartPosition.CenterScreen;
            Width = 476;
            Height = 195;

            Label title = new Label
            {
                Text = "Atom Fishing",
                AutoSize = true,
                Left = 20,
                Top = 18
            };
            Controls.Add(title);

            statusLabel = new Label
            {
                Text = "Проверяем обновления...",
                AutoEllipsis = true,
                Width = 420,
                Height = 30,
                Left = 20,
                Top = 52
            };
            Controls.Add(statusLabel);

            progressBar = new ProgressBar
            {
                Style = ProgressBarStyle.Marquee,
                MarqueeAnimationSpeed = 24,
                Width = 420,
                Height = 18,
                Left = 20,
                Top = 85
            };
            Controls.Add(progressBar);

            launchButton = new Button
            {
                Text = "Запустить игру",
                Enabled = false,
                Width = 128,
                Height = 30,
                Left = 312,
                Top = 116,
                FlatStyle = FlatStyle.System
            };
            // The button stays disabled until the worker finishes or fails, so the game cannot be
            // started mid-update from here.
            launchButton.Click += delegate { LaunchGame(); };
            Controls.Add(launchButton);

            worker = new Thread(UpdateWorker);
            // A background thread does not keep the process alive once the window closes.
            worker.IsBackground = true;
            worker.Name = "FFG updater";
            // Starting on Shown guarantees the window handle exists, which BeginInvoke needs for
            // every status update the worker posts.
            Shown += delegate { worker.Start(); };
        }

        /// <summary>
        /// Splits failures in two: any WebException that escapes (server unreachable, or a 404 on
        /// the second pass) becomes an offline prompt without a log entry, while every other error
        /// is logged and reported as a failed update.
        /// </summary>
        private void UpdateWorker()
        {
            try
            {
                UpdateClient();
            }
            catch (WebException exception)
            {
                ShowOfflinePrompt(exception);
            }
            catch (Exception exception)
            {
                WriteErrorLog(root, exception);
                ShowUpdateFailure(exception);
            }
        }

        /// <summary>
        /// Runs at most two passes of fetch manifest, compare, download. A 404 during the first
        /// pass means the server's file set changed after the manifest was read, so the pass is
        /// abandoned and the manifest fetched again; on the second pass errors propagate.
        /// </summary>
        private void UpdateClient()
        {
            for (int attempt = 0; attempt < 2; attempt++)
            {
                SetStatus("Получаем список файлов...");
                Manifest manifest = DownloadManifest();
                // The cache is reloaded from disk each pass, so entries gathered on an abandoned
                // pass are dropped and those files are simply rehashed.
                Dictionary<string, CacheEntry> cache = LoadCache();
                List<ManifestFile> updates = FindUpdates(manifest, cache);
                if (updates.Count == 0)
                {
                    // Saving even when nothing changed keeps hashes computed during this check, so
                    // the next run can skip them.
                    SaveCache(cache);
                    SaveVersion(manifest.version);
                    SetFinished("Игра готова.", true);
                    LaunchGame();
                    return;
                }

                // Switches the bar from marquee to a byte count; the maximum is the sum of
                // transfer sizes, compressed where the manifest gives one.
                SetProgressMaximum(GetTransferSize(updates));
                try
                {
                    if (updates.Count >= BatchThreshold)
                    {
                        SetStatus("Загружаем обновление: " + updates.Count + " файлов...");
                        DownloadBatch(updates, cache);
                    }
                    else
                    {
                        DownloadIndividually(updates, cache);
                    }
                }
                catch (WebException exception) when (GetStatusCode(exception) == HttpStatusCode.NotFound && attempt == 0)
                {
                    SetStatus("Состав обновления изменился. Повторяем проверку...");
                    continue;
                }

                // Cache and version are written only after every outdated file has been replaced,
                // so an interrupted run leaves the previous version and a new conditional request
                // will not be skipped.
                SaveCache(cache);
                SaveVersion(manifest.version);
                if (ContainsSelfUpdate(updates))
                {
                    SetFinished("Обновление установлено. Перезапускаем...", false);
                    // Leaves the final status visible briefly before the window closes for the
                    // restart.
                    Thread.Sleep(700);
                    // The new updater.exe was staged as updater.exe.new during download; starting
                    // it here re-runs the check with the new code.
                    if (Updater.TryApplyPendingSelfUpdate(root))
                    {
                        // Called from the worker thread, so Close must be posted to the UI thread.
                        BeginInvoke(new Action(Close));
                        return;
                    }
                    // The swap failed, so the old updater stays and the game is offered anyway.
                    SetFinished("Игра обновлена.", true);
                    LaunchGame();
                }
                else
                {
                    SetFinished("Игра обновлена.", true);
                    LaunchGame();
                }
                return;
            }
            throw new InvalidOperationException("Не удалось получить согласованный список файлов обновления.");
        }

        private Manifest DownloadManifest()
        {
            // Requests the manifest, sending the saved version as an ETag. A 304 reply makes
            // GetResponse throw a WebException, which the filter below turns into a read of the
            // locally cached manifest.
            HttpWebRequest request = CreateRequest("/manifest.json", "GET");
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            string cachedVersion = ReadVersion();
            // The conditional header is sent only when both the saved version and the cached
            // manifest exist, so a 304 can always be answered from disk.
            if (!string.IsNullOrEmpty(cachedVersion) &&
                File.Exists(Path.Combine(root, ManifestCacheFileName)))
            {
                request.Headers[HttpRequestHeader.IfNoneMatch] = "\"" + cachedVersion + "\"";
            }

            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    string json = reader.ReadToEnd();
                    // Parsing before writing means a malformed reply never replaces the last good
                    // cached manifest.
                    Manifest manifest = DeserializeManifest(json);
                    WriteTextAtomically(Path.Combine(root, ManifestCacheFileName), json);
                    return manifest;
                }
            }
            catch (WebException exception) when (GetStatusCode(exception) == HttpStatusCode.NotModified)
            {
                return DeserializeManifest(File.ReadAllText(Path.Combine(root, ManifestCacheFileName), Encoding.UTF8));
            }
        }

        private static Manifest DeserializeManifest(string json)
        {
            // The JSON length limit is raised to 16 * 1024 * 1024 = 16777216 characters so large
            // manifests still parse.
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
            Manifest manifest = serializer.Deserialize<Manifest>(json);
            // A manifest without a file list or version is rejected outright; an empty file list
            // is accepted and leads to no updates.
            if (manifest == null || manifest.files == null || string.IsNullOrEmpty(manifest.version))
            {
                throw new InvalidDataException("Сервер вернул некорректный манифест обновления.");
            }
            return manifest;
        }

        /// <summary>
        /// Decides per manifest entry whether it must be downloaded: missing locally always;
        /// present with keep set never; different size without hashing; otherwise skipped when the
        /// cache entry matches size, write time and the manifest hash, and hashed when it does not.
        /// Invalid entries throw and abort the whole run.
        /// </summary>
        private List<ManifestFile> FindUpdates(Manifest manifest, Dictionary<string, CacheEntry> cache)
        {
            List<ManifestFile> updates = new List<ManifestFile>();
            int checkedFiles = 0;
            foreach (ManifestFile file in manifest.files)
            {
                ValidateManifestFile(file);
                string localPath = GetLocalPath(file.path);
                if (!File.Exists(localPath))
                {
                    updates.Add(file);
                    continue;
                }
                // Files marked keep are only created when missing; a present copy is never checked
                // or replaced.
                if (file.keep)
                {
                    continue;
                }

                FileInfo info = new FileInfo(localPath);
                if (info.Length != file.size)
                {
                    updates.Add(file);
                    continue;
                }

                CacheEntry cached;
                // A cached hash is used only while the file's size and last write time are
                // unchanged, so any edit to the file forces a rehash.
                bool hashTrusted = cache.TryGetValue(file.path, out cached) &&
                                   cached.size == info.Length &&
                                   cached.modifiedUtcTicks == info.LastWriteTimeUtc.Ticks &&
                                   string.Equals(cached.sha256, file.sha256, StringComparison.OrdinalIgnoreCase);
                if (hashTrusted)
                {
                    continue;
                }

                // The counter counts only files that need hashing, against the full manifest size:
                // with 120 entries and three uncached files the last status reads 3 / 120.
                SetStatus("Проверяем файлы: " + (++checkedFiles) + " / " + manifest.files.Length);
                string localHash = CalculateSha256(localPath);
                // The local hash is cached even when it differs from the manifest, so an unchanged
                // file is not rehashed before it is replaced.
                cache[file.path] = new CacheEntry
                {
                    size = info.Length,
                    modifiedUtcTicks = info.LastWriteTimeUtc.Ticks,
                    sha256 = localHash
                };
                if (!string.Equals(localHash, file.sha256, StringComparison.OrdinalIgnoreCase))
                {
                    updates.Add(file);
                }
            }
            return updates;
        }

        /// <summary>
        /// Downloads outdated files in list order. Each file's cache entry is updated as soon as it
        /// is replaced, and progress advances by that file's transfer size.
        /// </summary>
        private void DownloadIndividually(List<ManifestFile> updates, Dictionary<string, CacheEntry> cache)
        {
            long completedBytes = 0;
            for (int i = 0; i < updates.Count; i++)
            {
                ManifestFile file = updates[i];
                SetStatus("Загружаем " + (i + 1) + " из " + updates.Count + ": " + file.path);
                DownloadOne(file);
                UpdateCache(file, cache);
                completedBytes += TransferSize(file);
                SetProgressValue(completedBytes);
            }
        }

        /// <summary>
        /// Fetches one file into a new staging name, decompresses it when the manifest gives a
        /// compressed size, verifies it and moves it over the target. Makes up to three attempts;
        /// the transfer file is kept between network failures so the next attempt can resume with a
        /// Range request.
        /// </summary>
        private void DownloadOne(ManifestFile file)
        {
            // The updater cannot overwrite its own running file, so its new copy is staged beside
            // it for TryApplyPendingSelfUpdate.
            string destination = IsSelfUpdate(file)
                ? Path.Combine(root, UpdaterExecutable + ".new")
                : GetLocalPath(file.path);
            // Staging names are new per call, so a partial transfer can only resume within these
            // three attempts, not across runs.
            string temporary = CreateStagingPath(".part");
            string transfer = CreateStagingPath(".download");
            Directory.CreateDirectory(Path.GetDirectoryName(destination));

            Exception lastError = null;
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    DownloadTransfer(file, transfer);
                    if (file.gz > 0)
                    {
                        using (FileStream source = new FileStream(transfer,
                            FileMode.Open,
                            FileAccess.Read,
                            FileShare.Read))
                        using (GZipStream decompressed = new GZipStream(source, CompressionMode.Decompress))
                        using (FileStream output = new FileStream(temporary,
                            FileMode.Create,
                            FileAccess.Write,
                            FileShare.None))
                        {
                            decompressed.CopyTo(output, BufferSize);
                        }
                    }
                    else
                    {
                        File.Copy(transfer, temporary, true);
                    }
                    // Verification happens before the move, so the destination only ever receives
                    // bytes matching the manifest size and hash.
                    VerifyFile(temporary, file);
                    ReplaceFile(temporary, destination);
                    DeleteIfExists(transfer);
                    return;
                }
                catch (Exception exception)
                {
                    lastError = exception;
                    DeleteIfExists(temporary);
                    // A 404 is rethrown at once so UpdateClient can re-read the manifest instead
                    // of retrying a file that no longer exists.
                    if (exception is WebException &&
                        GetStatusCode((WebException)exception) == HttpStatusCode.NotFound)
                    {
                        DeleteIfExists(transfer);
                        throw;
                    }
                    // Non-network failures, such as a hash mismatch or corrupt gzip data, mean the
                    // downloaded bytes are bad, so the transfer restarts from zero.
                    if (!(exception is WebException))
                    {
                        DeleteIfExists(transfer);
                    }
                    if (attempt == 2)
                    {
                        break;
                    }
                }
            }
            DeleteIfExists(transfer);
            // The last error is kept as the inner exception and shown through the failure message.
            throw new InvalidOperationException("Не удалось загрузить " + file.path + " после трёх попыток.", lastError);
        }

        private void DownloadTransfer(ManifestFile file, string transfer)
        {
            // The length of any partial transfer file is the resume offset.
            long existingBytes = File.Exists(transfer) ? new FileInfo(transfer).Length : 0;
            HttpWebRequest request = CreateRequest("/files/" + EncodePath(file.path), "GET");
            // Automatic decompression stays off so the transfer file holds the bytes exactly as
            // sent, which is what the Range offset counts.
            request.AutomaticDecompression = DecompressionMethods.None;
            if (existingBytes > 0)
            {
                request.AddRange(existingBytes);
            }
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                // Appends only on a 206 reply. If the server ignores the range and returns 200
                // with the whole body, the file is recreated; e.g. 40000 bytes already on disk and
                // a 200 reply means starting over.
                bool resumed = existingBytes > 0 && response.StatusCode == HttpStatusCode.PartialContent;
                using (Stream stream = response.GetResponseStream())
                using (FileStream output = new FileStream(transfer,
                    resumed ? FileMode.Append : FileMode.Create,
                    FileAccess.Write,
                    FileShare.None))
                {
                    stream.CopyTo(output, BufferSize);
                }
            }
        }

        /// <summary>
        /// Asks the server for all outdated files in one POST as a JSON object with a paths array,
        /// then streams the tar reply through ExtractTar. Files are removed from the expected map
        /// as they are installed, so anything left afterwards means the archive was incomplete.
        /// </summary>
        private void DownloadBatch(List<ManifestFile> updates, Dictionary<string, CacheEntry> cache)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            List<string> paths = new List<string>();
            // Lookups ignore case to match tar names against manifest paths; a path listed twice
            // in the manifest makes Add throw here.
            Dictionary<string, ManifestFile> expected = new Dictionary<string, ManifestFile>(StringComparer.OrdinalIgnoreCase);
            foreach (ManifestFile file in updates)
            {
                paths.Add(file.path);
                expected.Add(file.path, file);
            }

            byte[] body = Encoding.UTF8.GetBytes(serializer.Serialize(new { paths = paths }));
            HttpWebRequest request = CreateRequest("/batch", "POST");
            request.ContentType = "application/json";
            // The exact body length is set before the request stream is opened.
            request.ContentLength = body.Length;
            using (Stream requestStream = request.GetRequestStream())
            {
                requestStream.Write(body, 0, body.Length);
            }

            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            {
                ExtractTar(stream, expected, cache);
            }
            if (expected.Count != 0)
            {
                throw new InvalidDataException("Сервер вернул неполный batch-архив.");
            }
        }

        /// <summary>
        /// Reads a tar stream as 512-byte headers, each followed by its data padded to a 512-byte
        /// boundary. Only the name and size fields are read; entries the worker did not ask for are
        /// skipped. An all-zero header ends the archive, and a stream that ends without one is
        /// treated as truncated.
        /// </summary>
        private void ExtractTar(Stream stream,
                                Dictionary<string, ManifestFile> expected,
                                Dictionary<string, CacheEntry> cache)
        {
            byte[] header = new byte[512];
            long completedBytes = 0;
            while (ReadBlock(stream, header))
            {
                if (IsEmptyBlock(header))
                {
                    return;
                }

                // Only the 100-byte name field is read, so each path must fit in it.
                string name = ReadTarString(header, 0, 100);
                long size = ReadTarOctal(header, 124, 12);
                // A .gz suffix on the entry name, not the manifest's gz field, decides
                // decompression; the suffix is removed before lookup, so data/a.pak.gz installs
                // data/a.pak.
                bool gzip = name.EndsWith(".gz", StringComparison.OrdinalIgnoreCase);
                string relativePath = gzip ? name.Substring(0, name.Length - 3) : name;
                ManifestFile file;
                if (!expected.TryGetValue(relativePath, out file))
                {
                    SkipExactly(stream, size);
                    SkipTarPadding(stream, size);
                    continue;
                }

                string destination = IsSelfUpdate(file)
                    ? Path.Combine(root, UpdaterExecutable + ".new")
                    : GetLocalPath(file.path);
                string temporary = CreateStagingPath(".part");
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                try
                {
                    // The limited stream exposes exactly this entry's bytes, so the decompressor
                    // or copy cannot read into the next header.
                    using (LimitedReadStream limited = new LimitedReadStream(stream, size))
                    using (FileStream output = new FileStream(temporary,
                        FileMode.Create,
                        FileAccess.Write,
                        FileShare.None))
                    {
                        if (gzip)
                        {
                            // leaveOpen keeps the limited stream usable for Drain after the
                            // decompressor is disposed.
                            using (GZipStream decompressed = new GZipStream(limited, CompressionMode.Decompress, true))
                            {
                                decompressed.CopyTo(output, BufferSize);
                            }
                        }
                        else
                        {
                            limited.CopyTo(output, BufferSize);
                        }
                        // Consumes any entry bytes the copy did not read, such as data after the
                        // end of the gzip member, so the stream sits at the padding.
                        limited.Drain();
                    }
                    VerifyFile(temporary, file);
                    ReplaceFile(temporary, destination);
                    UpdateCache(file, cache);
                    expected.Remove(relativePath);
                    // Progress counts manifest transfer sizes, not tar entry sizes, to match the
                    // maximum set in UpdateClient.
                    completedBytes += TransferSize(file);
                    SetProgressValue(completedBytes);
                }
                finally
                {
                    DeleteIfExists(temporary);
                    // Runs even on failure so the staging file never lingers.
                    SkipTarPadding(stream, size);
                }
            }
            throw new EndOfStreamException("Batch-архив был обрезан.");
        }

        /// <summary>
        /// Records the installed file's real size and write time with the already verified manifest
        /// hash, so the next FindUpdates trusts it without hashing. The self-update is skipped
        /// because its bytes sit in updater.exe.new, not at the manifest path.
        /// </summary>
        private void UpdateCache(ManifestFile file, Dictionary<string, CacheEntry> cache)
        {
            if (IsSelfUpdate(file))
            {
                return;
            }

            FileInfo info = new FileInfo(GetLocalPath(file.path));
            cache[file.path] = new CacheEntry
            {
                size = info.Length,
                modifiedUtcTicks = info.LastWriteTimeUtc.Ticks,
                sha256 = file.sha256
            };
        }

        private bool IsSelfUpdate(ManifestFile file)
        {
            // Only the exact top-level path matches, ignoring case; an updater.exe in a subfolder
            // is treated as an ordinary file.
            return string.Equals(file.path, UpdaterExecutable, StringComparison.OrdinalIgnoreCase);
        }

        private static bool ContainsSelfUpdate(List<ManifestFile> files)
        {
            foreach (ManifestFile file in files)
            {
                if (string.Equals(file.path, UpdaterExecutable, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        private HttpWebRequest CreateRequest(string path, string method)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ServerUrl + path);
            request.Method = method;
            // Twenty seconds for getting the response or request stream, sixty for each read or
            // write on it.
            request.Timeout = 20000;
            request.ReadWriteTimeout = 60000;
            request.UserAgent = "FFG-Updater/1.0";
            request.Headers[HttpRequestHeader.AcceptEncoding] = "gzip";
            return request;
        }

        /// <summary>
        /// Maps a manifest path to a full path under root. Rejects empty, rooted and any path
        /// containing two dots, even inside a name, then checks the resolved path still starts with
        /// root followed by a separator. The trailing separator matters: with root C:\Game,
        /// C:\Game2\x would otherwise pass the prefix test.
        /// </summary>
        private string GetLocalPath(string relativePath)
        {
            if (string.IsNullOrEmpty(relativePath) ||
                Path.IsPathRooted(relativePath) ||
                relativePath.IndexOf("..", StringComparison.Ordinal) >= 0)
            {
                throw new InvalidDataException("Недопустимый путь в манифесте: " + relativePath);
            }
            string rootPath = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Manifest paths use forward slashes and are converted to the platform separator here.
            string fullPath = Path.GetFullPath(Path.Combine(root, relativePath.Replace('/', Path.DirectorySeparatorChar)));
            if (!fullPath.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Путь выходит за пределы папки игры: " + relativePath);
            }
            return fullPath;
        }

        /// <summary>
        /// Escapes each segment but keeps the slashes, so data/my file.pak becomes
        /// data/my%20file.pak.
        /// </summary>
        private static string EncodePath(string path)
        {
            string[] parts = path.Split('/');
            for (int i = 0; i < parts.Length; i++)
            {
                parts[i] = Uri.EscapeDataString(parts[i]);
            }
            return string.Join("/", parts);
        }

        private static void ValidateManifestFile(ManifestFile file)
        {
            // Negative sizes and missing hashes are rejected; a size of zero is allowed.
            if (file == null || string.IsNullOrEmpty(file.path) || file.size < 0 || string.IsNullOrEmpty(file.sha256))
            {
                throw new InvalidDataException("Манифест содержит некорректную запись файла.");
            }
        }

        private static long GetTransferSize(List<ManifestFile> files)
        {
            long total = 0;
            foreach (ManifestFile file in files)
            {
                total += TransferSize(file);
            }
            // Floored at 1 so a set of empty files still gives the progress bar a positive
            // maximum.
            return Math.Max(total, 1);
        }

        /// <summary>
        /// A positive gz value is the compressed size on the wire; zero means the file is sent as
        /// is.
        /// </summary>
        private static long TransferSize(ManifestFile file)
        {
            return file.gz > 0 ? file.gz : file.size;
        }

        private static void VerifyFile(string path, ManifestFile expected)
        {
            FileInfo info = new FileInfo(path);
            // The size check runs first so a wrong-length file is rejected without hashing.
            if (info.Length != expected.size ||
                !string.Equals(CalculateSha256(path), expected.sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Контрольная сумма не совпала: " + expected.path);
            }
        }

        private static string CalculateSha256(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                byte[] hash = sha.ComputeHash(stream);
                // Produces 64 lowercase hex characters; comparisons elsewhere ignore case, so
                // uppercase manifest hashes also match.
                StringBuilder builder = new StringBuilder(hash.Length * 2);
                foreach (byte value in hash)
                {
                    builder.Append(value.ToString("x2"));
                }
                return builder.ToString();
            }
        }

        private static void ReplaceFile(string temporary, string destination)
        {
            // The staging folder and temporary files live under root, so the move stays on one
            // volume; without the copy-allowed flag a cross-volume move would fail.
            if (!MoveFileEx(temporary, destination, MoveFileReplaceExisting | MoveFileWriteThrough))
            {
                // The Win32 error code is read straight after the failed call, as SetLastError on
                // the import requires.
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Не удалось заменить файл: " + destination);
            }
        }

        private string CreateStagingPath(string extension)
        {
            string staging = Path.Combine(root, ".update");
            Directory.CreateDirectory(staging);
            // The hidden attribute is cosmetic, so failing to set it is ignored.
            try { File.SetAttributes(staging, FileAttributes.Hidden); } catch { }
            return Path.Combine(staging, Guid.NewGuid().ToString("N") + extension);
        }

        /// <summary>
        /// Loads the hash cache, falling back to an empty one when the file is missing, unreadable
        /// or malformed, which only costs rehashing.
        /// </summary>
        private Dictionary<string, CacheEntry> LoadCache()
        {
            string path = Path.Combine(root, CacheFileName);
            try
            {
                if (!File.Exists(path))
                {
                    return new Dictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);
                }
                JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
                Dictionary<string, CacheEntry> cache = serializer.Deserialize<Dictionary<string, CacheEntry>>(File.ReadAllText(path, Encoding.UTF8));
                // Copying into a new dictionary restores case-insensitive keys, which the
                // deserialized dictionary does not have.
                return cache == null ? new Dictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase)
                                    : new Dictionary<string, CacheEntry>(cache, StringComparer.OrdinalIgnoreCase);
            }
            catch
            {
                return new Dictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);
            }
        }

        private void SaveCache(Dictionary<string, CacheEntry> cache)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            WriteTextAtomically(Path.Combine(root, CacheFileName), serializer.Serialize(cache));
        }

        private void SaveVersion(string version)
        {
            WriteTextAtomically(Path.Combine(root, StateFileName), version);
        }

        private string ReadVersion()
        {
            try
            {
                // Trimmed so a trailing newline does not end up inside the quoted ETag; any read
                // failure returns empty, which turns off the conditional request.
                return File.ReadAllText(Path.Combine(root, StateFileName), Encoding.UTF8).Trim();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Writes to a .tmp file beside the target and then replaces it, so a crash leaves either
        /// the old or the new contents; the text is UTF-8 without a byte order mark.
        /// </summary>
        private static void WriteTextAtomically(string path, string contents)
        {
            string temporary = path + ".tmp";
            File.WriteAllText(temporary, contents, new UTF8Encoding(false));
            ReplaceFile(temporary, path);
        }

        private static HttpStatusCode? GetStatusCode(WebException exception)
        {
            HttpWebResponse response = exception.Response as HttpWebResponse;
            // Null when the failure had no HTTP response, e.g. a timeout or refused connection, so
            // status filters comparing against 404 or 304 do not match.
            return response == null ? (HttpStatusCode?)null : response.StatusCode;
        }

        /// <summary>
        /// Fills the whole buffer or throws. Returns false only when the stream ends before the
        /// first byte, meaning a clean end between entries.
        /// </summary>
        private static bool ReadBlock(Stream stream, byte[] buffer)
        {
            int offset = 0;
            while (offset < buffer.Length)
            {
                int count = stream.Read(buffer, offset, buffer.Length - offset);
                if (count == 0)
                {
                    if (offset == 0)
                    {
                        return false;
                    }
                    throw new EndOfStreamException("Batch-архив был обрезан.");
                }
                offset += count;
            }
            return true;
        }

        private static bool IsEmptyBlock(byte[] buffer)
        {
            foreach (byte value in buffer)
            {
                if (value != 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Stops at the first NUL or the end of the field, whichever comes first.
        /// </summary>
        private static string ReadTarString(byte[] buffer, int offset, int length)
        {
            int end = offset;
            while (end < offset + length && buffer[end] != 0)
            {
                end++;
            }
            return Encoding.UTF8.GetString(buffer, offset, end - offset);
        }

        /// <summary>
        /// Accumulates only octal digits and ignores other bytes such as padding NULs or spaces;
        /// e.g. the field 00000001750 gives 1*512 + 7*64 + 5*8 = 1000.
        /// </summary>
        private static long ReadTarOctal(byte[] buffer, int offset, int length)
        {
            long result = 0;
            for (int i = offset; i < offset + length; i++)
            {
                byte value = buffer[i];
                if (value >= '0' && value <= '7')
                {
                    result = result * 8 + (value - '0');
                }
            }
            return result;
        }

        private static void SkipTarPadding(Stream stream, long size)
        {
            // Rounds the data up to a whole block: a 1000-byte entry has 24 padding bytes, a
            // 1024-byte entry none.
            long padding = (512 - size % 512) % 512;
            if (padding != 0)
            {
                SkipExactly(stream, padding);
            }
        }

        private static void SkipExactly(Stream stream, long bytes)
        {
            byte[] buffer = new byte[4096];
            while (bytes > 0)
            {
                // Reads at most the remaining count, so no byte after the skipped range is
                // consumed.
                int count = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, bytes));
                if (count == 0)
                {
                    throw new EndOfStreamException("Batch-архив был обрезан.");
                }
                bytes -= count;
            }
        }

        private void SetStatus(string status)
        {
            // Each UI helper is called from the worker thread, drops the update once the window is
            // disposed, and otherwise posts it without waiting.
            if (IsDisposed)
            {
                return;
            }
            BeginInvoke(new Action(delegate { statusLabel.Text = status; }));
        }

        private void SetProgressMaximum(long maximum)
        {
            if (IsDisposed)
            {
                return;
            }
            BeginInvoke(new Action(delegate
            {
                progressBar.Style = ProgressBarStyle.Continuous;
                progressBar.Minimum = 0;
                // The count is clamped to the int range the ProgressBar accepts; both values are
                // clamped the same way, so the bar still fills at the end.
                progressBar.Maximum = maximum > int.MaxValue ? int.MaxValue : (int)maximum;
                progressBar.Value = 0;
            }));
        }

        private void SetProgressValue(long value)
        {
            if (IsDisposed)
            {
                return;
            }
            BeginInvoke(new Action(delegate
            {
                int safeValue = value > int.MaxValue ? int.MaxValue : (int)value;
                // Capped at the maximum because ProgressBar rejects a value above it.
                progressBar.Value = Math.Min(safeValue, progressBar.Maximum);
            }));
        }

        private void SetFinished(string status, bool canLaunch)
        {
            if (IsDisposed)
            {
                return;
            }
            BeginInvoke(new Action(delegate
            {
                statusLabel.Text = status;
                progressBar.Value = progressBar.Maximum;
                launchButton.Enabled = canLaunch;
            }));
        }

        private void ShowOfflinePrompt(WebException exception)
        {
            if (IsDisposed)
            {
                return;
            }
            BeginInvoke(new Action(delegate
            {
                progressBar.Style = ProgressBarStyle.Continuous;
                progressBar.Value = 0;
                statusLabel.Text = "Сервер обновлений недоступен.";
                // The message box runs on the UI thread and blocks it until answered; No leaves
                // the window open with the launch button enabled.
                DialogResult result = MessageBox.Show(
                    "Сервер обновлений недоступен. Запустить игру с текущими файлами?",
                    "Atom Fishing",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);
                if (result == DialogResult.Yes)
                {
                    LaunchGame();
                }
                else
                {
                    launchButton.Enabled = true;
                }
            }));
        }

        private void ShowUpdateFailure(Exception exception)
        {
            if (IsDisposed)
            {
                return;
            }
            BeginInvoke(new Action(delegate
            {
                progressBar.Style = ProgressBarStyle.Continuous;
                progressBar.Value = 0;
                statusLabel.Text = "Не удалось установить обновление.";
                // The text notes the game was not partly changed, and the error message is
                // appended for detail.
                MessageBox.Show("Не удалось установить обновление. Игра не была изменена частично.\n\n" + exception.Message,
                                "Atom Fishing",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
                launchButton.Enabled = true;
            }));
        }

        /// <summary>
        /// Can be called from either thread; from the worker it reposts itself to the UI thread.
        /// Closing the window after a successful start ends Application.Run in Main.
        /// </summary>
        private void LaunchGame()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(LaunchGame));
                return;
            }

            string executable = Path.Combine(root, GameExecutable);
            // With no game executable the window stays open so the message can be read.
            if (!File.Exists(executable))
            {
                MessageBox.Show("Не найден FFG.exe.",
                                "Atom Fishing",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
                return;
            }

            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = executable,
                    WorkingDirectory = root,
                    UseShellExecute = true
                });
                Close();
            }
            catch (Exception exception)
            {
                MessageBox.Show("Не удалось запустить игру.\n\n" + exception.Message,
                                "Atom Fishing",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
            }
        }
    }

    /// <summary>
    /// Shape of the server's manifest JSON; property names match the JSON keys as they are.
    /// </summary>
    private sealed class Manifest
    {
        public string version { get; set; }
        public string generated { get; set; }
        public ManifestFile[] files { get; set; }
    }

    /// <summary>
    /// One manifest entry: path relative to root with forward slashes, uncompressed size and
    /// SHA-256, compressed size in gz (zero when sent uncompressed), and keep to install a file
    /// only when it is missing.
    /// </summary>
    private sealed class ManifestFile
    {
        public string path { get; set; }
        public long size { get; set; }
        public string sha256 { get; set; }
        public long gz { get; set; }
        public bool keep { get; set; }
    }

    /// <summary>
    /// Cache record per manifest path: the file's size and last write time when it was hashed, and
    /// the hash itself.
    /// </summary>
    private sealed class CacheEntry
    {
        public long size { get; set; }
        public long modifiedUtcTicks { get; set; }
        public string sha256 { get; set; }
    }

    /// <summary>
    /// Read-only window over the next given number of bytes of another stream. Disposing it leaves
    /// the source open, and reaching the source's end before the window is used up is reported as a
    /// truncated archive.
    /// </summary>
    private sealed class LimitedReadStream : Stream
    {
        private readonly Stream source;
        private long remaining;

        public LimitedReadStream(Stream source, long length)
        {
            this.source = source;
            remaining = length;
        }

        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return false; } }
        /// <summary>
        /// Reports the bytes still unread rather than the original length.
        /// </summary>
        public override long Length { get { return remaining; } }
        public override long Position
        {
            get { return 0; }
            set { throw new NotSupportedException(); }
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (remaining == 0)
            {
                return 0;
            }
            // Never asks the source for more than what is left, so reads stop exactly at the entry
            // boundary.
            int read = source.Read(buffer, offset, (int)Math.Min(count, remaining));
            if (read == 0)
            {
                throw new EndOfStreamException("Batch-архив был обрезан.");
            }
            remaining -= read;
            return read;
        }

        /// <summary>
        /// Reads and discards whatever remains of the window, leaving the source positioned right
        /// after it.
        /// </summary>
        public void Drain()
        {
            byte[] buffer = new byte[4096];
            while (remaining != 0)
            {
                Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
            }
        }
    }
}
