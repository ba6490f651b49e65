namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// The token with TokenId was revoked and stops working in TimeLeft seconds.
    /// </summary>
    public class TokenRevocation
    {
        public string TokenId { get; }
        public int TimeLeft { get; }

        public TokenRevocation(string tokenId, string reason, int timeLeft)
        {
            TokenId = tokenId;
            TimeLeft = timeLeft;
        }
    }
}
