/*
 * Extends a control-channel action with the string id of its token.
 */
using System;

namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    public interface ITokenAction : IControlChannelAction
    {
        String TokenId { get; }
    }
}
