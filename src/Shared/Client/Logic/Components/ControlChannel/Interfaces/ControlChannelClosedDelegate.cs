/*
 * Parameterless callback type for when a control channel closes.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Interfaces;

public delegate void ControlChannelClosedDelegate();
