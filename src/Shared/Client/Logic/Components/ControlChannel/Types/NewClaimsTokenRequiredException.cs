/*
 * Token error signalling that a new claims token is required, keyed by token id.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class NewClaimsTokenRequiredException : TokenException
{
	public NewClaimsTokenRequiredException(string? message, Exception? innerException, string tokenId) :
		base(message, innerException, tokenId)
	{
	}
}
