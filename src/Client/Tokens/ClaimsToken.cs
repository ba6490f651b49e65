namespace Shared.Client.Tokens
{
    /// <summary>
    /// A claims token from the controller: the raw text that is sent back to servers and its
    /// decoded payload.
    /// </summary>
    public class ClaimsToken
    {
        public string Token { get; }
        public ClaimsTokenInfo Info { get; }

        public ClaimsToken(string token, ClaimsTokenInfo info)
        {
            Token = token;
            Info = info;
        }

        /// <summary>
        /// Only the decoded information is printed; the raw token stays out of logs.
        /// </summary>
        public override string ToString() => Info?.ToString() ?? "";
    }
}
