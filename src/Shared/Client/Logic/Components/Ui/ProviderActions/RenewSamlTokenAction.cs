/*
 * Renewal action of type renewSaml that also carries a Name fixed at construction.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class RenewSamlTokenAction : RenewUserAction
    {
        public string Name { get; }

        public RenewSamlTokenAction(string name, string message, string source) : base(message, source)
        {
            Name = name;
        }

        public override string Type => "renewSaml";
    }
}
