namespace Shared.Communication.Rest.Server.Factory.Interfaces {
    /// <summary>
    /// A service served by the local REST server: each public method named after the HTTP verb and
    /// the path (POST /saml-response -> PostSamlResponse) is an operation that takes the request's
    /// contract, if any, and returns the response's.
    /// </summary>
    public interface IRestServerService {
    }
}
