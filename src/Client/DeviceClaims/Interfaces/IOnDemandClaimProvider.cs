using System;
using System.Collections.Generic;

namespace Shared.Client.DeviceClaims.Interfaces
{
    /// <summary>
    /// Probes of files, processes, services and registry that the controller asks for as
    /// on-demand claims. Each result is sent as the claim's value.
    /// </summary>
    public interface IOnDemandClaimProvider
    {
        bool FileExists(string path);
        long FileSize(string path);
        DateTime FileCreated(string path);
        DateTime FileUpdated(string path);
        string FileVersion(string path);
        string FileSHA512(string path);
        bool ProcessRunning(string name);
        List<string> ProcessList();
        bool ServiceRunning(string name);
        List<string> ServiceList();
        bool RegExists(string path);
        string RegQuery(string path);
    }
}
