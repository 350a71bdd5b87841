/*
 * Base for renewal actions; it gives each instance a new GUID id and no group.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public abstract class RenewUserAction : UserAction
    {
        protected RenewUserAction(string message, string source) : base(Guid.NewGuid().ToString(), message, source, null)
        {
        }
    }
}
