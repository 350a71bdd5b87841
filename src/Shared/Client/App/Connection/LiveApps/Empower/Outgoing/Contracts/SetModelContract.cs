using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    public class SetModelContract
    {
        /// <summary>
        /// The lower-cased ModelViewType name, for example "login".
        /// </summary>
        [JsonPropertyName("view")]
        public string View { get; set; }

        [JsonPropertyName("appSettings")]
        public AppSettingsDataContract AppSettings { get; set; }

        [JsonPropertyName("controllerSettings")]
        public UiControllerSettingsContract? ControllerSettings { get; set; }

        [JsonPropertyName("helpUrl")]
        public string? HelpUrl { get; set; }

        [JsonPropertyName("sessionDetails")]
        public SessionDetailsContract SessionDetails { get; set; }

        /// <summary>
        /// Typed as object so the serializer writes the runtime type's properties, since the shape
        /// depends on the view.
        /// </summary>
        [JsonPropertyName("viewData")]
        public object ViewData { get; set; }
    }
}
