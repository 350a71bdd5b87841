/*
 * Immutable pair of a request's result and the exception it failed with, if any.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class AsyncRequestResult<T>
{
	public readonly Exception? Exception;
	public readonly T?         Result;

	public AsyncRequestResult(T? result, Exception? exception)
	{
		Result    = result;
		Exception = exception;
	}
}
