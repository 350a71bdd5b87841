/*
 * Contract exposing a boolean result and whether it was collected.
 */
namespace Shared.Client.Logic.Components.ControlChannel;

public interface IControlChannelRequestHandler {
  bool GetResult();
  bool ResultCollected();
}
