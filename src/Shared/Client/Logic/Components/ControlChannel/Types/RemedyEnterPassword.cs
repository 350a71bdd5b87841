/*
 * Remedy action of type RenewPassword. It carries a message, optional remedy properties, an action
 * identifier and an optional group id.
 */
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class RemedyEnterPassword : IRemedyControlChannelAction
{
	public ControlChannelType Type => ControlChannelType.RenewPassword;
	public string Message { get; }
	public RemedyProperties? RemedyProperties { get; }
	public string ActionIdentifier { get; }
	public string? GroupId { get; }

	public RemedyEnterPassword(string message, RemedyProperties? remedyProperties, string actionIdentifier, string? groupId = null)
	{
		Message = message;
		RemedyProperties = remedyProperties;
		ActionIdentifier = actionIdentifier;
		GroupId = groupId;
	}

	/// <summary>
	/// The text form omits the action identifier and group id; null remedy properties appear as
	/// empty quotes.
	/// </summary>
	public override string ToString()
	{
		return $"[RemedyEnterPassword: Message '{Message}', RemedyProperties '{RemedyProperties}']";
	}
}
