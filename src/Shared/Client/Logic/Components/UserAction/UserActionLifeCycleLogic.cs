/*
 * Runs the life cycle of user actions raised to resolve remedies. Incoming consumables are offered
 * to every handler in a fixed list. Actions the handlers enqueue are later dequeued, one per
 * Process call, and passed to every handler again. Handlers call back into this class to show,
 * refresh or remove requests in the action center, and to reach the remedy action handler for OTP,
 * password and onboarding checks against the current identity provider. One end listener at a time
 * is kept under a lock on the action center and is notified by FinishUserActionListener. The
 * token-update subscription made in the constructor is removed in Dispose.
 */
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;
using Shared.Client.Tokens;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Extensions;
using Shared.FIDO2;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Shared.Client.Logic.Components.UserAction
{
    public class UserActionLifeCycleLogic : IRemedyConsumer, IUserActionInteractionProvider, IDisposable
    {
        public Fido2Handler Fido2Handler { get; }

        private readonly IActionCenter _actionCenter;
        private readonly IdentityProvider _identityProvider;
        private readonly IRemedyActionHandler _remedyActionHandler;
        /// <summary>
        /// Filled by EnqueueAction and drained in first-in, first-out order, one item per Process
        /// call; neither method takes a lock around it.
        /// </summary>
        private readonly Queue<IUserAction> _actionProcessingQueue;
        /// <summary>
        /// Fixed at construction; its order is the order in which Consume and Process visit the
        /// handlers.
        /// </summary>
        private readonly List<UserActionLifeCycleHandler> _handlers;
        private readonly ProviderHandlerFactory _providerHandlerFactory;
        private readonly RenewTokenHandler _renewTokenHandler;
        private readonly PasswordRemedyHandler _passwordRemedyHandler;
        private readonly ITokenProvider _tokenProvider;

        /// <summary>
        /// Holds at most one listener. It is set or cleared only while _actionCenter is locked.
        /// </summary>
        private IUserActionEndListener _userActionEndListener;
        /// <summary>
        /// Taken separately for each handler, so no two threads run handler Consume calls at once,
        /// but another thread's consumable may interleave between handlers.
        /// </summary>
        private readonly object _consumeLock = new object();

        public UserActionLifeCycleLogic(IdentityProvider identityProvider,
            IActionCenter actionCenter,
            IRemedyActionHandler remedyActionHandler,
            IDeviceClaimsHandler deviceClaimsHandler,
            ProviderHandlerFactory providerHandlerFactory,
            Fido2Handler fido2Handler,
            ITokenProvider tokenProvider)
        {
            _identityProvider = identityProvider;
            _remedyActionHandler = remedyActionHandler;
            _actionCenter = actionCenter;
            _actionProcessingQueue = new Queue<IUserAction>();
            _providerHandlerFactory = providerHandlerFactory;
            Fido2Handler = fido2Handler;
            _tokenProvider = tokenProvider;
            // Removed in Dispose; while attached, every entitlement token update can raise a
            // message-of-the-day action here.
            _tokenProvider.OnEntitlementTokensUpdated += OnEntitlementTokenUpdated;

            // Each handler receives this instance so it can call back for input requests,
            // queueing, provider handlers and validation.
            var otpRemedyHandler = new OtpRemedyHandler(this);
            var displayMessageRemedyHandler = new DisplayMessageRemedyHandler(this);
            var reasonRemedyHandler = new ReasonRemedyHandler(this, deviceClaimsHandler);
            _passwordRemedyHandler = new PasswordRemedyHandler(this);
            _renewTokenHandler = new RenewTokenHandler(this);
            var mfaRenewalHandler = new MfaRenewalHandler(this);
            var updateClientHandler = new UpdateClientHandler(this);
            var passwordWarningRemedyHandler = new PasswordWarningRemedyHandler(this);
            var motdHandler = new MOTDHandler(this);
            var unsupportedShortcutHandler = new UnsupportedShortcutHandler(this);
            var profileConfigurationUpdateHandler = new ProfileConfigurationUpdateHandler(this);

            _handlers = new List<UserActionLifeCycleHandler>
            {
                otpRemedyHandler,
                displayMessageRemedyHandler,
                reasonRemedyHandler,
                _passwordRemedyHandler,
                _renewTokenHandler,
                mfaRenewalHandler,
                updateClientHandler,
                passwordWarningRemedyHandler,
                motdHandler,
                unsupportedShortcutHandler,
                profileConfigurationUpdateHandler
            };
        }

        private void OnEntitlementTokenUpdated(AuthorizationData authorizationData)
        {
            // Raises a message-of-the-day action only when the updated data carries a non-empty
            // message; props are null.
            if (!string.IsNullOrEmpty(authorizationData.MessageOfTheDay))
            {
                Consume(new MotdConsumable(authorizationData.MessageOfTheDay));
            }
        }

        public void CreateUserInteraction(IConsumable userActionConsumable, IUserActionEndListener userActionListener, ConsumableProperties props)
        {
            // Consumes first and installs the listener afterwards. TryRemoveExisting only clears
            // the old listener, so a replaced listener is dropped without being notified.
            Consume(userActionConsumable, props);
            lock (_actionCenter)
            {
                TryRemoveExisting();
                _userActionEndListener = userActionListener;
            }
        }

        public void CreateMultipleUserInteractions(IEnumerable<IConsumable> userActionConsumables, IUserActionEndListener userActionListener, ConsumableProperties props)
        {
            foreach (var actionConsumable in userActionConsumables)
            {
                Consume(actionConsumable, props);
                // Only the first consumable is shown fullscreen, because the flag is cleared on
                // the shared props object, which also changes the caller's instance.
                if (props.ShowFullscreen)
                {
                    props.ShowFullscreen = false;
                }
            }

            lock (_actionCenter)
            {
                TryRemoveExisting();
                _userActionEndListener = userActionListener;
            }
        }

        public void TryRemoveExisting()
        {
            // Clears the listener without notifying it.
            lock (_actionCenter)
            {
                _userActionEndListener = null;
            }
        }

        public void FinishUserActionListener()
        {
            IUserActionEndListener listener;
            // Takes and clears the listener under the lock and calls it outside the lock, so a
            // second call finds null and the callback never runs while the lock is held.
            lock (_actionCenter)
            {
                listener = _userActionEndListener;
                _userActionEndListener = null;
            }
            listener?.UserActionFinished();
        }

        public void Consume(List<IConsumable> consumables, ConsumableProperties props = null)
        {
            // Iterates over a copy so the list can change during consumption; Clear then empties
            // it, including anything added during the loop.
            foreach (var consumable in consumables.ToArray()) Consume(consumable, props);
            consumables.Clear();
        }

        public void Consume(IConsumable action)
        {
            Consume(action, null);
        }

        public void Consume(IConsumable action, ConsumableProperties props)
        {
            // Every handler in list order sees the consumable, with props possibly null.
            foreach (var actionHandler in _handlers)
                lock (_consumeLock)
                    actionHandler.Consume(action, props);
        }

        public void Process()
        {
            // Handles at most one queued action per call, so draining the queue takes repeated
            // calls; an empty queue returns at once.
            if (_actionProcessingQueue.Count <= 0) return;
            
            var processAction = _actionProcessingQueue.Dequeue();
            Log.Debug($"{_actionProcessingQueue.Count} items left in processing queue.");

            // Clears the action's previous error and re-requests it before the handlers run, so
            // stale error text is not shown.
            RemoveError(processAction);

            Log.Debug($"Processing '{processAction.PrintClassName()}'");
            
            foreach (var actionHandler in _handlers)
                actionHandler.Process(processAction);
        }

        private void RemoveError(IAction action)
        {
            action.RemoveErrorMessage();
            _actionCenter.RequestNewInput(action);
        }

        public bool GetActionWithLock(string id, out IUserAction existingUserAction)
        {
            // Looks the id up while the action center is locked; true means a non-null action was
            // found and returned through the out parameter.
            lock (_actionCenter) return (existingUserAction = _actionCenter.GetUserActionFromId(id)) != null;
        }

        public void EnqueueAction(IUserAction action)
        {
            _actionProcessingQueue.Enqueue(action);
        }

        public void RequestNewInput(IAction action, bool processing = false)
        {
            // Only IUserAction instances have Processing; since the default is false, a plain call
            // also clears a busy state.
            if (action is IUserAction userAction)
                userAction.Processing = processing;
            
            _actionCenter.RequestNewInput(action);
        }

        public void RemoveRequest(IAction action)
        {
            _actionCenter.RemoveRequest(action, false);
        }

        public void RemoveRequests(Type type)
        {
            var actions = _actionCenter.GetPendingConsumerActions();
            // Compares exact runtime types, so requests whose type derives from the given type are
            // kept.
            foreach (var action in actions.Where(action => action.GetType() == type))
                _actionCenter.RemoveRequest(action, false);
        }

        public ProviderHandler CreateProviderHandler(IdentityProvider provider, bool isRemedy)
            => _providerHandlerFactory.CreateProviderHandler(provider, isRemedy);

        public ProviderHandler CreateProviderHandler(Guid providerId)
        {
            IdentityProvider provider = null;
            // Guid.Empty selects the current provider directly; any other id is fetched and
            // rebuilt from its contract.
            if (providerId != Guid.Empty)
            {
                var providerObject = _remedyActionHandler.FetchIdentityProviderById(providerId);
                if (providerObject != null)
                {
                    provider = IdentityProvider.CreateDefaultProviderFromContract(providerObject);
                    // A fetched provider matching the current one by name and type is swapped for
                    // the existing instance.
                    if (provider.Name == _identityProvider.Name && provider.Type == _identityProvider.Type)
                    {
                        provider = _identityProvider;
                    }
                }
            }
            else
            {
                provider = _identityProvider;
            }

            // Reached when the fetch returned nothing; the caller gets null, not a handler.
            if (provider == null)
            {
                Log.Error($"Unable to retrieve identity provider with providerId: {providerId}");
                return null;
            }

            return _providerHandlerFactory.CreateProviderHandler(provider, true);
        }

        public void ValidateOtp(OtpRequestInformation otpInfo, Func<bool> isCanceled)
        {
            // Validates against the current provider, whatever provider the OTP's remedy
            // properties name.
            _remedyActionHandler.ValidateOtp(_identityProvider, otpInfo, isCanceled);
        }

        public void ResetConnection()
        {
            _remedyActionHandler.ResetConnection();
        }

        public bool InitializeOtpSeed(Guid providerId, out IOtpSeed otpSeed)
        {
            return _remedyActionHandler.InitializeOtpSeed(_identityProvider, providerId, out otpSeed);
        }

        public bool ValidateEnterPassword(EnterPasswordInfo enterPasswordInfo, out ErrorMessage errorMessage)
        {
            return _remedyActionHandler.ValidateEnterPassword(enterPasswordInfo, out errorMessage);
        }

        public void TokenRenewalResult(ErrorMessage errorMessage)
        {
            _renewTokenHandler.TokenRenewalResult(errorMessage);
        }

        public bool InitializeOnBoardingOtpSeed(out IOtpSeed otpSeed)
        {
            // Turns an ErrorMessageException into false with a null seed and a warning; any other
            // exception propagates to the caller.
            try
            {
                otpSeed = _remedyActionHandler.InitializeOnBoardingOtpSeed(_identityProvider);
                return true;
            }
            catch (ErrorMessageException e)
            {
                otpSeed = null;
                Log.Warn($"Failed to initialize MFA. Reason: {e.ErrorMessage.Message}");
                return false;
            }
        }

        public PostAuthenticationResponse ValidateOnBoardingOtp(IOtpSeed seed, string otp, Func<bool> isCanceled)
        {
            return _remedyActionHandler.ValidateOnBoardingOtp(_identityProvider, seed, otp, isCanceled);
        }

        public void Dispose()
        {
            // Only the renew-token and password handlers have their provider handlers released
            // here; the other handlers get no cleanup.
            _renewTokenHandler.CleanUpProviderHandler();
            _passwordRemedyHandler.CleanUpProviderHandler();
            _tokenProvider.OnEntitlementTokensUpdated -= OnEntitlementTokenUpdated;
        }
    }
}
