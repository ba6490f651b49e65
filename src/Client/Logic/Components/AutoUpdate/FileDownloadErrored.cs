/*
 * Callback signature handing a listener the exception raised during a download.
 */
using System;

namespace Shared.Client.Logic.Components.AutoUpdate
{
    public delegate void FileDownloadErrored(Exception exception);
}
