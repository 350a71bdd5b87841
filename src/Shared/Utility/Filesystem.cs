/*
 * Filesystem helpers that refuse to work through reparse points such as symlinks and junctions.
 * They copy, delete, version-select and zip files, logging errors instead of throwing in most
 * cases. IsLink is the shared check: CreateDirectory, CopyFiles, CopyAndVerifySize and the
 * recursive removal all consult it before touching a path. RemoveFolder and the public
 * RemoveFilesInFolder both delegate to a private recursive method that empties a tree bottom-up.
 * CreateTempZipFromPaths adds each requested file, or a directory's top-level files, to a new
 * archive in the temp folder.
 */
using System.IO.Compression;
using Shared.Debug;

namespace Shared.Utility;

public static class Filesystem
{
    public static bool IsLink(string path, bool checkParent = false)
    {
        var isLink = false;

        try
        {
            // Any IOException, including a missing path, leaves the result false; other exceptions
            // propagate.
            var attributes = File.GetAttributes(path);
            isLink = (attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint;
        }
        catch (IOException) /* do-nothing */
        {
        }

        if (!isLink & checkParent)
        {
            // Only the immediate parent directory is examined; grandparents are not.
            isLink = IsLink(new FileInfo(path).Directory.FullName); // note: no checkParent here
        }

        return isLink;
    }

    public static void RemoveLinkMaybe(string path)
    {
        try
        {
            // Tries the path first as a file and then as a non-recursive directory delete,
            // swallowing every failure.
            File.Delete(path);
        }
        catch
        {
        }

        try
        {
            Directory.Delete(path);
        }
        catch
        {
        }
    }

    public static void CreateDirectory(string path)
    {
        if (IsLink(path))
            RemoveLinkMaybe(path);
        if (File.Exists(path))
            File.Delete(path);

        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }

        // After creation the path must be a real directory; a link found there still throws
        // IOException.
        if (IsLink(path))
            throw new IOException("Error creating dir: destination exists and is a junction");
    }

    public static void CopyFiles(string sourceDir, string targetDir)
    {
        // Each recursion level re-checks its own target, so copying stops at any linked
        // subdirectory while its siblings continue.
        if (IsLink(targetDir))
        {
            Log.Dump("Error creating dir: destination exists and is a junction");
            return;
        }

        try
        {
            Directory.CreateDirectory(targetDir);
        }
        catch (Exception ex)
        {
            Log.Dump($"Error creating dir '{ex.Message}'");
            return;
        }

        foreach (var file in Directory.GetFiles(sourceDir))
            try
            {
                // Existing target files are overwritten; a failed file is logged and the loop
                // moves on.
                File.Copy(file, Path.Combine(targetDir, Path.GetFileName(file)), true);
            }
            catch (Exception ex)
            {
                Log.Dump($"Error copying file '{ex.Message}'");
            }

        foreach (var directory in Directory.GetDirectories(sourceDir))
        {
            var targetName = Path.GetFileName(directory);
            if (!string.IsNullOrEmpty(targetName))
                CopyFiles(directory, Path.Combine(targetDir, targetName));
        }
    }


    public static bool CopyAndVerifySize(string path, string newPath, long expectedSize)
    {
        // checkParent also rejects a destination whose containing directory is a link.
        if (IsLink(newPath, true))
        {
            Log.Warn($"Copy failure. Reason: destination dir/file is a junction");
            return false;
        }

        try
        {
            // There is no overwrite, so an existing destination file makes the copy fail and
            // return false.
            File.Copy(path, newPath);
        }
        catch (Exception exc)
        {
            Log.Warn($"Copy failure. Reason: '{exc.Message}.'");
            return false;
        }

        try
        {
            var fileInfo = new FileInfo(newPath);
            var hasCorrectSize = fileInfo.Length == expectedSize;
            // On a size mismatch the copied file is left in place; only the return value signals
            // failure.
            if (!hasCorrectSize)
            {
                Log.Warn($"Invalid file size of copied installer. Was '{expectedSize}' but got '{fileInfo.Length}'");
            }

            return hasCorrectSize;
        }
        catch (Exception exc)
        {
            Log.Warn($"File info failure. Reason: '{exc.Message}.'");
            return false;
        }
    }

    public static void RemoveFileIfExists(string path)
    {
        if (!File.Exists(path))
        {
            Log.Debug($"Could not locate file in '{path}'.");
            return;
        }

        try
        {
            File.Delete(path);
        }
        catch (Exception exc)
        {
            Log.Debug($"Could not remove file '{path}'. Reason: '{exc.Message}'.");
        }
    }

    public static bool RemoveFilesInFolder(string folderName)
    {
        try
        {
            var dirInfo = new DirectoryInfo(folderName);
            // Returns false when the directory is missing or anything throws, including
            // enumeration errors.
            return RemoveFilesInFolder(dirInfo);
        }
        catch (Exception exc)
        {
            Log.Debug(
                $"Could not remove target directory '{folderName}' with reason: '{exc.Message}'");
        }

        return false;
    }

    public static bool RemoveFolder(string folderName, bool logFileErrors = false)
    {
        var dirInfo = new DirectoryInfo(folderName);
        // Files and subfolders are removed first, then the directory itself. Either step failing
        // makes the result false, and Delete still runs after a partial emptying.
        var success = RemoveFilesInFolder(dirInfo, logFileErrors);
        try
        {
            dirInfo.Delete(true);
        }
        catch (Exception exc)
        {
            success = false;
            if (logFileErrors)
                Log.Debug(
                    $"Could not remove target directory '{dirInfo.Name}' with reason: '{exc.Message}'");
        }

        return success;
    }

    // return True if there is not error in the process, otherwise false;
    private static bool RemoveFilesInFolder(DirectoryInfo dirInfo, bool logFileErrors = false)
    {
        if (!dirInfo.Exists)
        {
            return false;
        }

        // if the directory is a link, don't remove files.
        if (IsLink(dirInfo.FullName))
        {
            // A linked directory is left untouched and counts as success, so removal never follows
            // a link into its target.
            return true;
        }

        var success = true;

        foreach (var file in dirInfo.GetFiles())
            try
            {
                file.Delete();
            }
            catch (Exception exc)
            {
                success = false;
                if (logFileErrors)
                    Log.Debug("Could not remove file " + file.Name + " with reason " + exc.Message);
            }


        foreach (var subDirInfo in dirInfo.GetDirectories())
        {
            // The recursive call comes before && so it always runs. Written the other way round,
            // one earlier failure would skip emptying every later subfolder.
            success = RemoveFilesInFolder(subDirInfo, false) && success; // Remove files and subdirectories first
            try
            {
                subDirInfo.Delete(); // Just delete the folder itself
            }
            catch (Exception exc)
            {
                success = false;
                if (logFileErrors)
                    Log.Debug(
                        "Could not remove directory " + subDirInfo.Name + " with reason " + exc.Message);
            }
        }

        return success;
    }

    public static DirectoryInfo? GetMaxVersionInDirs(IEnumerable<DirectoryInfo> directories)
    {
        System.Version? maxVersion = null;
        DirectoryInfo? maxDir = null;
        foreach (var directory in directories)
        {
            // A null maxVersion compares lower than any parsed version, so the first valid name
            // seeds the maximum. Names must parse as System.Version: from "1.2", "1.10" and "beta"
            // the result is "1.10". A lone "1" is skipped, ties keep the first, and no match
            // returns null.
            if (System.Version.TryParse(directory.Name, out var version) && version > maxVersion)
            {
                maxVersion = version;
                maxDir = directory;
            }
        }

        return maxDir;
    }

    public static string CreateTempDirectory()
    {
        // GetTempPath ends with a directory separator, so plain concatenation yields a unique
        // GUID-named folder inside it.
        var tempPath = Path.GetTempPath() + $"evsatix_{Guid.NewGuid()}";
        return Directory.CreateDirectory(tempPath).FullName;
    }

    public static string CreateTempZipFromPaths(IEnumerable<(string path, string archivedPath)> paths)
    {
        var archiveFilename = Path.GetTempPath() + $"evsatix_logs_{Guid.NewGuid()}.zip";
        using FileStream archiveStream = new(archiveFilename, FileMode.Create);

        // The using declarations dispose the archive and stream when the method exits, which
        // finishes writing the zip before the caller gets the path.
        using var archive = new ZipArchive(archiveStream, ZipArchiveMode.Create);
        foreach (var (path, archivedPath) in paths)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    AddDirectoryToZip(archive, path, archivedPath);
                }
                else if (File.Exists(path))
                {
                    // A single file is also stored under archivedPath as a folder label, not
                    // renamed to it.
                    AddFileToZip(archive, path, archivedPath);
                }
                else
                {
                    Log.Info($"{path} does not exist and will not be included in log archive");
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                Log.Error($"Failed to zip: {path}. {ex.Message}");
            }
        }

        return archiveFilename;
    }

    private static void AddDirectoryToZip(ZipArchive archive, string directory, string label)
    {
        // Only the directory's top-level files are added, each as archivedPath/filename;
        // subdirectories are not walked.
        var files = Directory.GetFiles(directory);
        foreach (var file in files)
        {
            AddFileToZip(archive, file, label);
        }
    }

    private static void AddFileToZip(ZipArchive archive, string file, string label)
    {
        try
        {
            var filename = Path.GetFileName(file);
            var entry = archive.CreateEntry(label + "/" + filename);

            entry.LastWriteTime = File.GetLastWriteTime(file);
            // The upper 16 bits of the external attributes carry Unix permission bits, given here
            // in octal.
            entry.ExternalAttributes |= (Convert.ToInt32("664", 8) << 16); // rw-rw-r--
            using FileStream fs = new(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using Stream entryStream = entry.Open();
            // Opening with FileShare.ReadWrite lets a file that another process still has open for
            // writing be copied.
            fs.CopyTo(entryStream);
        }
        catch (Exception ex)
        {
            Log.Warn("Failed to add '" + file + "' to log archive: " + ex.Message);
        }
    }
}
