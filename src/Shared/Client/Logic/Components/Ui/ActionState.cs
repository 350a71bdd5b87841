/*
 * Action lifecycle states; WaitingForUserInput is zero and so the default.
 */
namespace Shared.Client.Logic.Components.Ui
{
    public enum ActionState
    {
        WaitingForUserInput,
        UserInputReceived,
        Cancelled,
        Done
    }
}
