/*
 * Base for token errors; every subclass must supply the id of the token concerned.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Types;

public abstract class TokenException : Exception
{
	public string TokenId { get; }

	protected TokenException(string? message, Exception? innerException, string tokenId) :
		base(message, innerException)
	{
		TokenId = tokenId;
	}
}
