/*
 * Drives a client update from download to a ready-to-install state and reports progress through
 * UpdateStateChanged. TriggerVersionUpdate runs the OnTriggerUpdate hook, announces Downloading
 * and hands the URL to the FileDownloader, whose events call back into this class on the download
 * task's thread. VerifyInstaller checks each completed download: a rejected file is deleted and
 * Error is announced. An accepted file runs OnDownloadComplete, persists the pending-update flag
 * and announces Complete with StartUpdating attached. Subclasses supply StartUpdating and may
 * override the three hooks.
 */
using System;
using System.IO;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.AutoUpdate
{
    public abstract class VersionUpdateLogic : IVersionUpdateLogic
    {
        protected readonly ISettingsManager SettingsManager;
        private readonly FileDownloader _fileDownloader;
        protected readonly string InstallerDownloadTempPath;

        public event UpdateStateChangedDelegate UpdateStateChanged;

        protected VersionUpdateLogic(ISettingsManager settingsManager,
            string installerDownloadTempPath)
            : this(settingsManager, installerDownloadTempPath, new FileDownloader(installerDownloadTempPath))
        {
        }

        /// <summary>
        /// The handlers attached here stay subscribed for the lifetime of the downloader; nothing
        /// in this class detaches them.
        /// </summary>
        protected VersionUpdateLogic(ISettingsManager settingsManager,
            string installerDownloadTempPath, FileDownloader fileDownloader)
        {
            InstallerDownloadTempPath = installerDownloadTempPath;
            SettingsManager = settingsManager;
            _fileDownloader = fileDownloader;
            _fileDownloader.OnDownloadCompleted += HandleOnDownloadCompleted;
            _fileDownloader.OnDownloadErrored += HandleOnDownloadError;
        }

        /// <summary>
        /// Returns true whatever OnTriggerUpdate returns, even when the downloader drops the URL
        /// because a download is already running.
        /// </summary>
        public bool TriggerVersionUpdate(string url)
        {
            // Give possibility to extend class before update starts
            OnTriggerUpdate(url);

            UpdateStateChanged?.Invoke(new UpdateClientResult(UpdateClientState.Downloading));
            _fileDownloader.Download(url);

            return true;
        }

        private void HandleOnDownloadCompleted(string filePath)
        {
            // The default VerifyInstaller accepts every file, so without an override any completed
            // download counts as valid.
            if (!VerifyInstaller(filePath))
            {
                // Verification failed delete package if exists
                Debug.Log.Warn("Installer was downloaded but not verified");
                try
                {
                    File.Delete(filePath);
                }
                catch (DirectoryNotFoundException)
                {
                    // Ignore, some code deletes downloaded directory for security reasons
                }

                UpdateStateChanged?.Invoke(new UpdateClientResult(UpdateClientState.Error));
                return;
            }
            OnDownloadComplete(filePath);

            // Persisted before the event is raised, so HasPendingVersionUpdate already reads true
            // for listeners handling Complete.
            SettingsManager.HasPendingVersionUpdate = true;
            UpdateStateChanged?.Invoke(new UpdateClientResult(
                StartUpdating, null, false));
        }

        protected virtual bool OnTriggerUpdate(string url)
        {
            return true;
        }

        protected virtual void OnDownloadComplete(string filePath)
        {
        }

        protected virtual bool VerifyInstaller(string filePath)
        {
            return true;
        }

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
