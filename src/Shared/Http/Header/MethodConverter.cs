/*
 * Turns an HttpMethod value into its upper-cased enum name, e.g. Post to "POST".
 */
namespace Shared.Http.Header;

public static class MethodConverter
{
	public static string MethodToString(HttpMethod method)
	{
		return method.ToString().ToUpper();
	}
}
