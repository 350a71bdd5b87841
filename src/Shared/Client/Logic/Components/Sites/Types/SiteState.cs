/*
 * Site states; Disconnected is zero and so the default value.
 */
namespace Shared.Client.Logic.Components.Sites.Types
{
    public enum SiteState
    {
        Disconnected,
        Connected,
        Up
    }
}
