/*
 * Remedy action of type Reason. It carries a message, optional remedy properties, an action
 * identifier and an optional group id.
 */
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class RemedyReason : IRemedyControlChannelAction
{
	public string Message { get; }
	public RemedyProperties? RemedyProperties { get; }
	public string ActionIdentifier { get; }
	public string? GroupId { get; }

	public RemedyReason(string message, RemedyProperties? remedyProperties, string actionIdentifier, string? groupId = null)
	{
		Message = message;
		ActionIdentifier = actionIdentifier;
		RemedyProperties = remedyProperties;
		GroupId = groupId;
	}
	
	/// <summary>
	/// The type is fixed for this class rather than passed to the constructor.
	/// </summary>
	public ControlChannelType Type => ControlChannelType.Reason;
	/// <summary>
	/// Only the message and properties are shown, not the identifiers.
	/// </summary>
	public override string ToString()
	{
		return $"[RemedyReason: Message '{Message}', RemedyProperties '{RemedyProperties}']";
	}
}
