/*
 * Turns headers into "Name: Value" lines joined by CRLF, with no trailing CRLF; an empty
 * dictionary yields an empty string.
 */
namespace Shared.Http.Header;

public static class HttpHeaderDictionarySerializer
{
	public static string Serialize(HttpHeaderDictionary dictionary)
	{
		var result = string.Empty;
		var first = true;
		foreach (var pair in dictionary.Headers) {
			if (!first) {
				result += "\r\n";
			}

			result += pair.Key + ": " + pair.Value;
			first = false;
		}

		return result;
	}
}
