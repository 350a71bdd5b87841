/*
 * Carries a message-of-the-day for display. Instances made by GetFullScreen ask for full-screen
 * display; the init-only setter lets only this class set that flag.
 */
using JetBrains.Annotations;
using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Types;

public class MotdConsumable : IConsumable
{
    public static MotdConsumable GetFullScreen(string? message)
    {
        return new MotdConsumable(message)
        {
            ShowFullscreen = true
        };
    }

    public MotdConsumable([CanBeNull] string? message)
    {
        Message = message;
    }

    public string? Message { get; }

    public bool ShowFullscreen { get; private init; } = false;
}
