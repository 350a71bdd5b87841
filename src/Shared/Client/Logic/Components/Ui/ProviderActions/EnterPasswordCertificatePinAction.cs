/*
 * Certificate password prompt that also takes a PIN. CreateSignedDataFunction takes a string and
 * returns SignedData, while Pin holds the entered value. remedyProperties must not be null,
 * because its DisplayName is read for the base constructor.
 */
using System;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class EnterPasswordCertificatePinAction : UserAction
    {
        public RemedyProperties RemedyProperties { get; }
        public Func<string, SignedData> CreateSignedDataFunction { get; }
        public string Pin { get; set; }

        public EnterPasswordCertificatePinAction(string id, string message, RemedyProperties remedyProperties, Func<string, SignedData> createSignedDataFunction, string groupId) : base(id, message, remedyProperties.DisplayName, groupId)
        {
            RemedyProperties = remedyProperties;
            CreateSignedDataFunction = createSignedDataFunction;
        }

        public override string Type => "enterPasswordCertificatePin";
    }
}
