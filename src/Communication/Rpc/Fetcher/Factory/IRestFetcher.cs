using System;

namespace Shared.Communication.Rpc.Fetcher.Factory {
    public interface IRestFetcher : IDisposable {
        /// <summary>
        /// Sends inData to the "method:path" location with the header objects' properties as
        /// headers and returns the parsed response.
        /// </summary>
        TReturnType Fetch<TReturnType, TParameterType>(string location, TParameterType inData, object[] headers,
            int extraTimeout = 0) where TReturnType : new();
    }
}
