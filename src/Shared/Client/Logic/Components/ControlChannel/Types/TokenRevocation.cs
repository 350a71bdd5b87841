/*
 * Token action of type Revocation, holding a token id, a reason and the time left as an integer.
 */
using Shared.Client.Logic.Components.ControlChannel.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class TokenRevocation : ITokenAction
{
	public string? TokenId { get; }
	public string? Reason { get; }
	public int TimeLeft { get; }

	public ControlChannelType Type => ControlChannelType.Revocation;

	public TokenRevocation(string tokenId, string reason, int timeLeft)
	{
		TokenId = tokenId;
		Reason = reason;
		TimeLeft = timeLeft;
	}

	/// <summary>
	/// The time left is left out of the text form.
	/// </summary>
	public override string ToString()
	{
		return $"TokenId: {TokenId}, Type: {Type}, Reason: {Reason}";
	}
}
