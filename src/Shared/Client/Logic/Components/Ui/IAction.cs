/*
 * Declares the callback types used around UI actions, and the IAction contract itself. An action
 * has a state, an error message, a logout error message and group ids. It is moved along by
 * Activate, Deactivate, Submit, Cancel, Finish and WaitForUserInput, and it raises events on state
 * updates, user input and cancellation.
 */
using Shared.Client.Logic.Components.Ui.Types;
using System;
using System.Collections.Generic;

namespace Shared.Client.Logic.Components.Ui
{
    public delegate void OnActivateDelegate();

    public delegate void OnStateChangeDelegate(ActionState state);

    public delegate void LogoutDelegate(bool removeCredentials, ErrorMessage errorMessage);

    public delegate void SendStoredSettingsDelegate(String blob);

    public delegate void SendCurrentStateDelegate();

    public delegate void ShutdownDelegate();

    public delegate void SuspendOrResumeDelegate();

    public delegate void OnDeactivateDelegate();

    public delegate void OnUserInputDelegate();

    public delegate void OnCancelDelegate();

    public interface IAction
    {
        event System.Action OnStateUpdated;

        event OnUserInputDelegate OnUserInput;

        event OnCancelDelegate OnCancel;

        ActionState State { get; }

        ErrorMessage ErrorMessage { get; set; }

        /// <summary>
        /// Kept separate from ErrorMessage, so a logout-related message can be set independently.
        /// </summary>
        ErrorMessage LogoutErrorMessage { get; set; }

        void Activate();

        void Deactivate();

        void Submit();

        void Cancel();

        void Finish();

        void WaitForUserInput();

        void RemoveErrorMessage();

        /// <summary>
        /// GroupIds has a setter, so the whole list can be replaced rather than only edited.
        /// </summary>
        List<String> GroupIds { get; set; }
    }
}
