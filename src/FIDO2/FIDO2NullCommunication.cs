/*
 * Reports that security keys are unsupported on this platform: both operations return a task that
 * faults with an ErrorMessageException carrying the unsupported-platform display message.
 */
using System.Threading;
using System.Threading.Tasks;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;

namespace Shared.FIDO2
{
    public class FIDO2NullCommunication : IFIDO2Communication
    {
        public Task<FIDO2Result> RegisterAsync(string request)
        {
            // The exception is thrown inside the task body, so it is stored in the returned task
            // and callers see it when they await, not at this call.
            return Task<FIDO2Result>.Factory.StartNew(() =>
                {
                    throw new ErrorMessageException(DisplayMessages.FIDO2UnsupportedPlatform);
                },
                CancellationToken.None, TaskCreationOptions.AttachedToParent, TaskScheduler.Default
            );
        }

        public Task<FIDO2Result> AuthenticateAsync(string request)
        {
            return Task<FIDO2Result>.Factory.StartNew(() =>
                {
                    throw new ErrorMessageException(DisplayMessages.FIDO2UnsupportedPlatform);
                },
                CancellationToken.None, TaskCreationOptions.AttachedToParent, TaskScheduler.Default
            );
        }
    }
}
