/*
 * Launches a downloaded installer as the update step. Triggering an update only makes sure the
 * temp download directory exists. When the download finishes, its path is stored; on non-Windows
 * hosts the owner-execute bit is added first. StartUpdating then runs that stored path. A
 * successful start clears the pending-update flag in the settings, and a failed start is logged
 * and returned as an ErrorMessage together with false.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.AutoUpdate
{
    public class InstallerVersionUpdateLogic : VersionUpdateLogic
    {
        private string _installerPath;

        public InstallerVersionUpdateLogic(ISettingsManager settingsManager, string installerDownloadTempPath)
            : base(settingsManager, installerDownloadTempPath)
        {
        }

        protected override bool OnTriggerUpdate(string url)
        {
            Directory.CreateDirectory(InstallerDownloadTempPath);
            return true;
        }

        protected override void OnDownloadComplete(string filePath)
        {
            if (!System.OperatingSystem.IsWindows())
            {
                // Keeps the existing mode bits and adds only user-execute, so the file can be
                // started directly; for example, 0644 becomes 0744.
                File.SetUnixFileMode(filePath, File.GetUnixFileMode(filePath) | UnixFileMode.UserExecute);
            }

            _installerPath = filePath;
        }

        public override bool StartUpdating(out ErrorMessage errorMessage)
        {
            errorMessage = null;
            try
            {
                Log.Info($"Starting installer '{_installerPath}'");
                Process.Start(new ProcessStartInfo(_installerPath) { UseShellExecute = false })!.Dispose();
                SettingsManager.HasPendingVersionUpdate = false;
                return true;
            }
            catch (Exception e) when (e is Win32Exception or InvalidOperationException or ArgumentNullException)
            {
                Log.Error($"Installer '{_installerPath}' could not be started: {e.Message}");
                errorMessage = new ErrorMessage($"The update could not be started: {e.Message}");
                return false;
            }
        }
    }
}
