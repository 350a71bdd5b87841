/*
 * Declares the handlers for control-channel events, one method per kind: remedy prompts for a
 * display message, an OTP, a reason and a password; token revocation and renewal; session removal;
 * app updates; and send-logs requests.
 */
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    public interface IControlChannelRemedyEvents
    {
        void HandleDisplayMessage(RemedyDisplayMessage displayMessage);

        void HandleOtp(RemedyOtp otp);

        void HandleReason(RemedyReason reason);

        void HandleEnterPassword(RemedyEnterPassword enterPassword);

        void HandleTokenRevocation(TokenRevocation tokenRevocation);

        void HandleTokenRenewal(TokenRenewal tokenRenewal);

        void HandleSessionRemoved(SessionRemoved reason);

        void HandleAppUpdate(AppsContract appsContract);

        void HandleSendLogs(string id, string hostname);
    }
}
