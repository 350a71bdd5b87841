/*
 * Downloads an update package from a URL into a fixed directory, one download at a time, and
 * reports the result through two events. Download checks the busy flag, prepares the parent
 * directory and derives the file name, then hands off to DownloadFile, which runs
 * DownloadFileAsync on the thread pool. DownloadFileAsync first sends a HEAD request and compares
 * its ETag with the last successful download's ETag, so an unchanged file is not fetched again.
 * Otherwise it backs up any existing file, streams the body to disk and logs its SHA-256. On
 * failure it restores the backup and raises OnDownloadErrored. The busy flag and the cached ETag
 * are the only state kept between calls.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Threading;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Debug;
using Shared.Utility.Version;

namespace Shared.Client.Logic.Components.AutoUpdate
{
    public class FileDownloader
    {
        /// <summary>
        /// Static, so the buffer limit, timeout and User-Agent set in each constructor apply to
        /// every downloader in the process.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient();
        private readonly TimeSpan _timeout = TimeSpan.FromMinutes(15);
        private readonly string _downloadDestinationPath;
        /// <summary>
        /// Set by Download and cleared when DownloadFileAsync finishes or Download gives up early;
        /// while it is true, further Download calls return without starting anything.
        /// </summary>
        private bool _downloading;
        /// <summary>
        /// When a subclass sets this, a failed download with no backup also removes the destination
        /// directory, which Directory.Delete with recursive false only does when it is empty.
        /// </summary>
        protected bool UsesTemporaryDirs;
        /// <summary>
        /// ETag of the last fully written download; it is null until one succeeds or after
        /// ClearCache, and then no HEAD check is made.
        /// </summary>
        private EntityTagHeaderValue _lastETag;

        public event FileDownloadCompleted OnDownloadCompleted;
        public event FileDownloadErrored OnDownloadErrored;

        public FileDownloader(string downloadDestinationPath)
        {
            _downloadDestinationPath = downloadDestinationPath;
            Client.MaxResponseContentBufferSize = 450000000;
            Client.Timeout = _timeout;
            // Removes every run of characters outside the 7-bit ASCII range from the version, so
            // it can go into the User-Agent product token.
            var version = ApplicationVersion.Current() == null ? "" : Regex.Replace(ApplicationVersion.Current()?.Version, "[^\\u0000-\\u007F]+", string.Empty);
            var productInfo = new ProductHeaderValue("EvsatixClient", version);
            Client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue(productInfo));
        }

        /// <summary>
        /// Hook that Download calls right after it creates the download's parent directory;
        /// subclasses may override it.
        /// </summary>
        public virtual void SetFolderPermission(string path)
        {
            // NOTE: empty on purpose
        }

        protected virtual void DownloadFile(string url, string filePath, bool forceUpdate)
        {
            // The task is not awaited, so results arrive only through the events, raised on a
            // thread-pool thread; DownloadFileAsync catches its own exceptions.
            Task.Run(() => DownloadFileAsync(url, filePath, forceUpdate));
        }

        protected virtual async Task DownloadFileAsync(string url, string filePath, bool forceUpdate)
        {
            if (filePath == null) return;

            string previousFilePath = null;

            try
            {
                // A matching ETag in the HEAD response means the server file is unchanged; a
                // mismatch or a missing ETag falls through to the full download below.
                if (_lastETag != null)
                {
                    Log.Info($"We already have a file with ETag: {_lastETag}. Downloading file headers only to compare tags.");

                    using (HttpResponseMessage head = await Client.SendAsync(new HttpRequestMessage(HttpMethod.Head, url)))
                    {
                        if (_lastETag.Equals(head.Headers.ETag))
                        {
                            Log.Info("File with same ETag already exists. Skip download but re-trigger update logic.");
                            _downloading = false;
                            // The third argument marks the file as cached, telling subscribers
                            // that no new bytes were written to filePath.
                            OnDownloadCompleted?.Invoke(filePath, forceUpdate, true);
                            return;
                        }
                    }
                }

                // FileMode.CreateNew below fails if the file exists, so the old copy is moved
                // aside first; File.Delete does nothing when there is no stale backup.
                if (System.IO.File.Exists(filePath))
                {
                    Log.Info("Same update file exists. Backing it up in case the new download fails.");
                    previousFilePath = filePath + "_backup";
                    System.IO.File.Delete(previousFilePath);
                    System.IO.File.Move(filePath, previousFilePath);
                }

                // ResponseHeadersRead returns once the headers arrive, so the body streams to disk
                // instead of being buffered in memory first.
                using (var response = await Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                {
                    if (!response.IsSuccessStatusCode)
                        throw new Exception($"Download failed with status code '{(int)response.StatusCode} {response.StatusCode}'.");

                    await using (var fs = new System.IO.FileStream(filePath, System.IO.FileMode.CreateNew))
                    {
                        // WithTimeout throws TimeoutException if the copy outlasts _timeout; the
                        // ETag is stored only after the copy completes, so a failed copy keeps the
                        // previous tag.
                        await response.Content.CopyToAsync(fs).WithTimeout(_timeout);
                        _lastETag = response.Headers.ETag;
                    }
                }

                string hash;
                // The file is reopened and hashed only for the log line. Example: the 32-byte
                // SHA-256 digest becomes 64 lowercase hex characters, with byte 0x0a written as
                // "0a".
                long size = new System.IO.FileInfo(filePath).Length;
                await using (var fs = new System.IO.FileStream(filePath, System.IO.FileMode.Open))
                await using (var bs = new System.IO.BufferedStream(fs))
                using (var sha256 = SHA256.Create())
                {
                    var hashArray = sha256.ComputeHash(bs);
                    var formatted = new StringBuilder(2 * hashArray.Length);
                    foreach (var b in hashArray)
                    {
                        formatted.AppendFormat("{0:x2}", b);
                    }
                    hash = formatted.ToString();
                }
                Log.Info($"Download completed, file is in '{filePath}'. filesize: {size} sha256: {hash}");
                // Subscribers run before the backup is deleted; an exception from a subscriber
                // lands in the catch below, which deletes the new file and restores the backup.
                OnDownloadCompleted?.Invoke(filePath, forceUpdate, false);
                if (previousFilePath != null)
                {
                    System.IO.File.Delete(previousFilePath);
                }
            }
            catch (Exception e)
            {
                _downloading = false;
                Log.Error($"Error during file download. {e}");

                try
                {
                    // Removes any partial file, then moves the backup back under its original name
                    // so the earlier package survives a failed download.
                    System.IO.File.Delete(filePath);
                    if (previousFilePath != null)
                    {
                        System.IO.File.Move(previousFilePath, filePath);
                    }
                    else if (UsesTemporaryDirs)
                    {
                        System.IO.Directory.Delete(_downloadDestinationPath, recursive: false);
                    }
                }
                catch (Exception exception)
                {
                    Log.Warn($"Failed to delete failed download in {filePath}. {exception.Message}");
                }

                OnDownloadErrored?.Invoke(e);
            }

            _downloading = false;
        }

        /// <summary>
        /// Builds the target path from the destination path plus the URL's file name and starts the
        /// background download; it returns before any bytes arrive.
        /// </summary>
        public void Download(string url, bool forceUpdate)
        {
            if (_downloading)
            {
                Log.Warn("New url is queued while download in progress.");
                return;
            }

            _downloading = true;

            string downloadDestinationPath = _downloadDestinationPath;
            // Only the parent of the destination path is created here, and SetFolderPermission
            // runs only when that directory was just created.
            System.IO.DirectoryInfo downloadDirectory = System.IO.Directory.GetParent(downloadDestinationPath);

            if (downloadDirectory == null)
            {
                Log.Error($"Failed to get parent directory for download path: {downloadDestinationPath}");
                _downloading = false;
                return;
            }

            if (!downloadDirectory.Exists)
            {
                downloadDirectory.Create();
                SetFolderPermission(downloadDirectory.FullName);
            }

            // Example: a URL whose path is /files/setup.msi yields setup.msi, while a path ending
            // in a slash yields an empty name and the call stops with an error log.
            string path = new Uri(url).LocalPath;
            string filename = System.IO.Path.GetFileName(path);

            if (string.IsNullOrWhiteSpace(filename))
            {
                Log.Error($"Download url doesn't contain a filename: '{url}'");
                _downloading = false;
                return;
            }

            downloadDestinationPath = System.IO.Path.Combine(downloadDestinationPath, filename);

            Log.Info($"Starting package download to '{downloadDestinationPath}' from '{url}'.");
            DownloadFile(url, downloadDestinationPath, forceUpdate);
        }

        /// <summary>
        /// Forgets the stored ETag, so the next download skips the HEAD comparison and fetches the
        /// file again.
        /// </summary>
        public void ClearCache()
        {
            _lastETag = null;
        }
    }
}
