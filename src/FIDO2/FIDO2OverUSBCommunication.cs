/*
 * Performs FIDO2 registration and authentication through the FIDO2Wrapper native calls on a
 * thread-pool task. The returned string and the error struct that the call fills in are packaged
 * as a FIDO2Result. Any exception from the wrapper is logged and replaced by an
 * ErrorMessageException with the generic internal-error message.
 */
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Debug;

namespace Shared.FIDO2
{
    public class FIDO2OverUSBCommunication : IFIDO2Communication
    {
        public Task<FIDO2Result> RegisterAsync(string request)
        {
            return Task<FIDO2Result>.Factory.StartNew(() =>
                {
                    try
                    {
                        // A failure reported by the key is not an exception: it comes back in the
                        // error struct, and the caller inspects it through FIDO2Error.
                        var result = FIDO2Wrapper.shim_fido2_register(request, out var error);
                        return new FIDO2Result(result, error);
                    }
                    catch
                    {
                        Log.Error("Error occured when communicating with the security key.");
                        // The caught exception's details are not kept; only the log line and the
                        // generic message remain.
                        throw new ErrorMessageException(DisplayMessages.InternalError);
                    }
                },
                CancellationToken.None, TaskCreationOptions.AttachedToParent, TaskScheduler.Default
            );
        }

        public Task<FIDO2Result> AuthenticateAsync(string request)
        {
            return Task<FIDO2Result>.Factory.StartNew(() =>
                {
                    try
                    {
                        var result = FIDO2Wrapper.shim_fido2_authenticate(request, out var error);
                        return new FIDO2Result(result, error);
                    }
                    catch
                    {
                        Log.Error("Error occured when communicating with the security key.");
                        throw new ErrorMessageException(DisplayMessages.InternalError);
                    }
                },
                CancellationToken.None, TaskCreationOptions.AttachedToParent, TaskScheduler.Default
            );
        }
    }
}
