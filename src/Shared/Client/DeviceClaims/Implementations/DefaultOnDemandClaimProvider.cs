/*
 * Answers file and process questions about the local machine for on-demand claims, first passing
 * each path through ResolvePath. ResolvePath expands a leading "~/" to the user profile and %NAME%
 * tokens to environment variables. Every file method builds its own FileInfo or stream from the
 * resolved path, so nothing is cached between calls. Service and registry members are virtual
 * defaults that report nothing, so platform subclasses can override them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;

namespace Shared.Client.DeviceClaims.Implementations
{
    public class DefaultOnDemandClaimProvider : IOnDemandClaimProvider
    {
        /// <summary>
        /// Regex callback that expands one matched %NAME% token; a name with no matching variable
        /// is left as written.
        /// </summary>
        private static string ResolveEnvironmentVariable(Match match)
        {
            return Environment.ExpandEnvironmentVariables(match.Value);
        }

        private string ResolvePath(string path)
        {
            // Example: "~/logs/a.txt" becomes the profile folder followed by "/logs/a.txt",
            // because path[1..] keeps the slash.
            if (path.StartsWith("~/", StringComparison.InvariantCulture) && path.Length >= 1)
            {
                path = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + path[1..];
            }

            // Tokens may contain only letters, digits, underscores and spaces, so "%TEMP%/x" is
            // expanded but "%A-B%" is not.
            var re = new Regex(@"(%[a-zA-Z0-9_ ]+%)");
            return re.Replace(path, ResolveEnvironmentVariable);
        }

        private FileInfo ResolvedFileInfo(string filePath)
        {
            var path = ResolvePath(filePath);
            return new FileInfo(path);
        }

        /// <summary>
        /// -1 marks a file that does not exist, so callers can tell it apart from an empty file of
        /// length 0.
        /// </summary>
        public long FileSize(string filePath)
        {
            var file = ResolvedFileInfo(filePath);
            if (file.Exists)
            {
                return file.Length;
            }

            return -1;
        }

        public bool FileExists(string filePath)
        {
            return ResolvedFileInfo(filePath).Exists;
        }

        public DateTime FileCreated(string filePath)
        {
            return ResolvedFileInfo(filePath).CreationTimeUtc;
        }

        public DateTime FileUpdated(string filePath)
        {
            return ResolvedFileInfo(filePath).LastWriteTimeUtc;
        }

        public string FileVersion(string filePath)
        {
            var resolvedFilePath = ResolvePath(filePath);
            var fileVersion = FileVersionInfo.GetVersionInfo(resolvedFilePath);
            var version = new Version(fileVersion.FileMajorPart, fileVersion.FileMinorPart, fileVersion.FileBuildPart,
                fileVersion.FilePrivatePart);
            return version.ToString();
        }

        /// <summary>
        /// Returns null when the file is missing; otherwise the hash is 128 lowercase hex
        /// characters, with BitConverter's dashes removed.
        /// </summary>
        public string FileSHA512(string filePath)
        {
            if (!FileExists(filePath))
            {
                return null;
            }

            using var sha512 = SHA512.Create();
            using var fs = File.OpenRead(ResolvePath(filePath));
            return BitConverter.ToString(sha512.ComputeHash(fs)).Replace("-", "").ToLower();
        }

        public virtual bool ProcessRunning(string processName)
        {
            return ProcessList().Contains(processName);
        }

        /// <summary>
        /// Reading ProcessName can throw for a process that has exited or cannot be accessed. Such
        /// entries become null and are filtered out, so one bad entry does not fail the whole list.
        /// </summary>
        public virtual ComparableList ProcessList()
        {
            return new ComparableList(Process.GetProcesses()
                .Select(p =>
                {
                    try
                    {
                        return p.ProcessName;
                    }
                    catch
                    {
                        return null;
                    }
                })
                .Where(p => p != null)
                .ToList());
        }

        #region Services

        public virtual bool ServiceRunning(string serviceName)
        {
            return false;
        }

        public virtual ComparableList ServiceList()
        {
            return new ComparableList(new List<string>());
        }

        #endregion

        #region REG

        public virtual bool RegExists(string path)
        {
            return false;
        }

        public virtual string RegQuery(string path)
        {
            return null;
        }

        #endregion
    }
}
