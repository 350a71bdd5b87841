/*
 * Renewal action of type renewOidc that also carries a Name fixed at construction.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class RenewOidcTokenAction : RenewUserAction
    {
        public string Name { get; }

        public RenewOidcTokenAction(string name, string message, string source) : base(message, source)
        {
            Name = name;
        }

        public override string Type => "renewOidc";
    }
}
