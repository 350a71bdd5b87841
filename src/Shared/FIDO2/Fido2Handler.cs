/*
 * Runs one FIDO2 registration or authentication at a time against an IFido2Communication. It
 * records progress as Status, Error and Result, and raises OnStateChange whenever the status is
 * set. Initiate saves the request and calls Start, which cancels any earlier run and begins a
 * background RunAsync with the current PIN. HandleResult maps the error code to a new status. When
 * a PIN is needed, the status becomes PinRequired, and setting Pin then starts a new attempt with
 * the same request. Shared fields are copied under _lock, and the result handling writes status
 * outside that lock.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.FIDO2
{
    public class Fido2Handler
    {
        private const string PinInvalidMessage = "The security key PIN is wrong.";
        private const string PinBlockedMessage = "The security key PIN is blocked.";
        private const string TimeoutMessage = "The security key was not touched in time.";

        private readonly IFido2Communication _communication;
        private readonly object _lock = new object();
        /// <summary>
        /// Belongs to the newest run; each Start cancels the one before and replaces it, so only
        /// the latest run can still report.
        /// </summary>
        private CancellationTokenSource _cancellation;
        private FIDO2Otp _request;
        private string _pin;
        /// <summary>
        /// Set by Cancel and by a UserCancelled result. RunAsync reads it to tell a user cancel
        /// apart from a run that was replaced by a newer one.
        /// </summary>
        private bool _canceled;

        public event System.Action OnStateChange;

        public Fido2Status Status { get; private set; } = Fido2Status.Inactive;

        public string Error { get; private set; }

        public string Result { get; private set; }

        public string Pin
        {
            get => _pin;
            set
            {
                _pin = value;
                // Only a non-empty PIN, entered while a PIN is being asked for, restarts the
                // operation; at any other time the value is simply kept for the next Start.
                if (!string.IsNullOrEmpty(value) && Status == Fido2Status.PinRequired)
                {
                    Start();
                }
            }
        }

        public Fido2Handler(IFido2Communication communication)
        {
            _communication = communication;
        }

        public bool IsNull() => _communication.IsNull();

        /// <summary>
        /// An operation counts as active while it waits for the key or for a PIN.
        /// </summary>
        public bool IsActive() => Status is Fido2Status.WaitingForAuthenticator or Fido2Status.PinRequired;

        public bool IsCanceled() => _canceled;

        public void Initiate(FIDO2Otp request)
        {
            lock (_lock)
            {
                _request = request;
                _canceled = false;
                Result = null;
                Error = null;
            }

            // Start runs outside the lock because it takes the lock itself and then raises the
            // status event.
            Start();
        }

        public void Cancel()
        {
            lock (_lock)
            {
                _canceled = true;
                // Cancelling the token makes a finished RunAsync report UserCancelled, because
                // _canceled is already set when it checks.
                _cancellation?.Cancel();
            }

            Log.Info("FIDO2 operation cancelled.");
        }

        public void Reset()
        {
            lock (_lock)
            {
                // The running task's token is cancelled but _canceled is cleared, so that task
                // ends without calling HandleResult and Status stays Inactive.
                _cancellation?.Cancel();
                _cancellation = null;
                _request = null;
                _pin = null;
                _canceled = false;
                Result = null;
                Error = null;
                Status = Fido2Status.Inactive;
            }
        }

        public void Cleanup()
        {
            Reset();
            // Removes all subscribers after the reset, so later state changes reach no one.
            OnStateChange = null;
        }

        private void Start()
        {
            FIDO2Otp request;
            string pin;
            CancellationToken token;
            lock (_lock)
            {
                // Without a request there is nothing to run; this covers a PIN set after Reset.
                if (_request == null)
                {
                    return;
                }

                // The earlier run is cancelled first. When it finishes, it sees its own token
                // cancelled and drops its result.
                _cancellation?.Cancel();
                _cancellation = new CancellationTokenSource();
                token = _cancellation.Token;
                request = _request;
                // Copies are taken under the lock, so the background run uses values that cannot
                // change under it.
                pin = _pin;
            }

            SetStatus(Fido2Status.WaitingForAuthenticator);
            Task.Run(() => RunAsync(request, pin, token));
        }

        private async Task RunAsync(FIDO2Otp request, string pin, CancellationToken token)
        {
            Fido2Result result;
            try
            {
                // The challenge and PIN go to the library as one JSON object; the PIN is null if
                // none was entered yet.
                var requestJson = new { challenge = request.Challenge, pin }.ToJson();
                result = request.IsRegistrationFlow
                    ? await _communication.RegisterAsync(requestJson, token)
                    : await _communication.AuthenticateAsync(requestJson, token);
            }
            catch (OperationCanceledException)
            {
                result = new Fido2Result(Fido2ErrorCode.UserCancelled, null);
            }
            catch (Exception e)
            {
                Log.Error($"FIDO2 operation failed: {e.Message}");
                result = new Fido2Result(Fido2ErrorCode.FidoErrInternal, null);
            }

            // A run whose token was cancelled never reports its own result. It reports
            // UserCancelled only if the user cancelled; otherwise a newer run or a Reset has taken
            // over and it stays quiet.
            if (token.IsCancellationRequested)
            {
                if (IsCanceled())
                {
                    HandleResult(new Fido2Result(Fido2ErrorCode.UserCancelled, null));
                }

                return;
            }

            HandleResult(result);
        }

        private void HandleResult(Fido2Result result)
        {
            Log.Info($"FIDO2 operation finished with '{result.ErrorCode}'.");
            switch (result.ErrorCode)
            {
                // NoError counts as success only if the result also says so; if not, it falls
                // through to the internal error case.
                case Fido2ErrorCode.NoError when result.IsSuccess:
                    Result = result.Response;
                    Error = null;
                    SetStatus(Fido2Status.Success);
                    break;
                case Fido2ErrorCode.FidoErrPinRequired:
                    // The PIN is cleared, so the next non-empty PIN set while in PinRequired
                    // starts a new attempt.
                    _pin = null;
                    Error = null;
                    SetStatus(Fido2Status.PinRequired);
                    break;
                case Fido2ErrorCode.FidoErrPinInvalid:
                case Fido2ErrorCode.PinInvalid:
                    // A wrong PIN asks for the PIN again and shows an error message, rather than
                    // ending the operation.
                    _pin = null;
                    Error = PinInvalidMessage;
                    SetStatus(Fido2Status.PinRequired);
                    break;
                case Fido2ErrorCode.FidoErrPinBlocked:
                case Fido2ErrorCode.FidoErrPinAuthBlocked:
                    // A blocked PIN ends the operation in Error, and the PIN is not asked for
                    // again.
                    Error = PinBlockedMessage;
                    SetStatus(Fido2Status.Error);
                    break;
                case Fido2ErrorCode.FidoErrUserActionTimeout:
                case Fido2ErrorCode.FidoErrActionTimeout:
                    Error = TimeoutMessage;
                    SetStatus(Fido2Status.Error);
                    break;
                case Fido2ErrorCode.UserCancelled:
                    // Also marks the operation cancelled when the library reports a cancel by
                    // itself.
                    _canceled = true;
                    SetStatus(Fido2Status.Inactive);
                    break;
                default:
                    // Any code not handled above, including internal failures, shows the generic
                    // localized message.
                    Error = DisplayMessages.FIDO2InternalError;
                    SetStatus(Fido2Status.Error);
                    break;
            }
        }

        private void SetStatus(Fido2Status status)
        {
            Status = status;
            // The event is raised on whatever thread changes the status, often a thread-pool
            // thread from RunAsync.
            OnStateChange?.Invoke();
        }
    }
}
