/*
 * Describes an available client update for the UI. It has a fixed id and no message, and callers
 * set the update link and the downloading, informed and gnome-software flags.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class NewClientUpdateAction: UserAction
    {
        private const string FixedId = "new-client-update";

        public NewClientUpdateAction() : base(FixedId, null, null, null)
        {

        }

        public string UpdateLink { get; set; }

        public bool IsDownloading { get; set; }
        public bool IsInformed { get; set; }

        //Feature: Automatic upgrade, gnome-software
        public bool IsUpgradableGnomeSoftware { get; set; }
        //End Feature: Automatic upgrade, gnome-software
        public override string Type => "clientNewUpdate";
    }
}
