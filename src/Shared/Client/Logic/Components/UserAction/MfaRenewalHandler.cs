/*
 * Runs the fullscreen OTP prompt that renews multi-factor authentication, reporting outcomes
 * through the callbacks carried by the RenewalMfaConsumable. Consume stores those callbacks and
 * may first retry a cached OTP; only if that is not possible or fails does it request a
 * prioritized OtpAction. The OtpRemedyHandler flow is reused, but the onboarding seed and
 * onboarding validation are swapped in, and a failed seed setup leads to a logout instead of
 * removal. The seed, callbacks and cached OTP are shared fields that CleanUp resets.
 */
using System;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Debug;

namespace Shared.Client.Logic.Components.UserAction;

public class MfaRenewalHandler : OtpRemedyHandler
{
    private IOtpSeed _renewalOtpSeed;
    private Action<PostAuthenticationResponse> _renewalDone;
    private Action _needNewCredentials;
    private Action _logoutOnInitializeFailed;
    private string _cachedOtp;

    public MfaRenewalHandler(UserActionLifeCycleLogic logic) : base(logic)
    {
    }

    public override void Consume(IConsumable action, ConsumableProperties props)
    {
        if (action is not RenewalMfaConsumable renewalMfaConsumable)
        {
            return;
        }

        // This is set before the reuse check because TryValidateCachedOtp reports success through
        // it.
        _renewalDone = renewalMfaConsumable.Done;
        // Reuse is skipped for push seeds. CleanUp clears the cache, so a cached value survives
        // only an attempt that never reached CleanUp, such as a cancel or a rejected login.
        if (_cachedOtp != null && _renewalOtpSeed != null && _renewalOtpSeed is not PushOtp)
        {
            Log.Info("Reusing cached OTP.");
            if (TryValidateCachedOtp())
            {
                CleanUp();
                return;
            }
        }
        _needNewCredentials = renewalMfaConsumable.NeedNewCredentials;
        _logoutOnInitializeFailed = renewalMfaConsumable.LogoutOnInitializeFailed;
        // The provider id can be Guid.Empty because the overridden seed initialization ignores it.
        // Prioritized makes the shared Process step act on this action only in this handler, not
        // in a plain OtpRemedyHandler.
        var remedy = new OtpAction("mfa-renewal", renewalMfaConsumable.Message, new RemedyProperties(null, Guid.Empty), null)
        {
            ShowFullscreen = true,
            Prioritized = true
        };

        RequestAction(remedy, props);
    }

    protected override void InitiateAction(IUserAction action)
    {
        if (!InitializeOtpSeed(action as OtpAction))
        {
            _logoutOnInitializeFailed();
        }
    }

    protected override bool InitializeOtpSeed(Guid providerId, out IOtpSeed otpSeed)
    {
        var success = Logic.InitializeOnBoardingOtpSeed(out otpSeed);
        _renewalOtpSeed = otpSeed;
        return success;
    }

    /// <summary>
    /// Make sure the cached otp still works.
    /// </summary>
    /// <returns>true on successful validation.</returns>
    private bool TryValidateCachedOtp()
    {
        try
        {
            PostAuthenticationResponse postAuthenticationContract = Logic.ValidateOnBoardingOtp(_renewalOtpSeed, _cachedOtp, () => false);
            _renewalDone(postAuthenticationContract);
            return true;
        }
        catch (Exception ex)
        {
            Log.Info("Cached OTP was not accepted. Prompting the user again. Reason: " + ex.Message);
            return false;
        }
    }

    protected override void ValidateOtp(OtpRequestInformation otpInfo, OtpAction otpAction, Func<bool> isCanceled)
    {
        try
        {
            // The OTP is cached before validation so a later renewal can retry it without
            // prompting.
            _cachedOtp = otpInfo.Otp;
            var postAuthenticationContract = Logic.ValidateOnBoardingOtp(_renewalOtpSeed, otpInfo.Otp, isCanceled);
            // A cancel during validation returns without reporting the result or clearing state.
            if (isCanceled())
            {
                return;
            }
            _renewalDone(postAuthenticationContract);
        }
        catch (OnBoardingLoginException)
        {
            if (!isCanceled())
            {
                _needNewCredentials();
                RemoveCancelledAction(otpAction);
            }

            return;
        }

        CleanUp();
    }

    private void CleanUp()
    {
        _renewalOtpSeed = null;
        _renewalDone = null;
        _needNewCredentials = null;
        _cachedOtp = null;
    }
}
