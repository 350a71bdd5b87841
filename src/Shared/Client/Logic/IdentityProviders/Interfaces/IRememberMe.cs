namespace Shared.Client.Logic.IdentityProviders.Interfaces
{
    /// <summary>
    ///     Specifies a contract for the ability to save state between logins into persistent storage.
    /// </summary>
    public interface IRememberMe
    {
        /// <summary>
        ///     Stores or retrieves whether the state should be remembered or not.
        /// </summary>
        bool RememberMe { get; set; }
    }
}
