/*
 * User action of type profileConfigurationUpdate, with a new GUID id and no message, source or
 * group.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class ProfileConfigurationUpdateAction : UserAction
    {
        public ProfileConfigurationUpdateAction() : base(Guid.NewGuid().ToString(), null, null, null)
        {
        }

        public override string Type => "profileConfigurationUpdate";
    }
}
