namespace Shared.Http.Header
{
    /// <summary>
    /// The HTTP verbs; each name upper-cased is the verb on the wire.
    /// </summary>
    public enum HttpMethod
    {
        Get,
        Put,
        Delete,
        Post
    }
}
