using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    public class UiControllerSettingsContract
    {
        [JsonPropertyName("listEntitlements")]
        public bool ListEntitlements { get; set; }

        [JsonPropertyName("showAddAndRemoveProfiles")]
        public bool ShowAddAndRemoveProfiles { get; set; }

        [JsonPropertyName("quit")]
        public bool Quit { get; set; }

        [JsonPropertyName("signOut")]
        public bool SignOut { get; set; }

        [JsonPropertyName("suspendAndResume")]
        public bool SuspendAndResume { get; set; }

        /// <summary>
        /// Only Show maps to true, so any other ShowOrHide value hides the control. A null settings
        /// object returns null, which leaves ControllerSettings null in the model.
        /// </summary>
        public static UiControllerSettingsContract? FromControllerSettings(ControllerDefinedClientSettings? settings)
        {
            return settings == null ? null : new UiControllerSettingsContract
            {
                ListEntitlements = settings.ListEntitlements == ShowOrHide.Show,
                ShowAddAndRemoveProfiles = settings.ShowAddAndRemoveProfiles == ShowOrHide.Show,
                Quit = settings.Quit == ShowOrHide.Show,
                SignOut = settings.SignOut == ShowOrHide.Show,
                SuspendAndResume = settings.SuspendAndResume == ShowOrHide.Show,
            };
        }
    }
}
