/*
 * Callback type receiving the string id of a cancelled app.
 */
namespace Shared.Client.Logic.Components.Ui
{
    public delegate void AppCancelledDelegate(string id);
}
