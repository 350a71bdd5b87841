namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    /// <summary>
    /// Handles custom shortcut URIs.
    /// </summary>
    public interface IShortcutHandler
    {
        /// <summary>
        /// Tries to handle the given URI. If this handler cannot handle the URI, it returns <c>false</c>.
        /// To receive weblinks, get activated URI on the <see cref="WeblinkActivated"/> event.
        /// </summary>
        /// <returns><c>true</c> if the URI could be handled, otherwise <c>false</c>.</returns>
        public bool HandleUrl(string url);
        
        /// <summary>
        /// The HandleUrl summary refers here for weblinks. Handlers receive the activated URI as
        /// the delegate's url argument.
        /// </summary>
        event WeblinkActivatedDelegate WeblinkActivated;
    }
}
