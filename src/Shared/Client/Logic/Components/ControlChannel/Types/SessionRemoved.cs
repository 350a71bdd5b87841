/*
 * Control-channel action of type SessionRemoved that keeps the raw string exactly as passed in.
 */
using Shared.Client.Logic.Components.ControlChannel.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class SessionRemoved : IControlChannelAction
{
	public string Raw { get; }
	public ControlChannelType Type => ControlChannelType.SessionRemoved;

	public SessionRemoved(string raw)
	{
		Raw = raw;
	}

	/// <summary>
	/// The text form labels the raw value as a token.
	/// </summary>
	public override string ToString()
	{
		return $"[SessionRemoved: Token '{Raw}']";
	}
}
