/*
 * Parameterless, void callback type for cleaning up state.
 */
namespace Shared.Client.Logic.Components.Ui
{
    public delegate void CleanUpStateDelegate();
}
