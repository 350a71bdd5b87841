/*
 * User action asking for a reason. The caller supplies the id, message, source and optional group;
 * ClaimsSuffix is fixed at construction, while Reason is writable.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class ReasonAction : UserAction
    {
        public string ClaimsSuffix { get; }
        public string Reason { get; set; }

        public ReasonAction(string id, string claimsSuffix, string message, string source, string groupId) : base(id, message, source, groupId)
        {
            ClaimsSuffix = claimsSuffix;
        }

        public override string Type => "reason";
    }
}
