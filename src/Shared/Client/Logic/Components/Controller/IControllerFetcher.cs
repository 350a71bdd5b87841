/*
 * Declares the disposable client for controller requests. It covers connecting, obtaining and
 * refreshing claims tokens, authorization, and OTP seeding, including on-boarding. It also handles
 * OTP and password re-authentication, VPN certificate signing, CA and next-CA certificate lookup,
 * provider lookup by name or id, script download and log upload. Most calls take the current
 * ClaimsToken and return a token or data object, and ResetConnection and Dispose act on the
 * connection itself.
 */
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;
using System;
using System.Collections.Generic;

namespace Shared.Client.Logic.Components.Controller
{
    public interface IControllerFetcher : IDisposable
    {
        void Connect();

        AuthenticationData GetClaimsToken(IdentityProvider provider,
                                          DeviceInfo deviceInfo,
                                          ClaimsToken claimsToken,
                                          string onBoardingCookie);

        ClaimsToken RefreshClaimsToken(ClaimsToken claimsToken);

        /// <summary>
        /// deviceClaimsToken defaults to null, so authorization can be requested with the claims
        /// token alone.
        /// </summary>
        AuthorizationData Authorize(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken = null);

        IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo deviceInfo);

        IOtpSeed InitializeOtpSeed(ClaimsToken claimsToken, Guid providerId, string password);

        /// <summary>
        /// extraTimeout defaults to 0, the same default as the optional timeout on
        /// IRestFetcher.Fetch.
        /// </summary>
        AuthenticationData OnBoardWithOtp(IdentityProvider provider, ClaimsToken claimsToken, DeviceInfo deviceInfo, string otp,
                                          string onBoardingRadiusState, int extraTimeout = 0);

        ClaimsToken GetOtpAuthenticationClaimsToken(ClaimsToken claimsToken, OtpRequestInformation info);

        ClaimsToken GetEnterPasswordClaimsToken(ClaimsToken claimsToken, EnterPasswordInfo info);

        string SignVpnCertificate(ClaimsToken claimsToken, String publicKey);

        String GetCaCertificate();

        /// <summary>
        /// Unlike the parameterless GetCaCertificate above, fetching the next CA certificate
        /// requires a claims token.
        /// </summary>
        String GetNextCaCertificate(ClaimsToken claimsToken);

        ProviderNameObject GetProviderByName(String name);

        ProviderNameObject GetProviderById(Guid id);

        List<DeviceScriptFileContract> DownloadScripts(ClaimsToken claimsToken, IEnumerable<string> scriptsToDownload);

        void UploadLogs(ClaimsToken claimsToken, string filePath, string id, string hostname);

        void ResetConnection();
    }
}
