/*
 * Error for invalid device claims; unlike token errors, it carries no token id.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class InvalidDeviceClaimsException : Exception
{
	public InvalidDeviceClaimsException(string? message, Exception? innerException)
		: base(message, innerException)
	{
	}
}
