using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;

namespace Shared.Client.Logic.Components.Ui.Extensions
{
    /// <summary>
    /// Picks the kinds of prompts the UI shows out of the pending actions.
    /// </summary>
    public static class ActionListExtensions
    {
        /// <summary>
        /// The first pending view action, or null when there is none.
        /// </summary>
        public static IViewAction FindFirstViewAction(this List<IAction> actions)
        {
            return actions.OfType<IViewAction>().FirstOrDefault();
        }

        /// <summary>
        /// The pending user actions, in the order they were asked for.
        /// </summary>
        public static List<IUserAction> GetUserActions(this List<IAction> actions)
        {
            return actions.OfType<IUserAction>().ToList();
        }
    }
}
