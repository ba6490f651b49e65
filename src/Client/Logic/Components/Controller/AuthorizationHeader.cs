/*
 * Holds an optional Authorization header value, or null when none is set.
 */
namespace Shared.Client.Logic.Components.Controller
{
    public class AuthorizationHeader
    {
        public string? Authorization { get; set; }
    }
}
