/*
 * Wraps a numeric HTTP status, decides whether it counts as success and turns failing codes into
 * typed exceptions. HttpConnection checks IsSuccess and, when it is false, throws whatever
 * ToException returns.
 */
using Shared.Http.Exceptions;
using Shared.Http.Header;

namespace Shared.Http;

public class HttpResponseCode
{
	public HttpResponseCode(int number)
	{
		Code = number;
	}

	public int Code { get; }

	/// <summary>
	/// Success means 200 through 299, or 101; for example 204 succeeds while 304 does not.
	/// </summary>
	public bool IsSuccess {
		get {
			if (Code >= 200 && Code < 300) {
				return true;
			}

			return Code == 101;
		}
	}

	public override string ToString()
	{
		return $"[HttpResponseCode: Code={Code}, IsSuccess={IsSuccess}]";
	}

	/// <summary>
	/// Returns the exception rather than throwing it. Codes without a case, e.g. 400 or 504, fall
	/// to the default, which also carries this code object and the message object.
	/// </summary>
	public HttpException ToException(HttpResponseMessage httpResponseMessage,
		HttpHeaderDictionary headers,
		string body)
	{
		switch (Code) {
			case 303: {
				// Get throws KeyNotFoundException if a 303 response has no Location header.
				var header = headers.Get("Location");
				return new HttpSeeOtherException(httpResponseMessage.Message, body, header);
			}
			case 401: {
				return new HttpUnauthorizedException(httpResponseMessage.Message, body);
			}
			case 402: {
				return new HttpLicenseException(httpResponseMessage.Message, body);
			}
			case 403: {
				return new HttpForbiddenException(httpResponseMessage.Message, body);
			}
			case 404: {
				return new HttpNotFoundException(httpResponseMessage.Message, body);
			}
			case 405: {
				return new HttpNotAllowedException(httpResponseMessage.Message, body);
			}
			case 406: {
				return new HttpNotAcceptableException(httpResponseMessage.Message, body);
			}
			case 409: {
				return new HttpConflictException(httpResponseMessage.Message, body);
			}
			case 412: {
				return new HttpPreconditionFailedException(httpResponseMessage.Message, body);
			}
			case 422: {
				return new HttpUnprocessableEntityException(httpResponseMessage.Message, body);
			}
			case 500: {
				return new HttpInternalServerError(httpResponseMessage.Message, body);
			}
			case 502: {
				return new HttpBadGatewayException(httpResponseMessage.Message, body);
			}
			case 503: {
				return new HttpServiceUnavailableError(httpResponseMessage.Message, body);
			}
			default: {
				return new HttpResponseException(httpResponseMessage.Message, body, this, httpResponseMessage);
			}
		}
	}

	/// <summary>
	/// True only for 401 and 422.
	/// </summary>
	public static bool IsHttpErrorInvalidInput(int statusCode)
	{
		switch (statusCode) {
			case 401:
			case 422:
				return true;
		}

		return false;
	}
}
