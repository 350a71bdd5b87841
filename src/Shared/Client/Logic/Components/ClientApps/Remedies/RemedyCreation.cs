/*
 * Maps a client app remedy to the consumable for its type: display message, OTP, reason or
 * password entry. The type string is resolved through RemedyType and compared against each known
 * type in turn. Every consumable receives the remedy's message, action identifier and group id.
 * All but the display message also receive the remedy properties.
 */
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.ClientApps.Remedies
{
    public static class RemedyCreation
    {
        public static IConsumable CreateConsumable(ClientAppRemedy clientAppRemedy)
        {
            var remedyParams = clientAppRemedy.Params;
            RemedyType remedyType = RemedyType.GetRemedyType(clientAppRemedy.Type);
            if (remedyType.Equals(RemedyType.DisplayMessage))
            {
                return CreateDisplayMessage(remedyParams, clientAppRemedy.GroupId);
            }

            if (remedyType.Equals(RemedyType.Otp))
            {
                return CreateOtp(remedyParams, clientAppRemedy.GroupId);
            }

            if (remedyType.Equals(RemedyType.Reason))
            {
                return CreateReason(remedyParams, clientAppRemedy.GroupId);
            }

            if (remedyType.Equals(RemedyType.Password))
            {
                return PasswordAuthentication(remedyParams, clientAppRemedy.GroupId);
            }

            // Reached by any type matching none of the four checks, so a new remedy type needs its
            // own branch above.
            throw new InvalidDataException($"Could not parse remedy type '{clientAppRemedy.Type}'");
        }

        private static RemedyDisplayMessage CreateDisplayMessage(ClientAppRemedyParams appRemedyParams, string groupId)
        {
            return new RemedyDisplayMessage(appRemedyParams.Message, appRemedyParams.ActionIdentifier, groupId);
        }

        private static RemedyOtp CreateOtp(ClientAppRemedyParams appRemedyParams, string groupId)
        {
            return new RemedyOtp(appRemedyParams.Message, appRemedyParams.Properties, appRemedyParams.ActionIdentifier,
                groupId);
        }

        private static RemedyReason CreateReason(ClientAppRemedyParams appRemedyParams, string groupId)
        {
            return new RemedyReason(appRemedyParams.Message, appRemedyParams.Properties, appRemedyParams.ActionIdentifier,
                groupId);
        }

        private static RemedyEnterPassword PasswordAuthentication(ClientAppRemedyParams appRemedyParams,
            string groupId)
        {
            return new RemedyEnterPassword(appRemedyParams.Message, appRemedyParams.Properties,
                appRemedyParams.ActionIdentifier, groupId);
        }
    }
}
