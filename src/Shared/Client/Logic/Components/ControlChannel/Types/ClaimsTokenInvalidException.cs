/*
 * Token error for an invalid claims token, carrying the token id from TokenException.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class ClaimsTokenInvalidException : TokenException
{
	public ClaimsTokenInvalidException(string? message, Exception? innerException, string tokenId) :
		base(message, innerException, tokenId)
	{
	}
}
