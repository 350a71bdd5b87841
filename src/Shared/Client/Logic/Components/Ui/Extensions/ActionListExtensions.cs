/*
 * Filters a sequence of actions by interface: the first login action (or null if there is none),
 * and all user actions in their original order as a new list.
 */
using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.Ui.Extensions
{
    public static class ActionListExtensions
    {
        public static ILoginAction? FindFirstLoginAction(this IEnumerable<IAction> actions)
        {
            return actions.OfType<ILoginAction>().FirstOrDefault();
        }

        public static List<IUserAction> GetUserActions(this IEnumerable<IAction> actions)
        {
            return actions.OfType<IUserAction>().ToList();
        }
    }
}
