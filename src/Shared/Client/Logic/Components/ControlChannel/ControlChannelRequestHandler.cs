/*
 * Holds the result of an asynchronous control-channel request until a caller takes it.
 * CreateRequest returns the callback that stores the result. Callers poll ResultCollected and then
 * call GetResult, which clears the stored result and rethrows any exception it carries. One lock
 * guards every read and write of the stored result.
 */
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.ControlChannel;

public class ControlChannelRequestHandler : IControlChannelRequestHandler
{
	private readonly string                            _debugName;
	private readonly object                            _requestLock = new();
	private readonly AutoResetEvent                    _waitForResult = new(false);
	private          AsyncRequestResult<bool>?         _result;

	public ControlChannelRequestHandler(string debugName)
	{
		_debugName = debugName;
	}

	public Action<AsyncRequestResult<bool>, string> CreateRequest() =>
		CollectResult;

	private void CollectResult(AsyncRequestResult<bool> requestResult, string requesterName)
	{
		lock (_requestLock)
		{
			Log.Trace(_debugName.CreateCallerLog(
				$"Collected result for '{requesterName}' with result '{requestResult.Result}' and exception '{requestResult.Exception}'."));

			if (!requestResult.Result)
			{
				Log.Debug(_debugName.CreateCallerLog(
					$"Request for '{requesterName}' failed with exception '{requestResult.Exception}'.")
				);
			}

			// A later callback before GetResult overwrites the earlier result; only the latest one
			// is kept.
			_result = new(requestResult.Result, requestResult.Exception);

			_waitForResult.Set();
		}
	}

	public bool GetResult()
	{
		lock (_requestLock)
		{
			var result = _result;

			_result = null;

			// Assumes a result was collected, so check ResultCollected before calling.
			if (result!.Exception is not null)
			{
				throw result.Exception;
			}

			return result.Result;
		}
	}

	public bool ResultCollected()
	{
		lock (_requestLock)
		{
			return _result is not null;
		}
	}
}
