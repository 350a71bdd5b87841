/*
 * Session states; Idle is zero and so the default value.
 */
namespace Shared.Client.Logic.Components.Session
{
    public enum SessionState
    {
        Idle,
        Suspended,
        Active
    }
}
