/*
 * Keeps device scripts in the configured scripts folder in step with the checksums the server
 * sends, and runs them. CheckScripts hashes each local copy, holds a read-sharing stream open on
 * every copy that matches, and records the expected SHA-256 of every script that must be
 * downloaded. SaveScriptsAsync accepts only downloads whose name and hash were recorded there,
 * writes them, then re-reads each one through another held stream. RunDeviceScriptAsync starts a
 * script, using a handler chosen by extension when one is registered. CleanUp closes every held
 * stream.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Debug;
using Shared.Utility;

namespace Shared.Client.DeviceClaims.Implementations;

public class DeviceScriptHandler : IDeviceScriptHandler
{
    private readonly ISettingsManager _settingsManager;
    /// <summary>
    /// Keyed by each handler's Extension as written. Lookups use the lowercased extension including
    /// its dot, so keys such as ".sh" must be lowercase to be found.
    /// </summary>
    private readonly Dictionary<string, ScriptExtensionHandler> _extensionHandlers;

    /// <summary>
    /// Streams opened with FileShare.Read stay open here until CleanUp, so in the meantime other
    /// processes can read the scripts but cannot write or delete them.
    /// </summary>
    private readonly List<FileStream> _lockedFiles = new();
    /// <summary>
    /// Filled by CheckScripts and read by the continuation in SaveScriptsAsync; a downloaded script
    /// whose name is missing here is rejected.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _expectedChecksums = new();

    public DeviceScriptHandler(ISettingsManager settingsManager,
        List<ScriptExtensionHandler> extensionHandlers = null)
    {
        _settingsManager = settingsManager;
        _extensionHandlers = new Dictionary<string, ScriptExtensionHandler>();
        // A null handler list gives no handlers; two handlers with the same extension make
        // Dictionary.Add throw ArgumentException.
        foreach (var item in extensionHandlers ?? [])
        {
            _extensionHandlers.Add(item.Extension, item);
        }
    }

    /// <summary>
    /// The return value maps name to path for scripts that must be downloaded; scriptsAlreadyExist
    /// maps name to path for those whose local copy already matches. A name that appears twice
    /// makes Add throw.
    /// </summary>
    public Dictionary<string, string> CheckScripts(List<DeviceScriptChecksumContract> scriptChecksums,
        out Dictionary<string, string> scriptsAlreadyExist)
    {
        var results = new Dictionary<string, string>();
        scriptsAlreadyExist = new Dictionary<string, string>();
        foreach (var scriptChecksum in scriptChecksums)
        {
            if (!TryGetScriptPath(scriptChecksum.Filename, out var newFilePath))
            {
                Log.Warn($"Device script '{scriptChecksum.Name}' has an invalid file name '{scriptChecksum.Filename}'. Skipping it.");
                continue;
            }

            if (File.Exists(newFilePath))
            {
                // The stream is opened before hashing and kept open on success, so the bytes that
                // were verified are the ones later run.
                var fs = new FileStream(newFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                _lockedFiles.Add(fs);
                if (CalculateHashAndCompare(fs, scriptChecksum.ChecksumSha256))
                {
                    scriptsAlreadyExist.Add(scriptChecksum.Name, newFilePath);
                    continue;
                }

                Log.Warn($"Checksum of local file '{scriptChecksum.Filename}' is invalid - trigger re-download");
                // On a mismatch the lock is dropped and the script falls through, to be recorded
                // for re-download.
                _lockedFiles.Remove(fs);
                fs.Close();
            }

            _expectedChecksums[scriptChecksum.Name] = scriptChecksum.ChecksumSha256;
            results.Add(scriptChecksum.Name, newFilePath);
        }

        return results;

        // Parses the expected checksum two hex characters at a time: for example "0aff" gives
        // bytes 0x0A and 0xFF. It compares them with the hash of the stream read from its current
        // position; an odd-length string makes Substring throw.
        static bool CalculateHashAndCompare(FileStream fileStream, string scriptChecksum)
        {
            using var sha256 = SHA256.Create();
            var expectedChecksum = Enumerable.Range(0, scriptChecksum.Length)
                .Where(x => x % 2 == 0)
                .Select(x => Convert.ToByte(scriptChecksum.Substring(x, 2), 16))
                .ToArray();
            return sha256.ComputeHash(fileStream).SequenceEqual(expectedChecksum);
        }
    }

    /// <summary>
    /// The continuation runs once the download task finishes, whatever its outcome. If the download
    /// faulted, task.Result throws an AggregateException, which neither catch handles, so the
    /// returned task faults.
    /// </summary>
    public Task SaveScriptsAsync(Task<List<DeviceScriptFileContract>> downloadTask)
    {
        return downloadTask
            .ContinueWith(task =>
            {
                try
                {
                    foreach (var item in task.Result ?? [])
                    {
                        if (!TryGetScriptPath(item.Filename, out var scriptPath))
                        {
                            Log.Warn($"Device script '{item.Name}' has an invalid file name '{item.Filename}'. Skipping it.");
                            continue;
                        }
                        // A name that CheckScripts never recorded, or bytes whose SHA-256 differs
                        // from the recorded one, leaves no file at that path.
                        if (!_expectedChecksums.TryGetValue(item.Name, out var checksum) || !MatchesChecksum(item.File, checksum))
                        {
                            Log.Warn($"Device script '{item.Name}' does not match its checksum. Skipping it.");
                            File.Delete(scriptPath);
                            continue;
                        }
                        Log.Info($"Saving device script '{item.Name}' to '{scriptPath}'.");
                        // The scripts folder is created on demand before the write.
                        Filesystem.CreateDirectory(_settingsManager.ScriptsPath);
                        File.WriteAllBytes(scriptPath, item.File);
                        SetFilePermissions(scriptPath);

                        //save server's Scripts instead of files on the disk if they tampered
                        var fs = new FileStream(scriptPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                        _lockedFiles.Add(fs);
                        // On a match this stream stays open, so the file remains read-only to
                        // others until CleanUp. Any difference in length or bytes means the disk
                        // copy is not what was written, and the file is deleted.
                        if (fs.Length == item.File.Length)
                        {
                            var readFile = new byte[fs.Length];
                            fs.Read(readFile, 0, (int)fs.Length);
                            if (readFile.SequenceEqual(item.File))
                            {
                                continue;
                            }
                        }
                        Log.Warn($"Device script '{item.Name}' is tampered before execution. Skipping it.");
                        fs.Dispose();
                        _lockedFiles.Remove(fs);
                        File.Delete(scriptPath);
                    }
                }
                catch (IOException e)
                {
                    // Both catches log and rethrow, so the returned task faults; IOException comes
                    // first only because it is also a SystemException.
                    Log.Warn("Error during saving scripts. " + e.Message);
                    throw;
                }
                catch(SystemException e)
                {
                    Log.Warn("Error during saving scripts. " + e.Message);
                    throw;
                }
            }, TaskScheduler.Default);
    }

    /// <summary>
    /// Adds the owner's execute bit on non-Windows systems so the script can be started directly.
    /// </summary>
    protected virtual void SetFilePermissions(string filePath)
    {
        if (!System.OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(filePath, File.GetUnixFileMode(filePath) | UnixFileMode.UserExecute);
        }
    }

    /// <summary>
    /// Convert.ToHexString yields uppercase hex, so the comparison ignores case; null content is
    /// hashed as an empty array.
    /// </summary>
    private static bool MatchesChecksum(byte[] content, string checksum)
    {
        return string.Equals(Convert.ToHexString(SHA256.HashData(content ?? [])), checksum, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Accepts only names that resolve strictly inside the scripts folder. "sub/a.sh" passes, while
    /// "", "..", "../a.sh" and an absolute path outside the folder are rejected. An empty
    /// ScriptsPath means the current directory.
    /// </summary>
    private bool TryGetScriptPath(string filename, out string scriptPath)
    {
        scriptPath = Path.Combine(_settingsManager.ScriptsPath ?? "", filename);
        var basePath = Path.GetFullPath(string.IsNullOrEmpty(_settingsManager.ScriptsPath) ? "." : _settingsManager.ScriptsPath);
        var relativePath = Path.GetRelativePath(basePath, Path.GetFullPath(scriptPath));
        return relativePath != "." &&
               relativePath != ".." &&
               !relativePath.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) &&
               !relativePath.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal) &&
               !Path.IsPathRooted(relativePath);
    }

    /// <summary>
    /// LongRunning hints the scheduler to use a dedicated thread, because the process may run for
    /// up to the timeout.
    /// </summary>
    public Task<string> RunDeviceScriptAsync(Task<string> scriptDownloadTask, string args, int timeout)
    {
        return scriptDownloadTask.ContinueWith(
            _ =>
            {
                try
                {
                    // A failed download surfaces here as an AggregateException; the first catch
                    // handles it and the method returns null.
                    string scriptPath = scriptDownloadTask.Result;
                    if (!File.Exists(scriptPath))
                    {
                        Log.Warn($"Script file '{scriptPath}' doesn't exist.");

                        return null;
                    }

                    // Example: "Run.PS1" gives ".ps1". Without a registered handler,
                    // processStartInfo stays null and is passed on as null.
                    var extension = Path.GetExtension(scriptPath)?.ToLower();
                    ProcessStartInfo processStartInfo = null;
                    if (extension != null && _extensionHandlers.ContainsKey(extension))
                    {
                        var extensionHandler = _extensionHandlers[extension];
                        processStartInfo = extensionHandler.CreateProcessInfo(scriptPath, args);
                    }

                    return ProcessExecution.RunProcessAndGetOutput(scriptPath, args, processStartInfo, timeout);
                }
                catch (AggregateException exception)
                {
                    Log.Warn("Script download failed. Reason: " + exception.InnerException?.Message);
                }
                catch (Exception exception)
                {
                    Log.Error("Unexpected error while running device script. " + exception);
                }

                // null is returned for a missing file and for any error, so the value alone does
                // not tell these cases apart.
                return null;
            }, CancellationToken.None, TaskContinuationOptions.LongRunning, TaskScheduler.Default);
    }

    /// <summary>
    /// Once this has run, the scripts are no longer locked against changes by other processes.
    /// </summary>
    public void CleanUp()
    {
        foreach (var lockedFile in _lockedFiles)
        {
            // closing the handle to the file stream will release the file lock
            lockedFile.Dispose();
        }
        _lockedFiles.Clear();
    }
}
