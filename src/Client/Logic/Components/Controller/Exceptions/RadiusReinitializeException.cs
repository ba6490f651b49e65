using System;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Controller.Exceptions
{
    /// <summary>
    /// The controller rejected the answer to a RADIUS challenge; the challenge must be started
    /// again. ExtraMessage is the controller's own text, if it sent one.
    /// </summary>
    public class RadiusReinitializeException : Exception
    {
        public string ExtraMessage { get; }

        public RadiusReinitializeException(HttpException inner, string serverMessage) : base(inner.Message, inner)
        {
            ExtraMessage = serverMessage;
        }
    }
}
