namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// The token with TokenId ends in TimeLeft seconds and should be renewed.
    /// </summary>
    public class TokenRenewal
    {
        public string TokenId { get; }
        public int TimeLeft { get; }

        public TokenRenewal(string tokenId, int timeLeft)
        {
            TokenId = tokenId;
            TimeLeft = timeLeft;
        }
    }
}
