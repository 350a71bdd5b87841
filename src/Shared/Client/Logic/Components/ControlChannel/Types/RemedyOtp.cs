/*
 * Remedy action of type Otp. It carries the same data as the password remedy: a message, optional
 * properties, an action identifier and an optional group id.
 */
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class RemedyOtp : IRemedyControlChannelAction
{
	public ControlChannelType Type => ControlChannelType.Otp;
	public string Message { get; }
	public RemedyProperties? RemedyProperties { get; }
	public string? GroupId { get; }
	public string ActionIdentifier { get; }

	public RemedyOtp(string message, RemedyProperties? remedyProperties, string actionIdentifier, string? groupId = null)
	{ 
		ActionIdentifier = actionIdentifier;
		RemedyProperties = remedyProperties;
		Message = message;
		GroupId = groupId;
	}

	/// <summary>
	/// The action identifier and group id are left out of the text form.
	/// </summary>
	public override string ToString()
	{
		return $"[RemedyOtp: Message '{Message}', RemedyProperties '{RemedyProperties}']";
	}
}
