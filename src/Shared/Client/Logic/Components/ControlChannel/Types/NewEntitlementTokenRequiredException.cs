/*
 * Token error signalling that a new entitlement token is required, keyed by token id.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class NewEntitlementTokenRequiredException : TokenException
{
	public NewEntitlementTokenRequiredException(string? message, Exception? innerException, string tokenId) :
		base(message, innerException, tokenId)
	{
	}
}
