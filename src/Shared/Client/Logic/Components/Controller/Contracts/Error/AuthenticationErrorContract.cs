/*
 * Error body adding a failure type string to the message inherited from RestErrorContract.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts.Error
{
    public class AuthenticationErrorContract : RestErrorContract
    {
        [JsonPropertyName("failureType")]
        public string FailureType { get; set; }
    }
}
