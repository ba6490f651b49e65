namespace Shared.Client.Logic.Components.UserAction.Interfaces
{
    /// <summary>
    /// Takes the remedies that gateways send over the control channel.
    /// </summary>
    public interface IRemedyConsumer
    {
        void Consume(IConsumable consumable);
    }
}
