/*
 * Answers every file, process, service and registry query with a fixed negative value, without
 * touching the system. Where DefaultOnDemandClaimProvider can return null, as for FileSHA512 of a
 * missing file or RegQuery, this class returns an empty string instead. FileSize returns the same
 * -1 for a file that is not found.
 */
using System;
using Shared.Base.Types;

namespace Shared.Client.DeviceClaims.Interfaces
{
    public class NullOnDemandClaimProvider : IOnDemandClaimProvider
    {
        /// <summary>
        /// DateTime.MinValue here means no known time.
        /// </summary>
        public DateTime FileCreated(string filePath)
        {
            return DateTime.MinValue;
        }

        public bool FileExists(string filePath)
        {
            return false;
        }

        public string FileSHA512(string filePath)
        {
            return string.Empty;
        }

        public long FileSize(string filePath)
        {
            return -1;
        }

        public DateTime FileUpdated(string filePath)
        {
            return DateTime.MinValue;
        }

        public string FileVersion(string filePath)
        {
            return string.Empty;
        }

        public ComparableList ProcessList()
        {
            return new ComparableList();
        }

        public bool ProcessRunning(string processName)
        {
            return false;
        }

        public bool RegExists(string path)
        {
            return false;
        }

        public string RegQuery(string path)
        {
            return string.Empty;

        }

        public ComparableList ServiceList()
        {
            return new ComparableList();
        }

        public bool ServiceRunning(string serviceName)
        {
            return false;
        }
    }
}
