/*
 * Kinds of control channel actions, and a contract that reports the kind of an action.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Interfaces;

public enum ControlChannelType {
  DisplayMessage,
  Otp,
  OtpWithError,
  OtpWithSeed,
  Reason,
  RenewPassword,
  Renewal,
  Revocation,
  SessionRemoved
}

public interface IControlChannelAction {
  ControlChannelType Type { get; }
}
