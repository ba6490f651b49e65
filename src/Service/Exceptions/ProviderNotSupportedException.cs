/*
 * Message-only exception for an unsupported provider; ServiceUiHandler turns it into its reported
 * error list.
 */
using System;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Service.Interfaces;

namespace Shared.Service.Exceptions
{
    public class ProviderNotSupportedException : Exception
    {
        public ProviderNotSupportedException(string message) : base(message)
        {
        }
    }
}
