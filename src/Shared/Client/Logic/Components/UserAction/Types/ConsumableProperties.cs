/*
 * Carries display options for a consumed action: fullscreen, display name and dismissibility.
 */
namespace Shared.Client.Logic.Components.UserAction.Types
{
    public class ConsumableProperties
    {
        public bool ShowFullscreen { get; set; }
        public string DisplayName { get; set; }
        public bool Dismissible { get; set; }
    }
}
