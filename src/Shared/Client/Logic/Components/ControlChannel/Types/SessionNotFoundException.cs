/*
 * Carries no message or inner exception; only its type conveys the error.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class SessionNotFoundException : Exception
{
	public SessionNotFoundException() { }
}
