using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Controller.Exceptions
{
    /// <summary>
    /// The controller does not speak the requested API version (HTTP 406); the contract tells
    /// which versions it does.
    /// </summary>
    public class ControllerApiVersionIncompatibleException : HttpNotAcceptableException
    {
        public ControllerErrorContract Contract { get; }

        public int MaxVersion => Contract?.MaxSupportedVersion ?? 0;

        public ControllerApiVersionIncompatibleException(string message, HttpNotAcceptableException inner,
            ControllerErrorContract contract) : base(message, inner.Body)
        {
            Contract = contract;
        }
    }
}
