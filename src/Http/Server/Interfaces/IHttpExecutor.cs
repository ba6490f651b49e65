namespace Shared.Http.Server.Interfaces
{
    /// <summary>
    /// Answers one request of the local HTTP server; an exception becomes a 500 response.
    /// </summary>
    public interface IHttpExecutor
    {
        HttpResponse Execute(HttpRequest request);
    }
}
