/*
 * JSON client settings in which every entry, from attention level through quit, sign-out, suspend
 * and new-user onboarding, is a string rather than a bool or number. The code that reads them must
 * interpret the text itself, and any key missing from the JSON leaves its property null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    public class ClientSettingsContract
    {
        [JsonPropertyName("attentionLevel")]
        public string AttentionLevel { get; set; }

        [JsonPropertyName("autoStart")]
        public string AutoStart { get; set; }

        [JsonPropertyName("samlAutoSignIn")]
        public string SamlAutoSignIn { get; set; }

        [JsonPropertyName("entitlementsList")]
        public string EntitlementsList { get; set; }

        [JsonPropertyName("addRemoveProfiles")]
        public string AddRemoveProfiles { get; set; }

        [JsonPropertyName("keepMeSignedIn")]
        public string KeepMeSignedIn { get; set; }

        [JsonPropertyName("quit")]
        public string Quit { get; set; }

        [JsonPropertyName("signOut")]
        public string SignOut { get; set; }

        [JsonPropertyName("suspend")]
        public string Suspend { get; set; }

        [JsonPropertyName("newUserOnboarding")]
        public string NewUserOnboarding { get; set; }
    }
}
