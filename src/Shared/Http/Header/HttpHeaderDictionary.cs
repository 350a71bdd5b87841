/*
 * Holds HTTP header name/value pairs with case-insensitive names, so "content-length" and
 * "Content-Length" are one entry. Adding an existing name replaces its value. Lookups come in
 * three forms: throwing (Get), null-returning (GetString) and try-style (GetInt).
 */
using System;
using System.Collections.Generic;
using Shared.Debug;

namespace Shared.Http.Header;

public class HttpHeaderDictionary
{
	public HttpHeaderDictionary()
	{
	}

	/// <summary>
	/// Copies into a new dictionary, so adding to the copy leaves the source unchanged.
	/// </summary>
	public HttpHeaderDictionary(HttpHeaderDictionary dictionary)
	{
		_headers = new Dictionary<string, string>(dictionary._headers, StringComparer.OrdinalIgnoreCase);
	}

	public Dictionary<string, string> Headers => _headers;

	public void Add(string name, string value)
	{
		if (_headers.TryGetValue(name, out _)) {
			Log.Debug("We already have a key for " + name + " overwriting...");
			_headers.Remove(name);
		}

		_headers.Add(name, value);
	}

	public void Add(string name, int value)
	{
		Add(name, value.ToString());
	}

	public bool Exists(string name)
	{
		return _headers.ContainsKey(name);
	}

	/// <summary>
	/// Throws KeyNotFoundException when the name is absent.
	/// </summary>
	public string Get(string name)
	{
		return _headers[name];
	}

	/// <summary>
	/// A missing header gives false and -1, while a present but non-numeric value throws
	/// FormatException from int.Parse.
	/// </summary>
	public bool GetInt(string name, out int intValue)
	{
		if (!_headers.TryGetValue(name, out var value)) {
			intValue = -1;
			return false;
		}

		intValue = int.Parse(value);
		return true;
	}

	public string GetString(string name)
	{
		if (!_headers.TryGetValue(name, out var value)) {
			return null;
		}

		return value;
	}

	private Dictionary<string, string> _headers = new(StringComparer.OrdinalIgnoreCase);
}
