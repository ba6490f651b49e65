/*
 * Display options that are copied onto a user action when it is requested.
 */
namespace Shared.Client.Logic.Components.UserAction.Types
{
    public class ConsumableProperties
    {
        public bool ShowFullscreen { get; set; }
        public string DisplayName { get; set; }
    }
}
