/*
 * Callback signature handing a listener the path of a downloaded file.
 */
namespace Shared.Client.Logic.Components.AutoUpdate
{
    public delegate void FileDownloadCompleted(string filePath);
}
