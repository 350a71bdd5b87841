/*
 * Handles URLs by passing them to ProcessExecution.OpenUrl and returning its result; this class
 * never raises WeblinkActivated.
 */
using Shared.Utility;

namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    public class DummyShortcutHandler : IShortcutHandler
    {
        public event WeblinkActivatedDelegate WeblinkActivated;

        public bool HandleUrl(string url)
        {
            return ProcessExecution.OpenUrl(url);
        }
    }
}
