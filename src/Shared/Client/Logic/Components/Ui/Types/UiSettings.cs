/*
 * Declares an empty settings type and a change record that carries a numeric setting type and a
 * boolean value.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Ui.Types
{
    public class UiSettings
    {
    } 

    public class UiSettingsChanged
    {
        /// <summary>
        /// The attributes name these fields "type" and "value" and mark them to be left out when
        /// they hold their defaults, 0 and false.
        /// </summary>
        [JsonPropertyName("type")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public int Type;

        [JsonPropertyName("value")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public bool Value;
    }
}
