namespace Shared.Service.Interfaces
{
    /// <summary>
    /// Creates the JSON-RPC target object for one new connection.
    /// </summary>
    public interface IJsonRpcServiceOnConnectionFactory
    {
        object CreateService();
    }
}
