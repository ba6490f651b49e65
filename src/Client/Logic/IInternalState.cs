using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic
{
    /// <summary>
    /// A state of the business logic: it reports its connection status, runs one pass and decides
    /// whether a transition to another state may happen.
    /// </summary>
    internal interface IInternalState
    {
        ConnectionStatus ConnectionStatus { get; }

        bool DoTransition(IInternalState newState);

        void Process(Time currentTime);
    }
}
