/*
 * Token action of type Renewal, holding a token id and the time left as an integer.
 */
using Shared.Client.Logic.Components.ControlChannel.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class TokenRenewal : ITokenAction
{
	public TokenRenewal(string tokenId, int timeLeft)
	{
		TokenId = tokenId;
		TimeLeft = timeLeft;
	}

	public string TokenId { get; }
	public int TimeLeft { get; }

	public ControlChannelType Type => ControlChannelType.Renewal;

	/// <summary>
	/// The time left is not included in the text form.
	/// </summary>
	public override string ToString()
	{
		return $"TokenId: {TokenId}, Type: {Type}";
	}
}
