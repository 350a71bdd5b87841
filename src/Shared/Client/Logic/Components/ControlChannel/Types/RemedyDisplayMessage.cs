/*
 * Remedy action that carries a message to show, an action identifier and an optional group id. Its
 * type is always DisplayMessage.
 */
using Shared.Client.Logic.Components.ControlChannel.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class RemedyDisplayMessage : IRemedyControlChannelAction
{
	public string Message { get; }
	public string ActionIdentifier { get; }
	public string? GroupId { get; }
	public ControlChannelType Type => ControlChannelType.DisplayMessage;

	public RemedyDisplayMessage(string message, string actionIdentifier, string? groupId = null)
	{
		ActionIdentifier = actionIdentifier;
		Message = message;
		GroupId = groupId;
	}

	/// <summary>
	/// Only the message appears in the text form.
	/// </summary>
	public override string ToString()
	{
		return $"[RemedyDisplayMessage: Message '{Message}']";
	}
}
