/*
 * Downloads one file at a time over a shared HttpClient into a fixed destination folder, naming
 * the file after the last segment of the URL path. Download creates the folder if needed, sets a
 * busy flag and starts DownloadFileAsync on a background task. Completion or failure is reported
 * through the two events, raised on that task's thread, and the busy flag is cleared in both
 * cases. On failure the partial file is removed, and in temporary-directory mode the empty
 * destination folder is removed too.
 */
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.AutoUpdate
{
    public class FileDownloader
    {
        // Change max allowed size to 150MB
        private static readonly HttpClient Client = new HttpClient { MaxResponseContentBufferSize = 150000000 };

        private readonly string _downloadDestinationPath;
        private bool _downloading;

        /// <summary>
        /// When a subclass sets this, a failed download also deletes the destination folder.
        /// Directory.Delete with recursive set to false succeeds only if the folder is empty.
        /// </summary>
        protected bool UsesTemporaryDirs;

        public event FileDownloadCompleted OnDownloadCompleted;
        public event FileDownloadErrored OnDownloadErrored;

        public FileDownloader(string downloadDestinationPath)
        {
            _downloadDestinationPath = downloadDestinationPath;
        }

        public virtual void SetFolderPermission(string path)
        {
            //Not required
            //Make overridable to make it testable
        }

        /// <summary>
        /// The task is not awaited, so DownloadFileAsync handles its own exceptions and results
        /// arrive only through the events.
        /// </summary>
        protected virtual void DownloadFile(string url, string filePath)
        {
            Task.Run(() => DownloadFileAsync(url, filePath));
        }


        protected virtual async Task DownloadFileAsync(string url, string filePath)
        {
            try
            {

                // The old file is removed first because FileMode.CreateNew throws if the file
                // already exists.
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }

                HttpResponseMessage response = await Client.GetAsync(url);
                response.EnsureSuccessStatusCode();
                using (var fs = new FileStream(filePath, FileMode.CreateNew))
                {
                    await response.Content.CopyToAsync(fs);
                }

                Debug.Log.Info($"Download completed, file is in '{filePath}'");
                OnDownloadCompleted?.Invoke(filePath);
            }
            catch (System.Exception e)
            {
                _downloading = false;
                Debug.Log.Error($"Error during file download. {e.Message}");

                // Remove downloaded files
                // Always attempt to remove files
                try
                {
                    File.Delete(filePath);
                    if (UsesTemporaryDirs)
                    {
                        // We store installer in temporary dir, clean up
                        Directory.Delete(_downloadDestinationPath, false);
                    }
                }
                catch (System.Exception exception)
                {
                    Debug.Log.Warn($"Failed to delete failed download in {filePath}. {exception.Message}");
                }

                OnDownloadErrored?.Invoke(e);
            }
            _downloading = false;
        }

        public void Download(string url)
        {
            // A second URL that arrives while a download runs is dropped; nothing stores it for
            // later.
            if (_downloading)
            {
                Debug.Log.Warn("New url is queued while download in progress.");
                return;
            }
            _downloading = true;

            string downloadDestination = _downloadDestinationPath;
            
            var folderInfo = new DirectoryInfo(downloadDestination);
            if (!folderInfo.Exists)
            {
                folderInfo.Create();
                SetFolderPermission(folderInfo.FullName);
            }

            // Only the path part of the URL names the file: a LocalPath of "/pkg/setup.msi" gives
            // "setup.msi", and any query string is ignored.
            string urlPath = new System.Uri(url).LocalPath;

            downloadDestination = Path.Combine(downloadDestination, Path.GetFileName(urlPath));

            Debug.Log.Info($"Starting package download to '{downloadDestination}' from '{url}'.");
            DownloadFile(url, downloadDestination);
        }
    }
}
