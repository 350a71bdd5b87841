/*
 * Certificate password prompt that carries a parameterless factory producing SignedData, alongside
 * the remedy properties. remedyProperties must not be null, because its DisplayName is read for
 * the base constructor.
 */
using System;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class EnterPasswordCertificateAction : UserAction
    {
        public RemedyProperties RemedyProperties { get; }
        public Func<SignedData> CreateSignedDataFunction { get; }

        public EnterPasswordCertificateAction(string id, string message, RemedyProperties remedyProperties, Func<SignedData> createSignedDataFunction, string groupId) : base(id, message, remedyProperties.DisplayName, groupId)
        {
            RemedyProperties = remedyProperties;
            CreateSignedDataFunction = createSignedDataFunction;
        }

        public override string Type => "enterPasswordCertificate";
    }
}
