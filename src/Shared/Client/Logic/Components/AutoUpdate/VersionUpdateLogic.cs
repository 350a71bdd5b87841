/*
 * Base class that turns a download URL into an installed update. TriggerVersionUpdate reports
 * Downloading and starts the FileDownloader, whose completion and error events come back to the
 * two handlers. On completion the installer is verified and prepared through OnDownloadComplete,
 * then recorded as pending in the settings. After that it is either offered to the listener with a
 * start action or, for a forced update, started at once. Subclasses supply StartUpdating and may
 * override the three hooks.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;
using System;
using System.IO;

namespace Shared.Client.Logic.Components.AutoUpdate
{
    public abstract class VersionUpdateLogic : IVersionUpdateLogic
    {
        public event UpdateStateChangedDelegate UpdateStateChanged;
        protected readonly ISettingsManager SettingsManager;
        private readonly FileDownloader _fileDownloader;
        protected readonly string InstallerDownloadTempPath;

        protected VersionUpdateLogic(ISettingsManager settingsManager, string installerDownloadTempPath)
            : this(settingsManager, installerDownloadTempPath, new FileDownloader(installerDownloadTempPath))
        {
        }

        /// <summary>
        /// The handlers are subscribed here and run on whatever thread the downloader raises its
        /// events from, which for the base FileDownloader is a thread-pool thread.
        /// </summary>
        protected VersionUpdateLogic(ISettingsManager settingsManager, string installerDownloadTempPath, FileDownloader fileDownloader)
        {
            InstallerDownloadTempPath = installerDownloadTempPath;
            SettingsManager = settingsManager;
            _fileDownloader = fileDownloader;
            _fileDownloader.OnDownloadCompleted += HandleOnDownloadCompleted;
            _fileDownloader.OnDownloadErrored += HandleOnDownloadError;
        }

        /// <summary>
        /// The hook's return value is ignored, and true is returned even when the downloader drops
        /// the request because a download is already running.
        /// </summary>
        public bool TriggerVersionUpdate(string url, bool forceUpdate)
        {
            OnTriggerUpdate(url);
            UpdateStateChanged?.Invoke(new UpdateClientResult(UpdateClientState.Downloading));
            _fileDownloader.Download(url, forceUpdate);
            return true;
        }

        private void HandleOnDownloadCompleted(string filePath, bool forceUpdate, bool cachedFile)
        {
            // If the file is cached, due to being already downloaded, we need to update the path to point in the right location
            string fullFilePath = cachedFile ? Path.Combine(InstallerDownloadTempPath, Path.GetFileName(filePath)) : filePath;

            // A rejected installer is deleted and reported as Error, and the pending flag is left
            // untouched.
            if (!VerifyInstaller(fullFilePath))
            {
                Log.Warn("Installer was downloaded but not verified");

                try
                {
                    File.Delete(fullFilePath);
                }
                catch (DirectoryNotFoundException)
                {
                    // Intentionally no-op, a missing directory is fine
                }

                UpdateStateChanged?.Invoke(new UpdateClientResult(UpdateClientState.Error));
                return;
            }

            Log.Info($"Package download finished to '{fullFilePath}'");

            try
            {
                OnDownloadComplete(fullFilePath);
            }
            catch (Exception e)
            {
                Log.Error($"Downloaded installer '{fullFilePath}' could not be prepared: {e.Message}");
                UpdateStateChanged?.Invoke(new UpdateClientResult(UpdateClientState.Error));
                return;
            }

            // Set only after verification and preparation both succeed, so HasPendingVersionUpdate
            // never reports a package that failed either step.
            SettingsManager.HasPendingVersionUpdate = true;

            // Without forcing, the listener receives a Complete result holding StartUpdating and
            // decides when to run it; with forcing, it runs now and only a failure is reported.
            if (!forceUpdate)
            {
                UpdateStateChanged?.Invoke(new UpdateClientResult(StartUpdating, null));
                return;
            }

            if (!StartUpdating(out var message))
            {
                // Falls back to a generic text when StartUpdating leaves the message null.
                Log.Error(message?.Message ?? "Automatic software upgrade failed.");
                UpdateStateChanged?.Invoke(new UpdateClientResult(UpdateClientState.Error));
            }
        }

        protected virtual bool OnTriggerUpdate(string url)
        {
            return true;
        }

        protected virtual void OnDownloadComplete(string filePath)
        {
            //NOTE: empty
        }

        protected virtual bool VerifyInstaller(string filePath)
        {
            return true;
        }

        /// <summary>
        /// The downloader has already logged the exception, so only the Error state is sent.
        /// </summary>
        private void HandleOnDownloadError(Exception exception)
        {
            UpdateStateChanged?.Invoke(new UpdateClientResult(UpdateClientState.Error));
        }

        public bool HasPendingVersionUpdate()
        {
            return SettingsManager.HasPendingVersionUpdate;
        }

        public abstract bool StartUpdating(out ErrorMessage errorMessage);
    }
}
