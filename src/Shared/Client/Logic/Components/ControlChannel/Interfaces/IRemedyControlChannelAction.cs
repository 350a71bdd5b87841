/*
 * Combines the control-channel action and consumable contracts without adding members.
 */
using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Interfaces;

public interface IRemedyControlChannelAction : IControlChannelAction, IConsumable {
}
