using System.Runtime.InteropServices;
using System.Security;
using System.Text;

namespace Shared.Extensions;

public static class SecureStringExtensions
{
	/// <summary>
	/// Converts a secure string to a byte array in the given encoding.
	/// </summary>
	/// <param name="secureString">The secure string.</param>
	/// <param name="encoding">The encoding or UTF8 if not provided.</param>
	/// <exception cref="System.ArgumentNullException">secureString</exception>
	public static byte[] ToByteArray(this SecureString secureString, Encoding encoding = null)
	{
		if (secureString == null)
			throw new ArgumentNullException(nameof(secureString));

		encoding ??= Encoding.UTF8;

		// Starting at Zero lets the finally block tell whether the unmanaged buffer was allocated.
		var unicodePtr = IntPtr.Zero;
		try
		{
			unicodePtr = Marshal.SecureStringToGlobalAllocUnicode(secureString);
			return encoding.GetBytes(Marshal.PtrToStringUni(unicodePtr) ?? "");
		}
		finally
		{
			// Zeroes the plaintext buffer before freeing it, even when encoding throws.
			if (unicodePtr != IntPtr.Zero) Marshal.ZeroFreeGlobalAllocUnicode(unicodePtr);
		}
	}

	/// <summary>
	/// Transforms a string into a secure string.
	/// </summary>
	/// <param name="plainString">The plain string.</param>
	/// <returns>SecureString.</returns>
	public static SecureString ToSecureString(this string plainString)
	{
		// Null in, null out, unlike ToByteArray, which throws.
		if (plainString == null) return null;
		var secureString = new SecureString();
		foreach (var c in plainString.ToCharArray())
		{
			secureString.AppendChar(c);
		}

		return secureString;
	}

    public static string ToSystemString(this SecureString value)
    {
        IntPtr valuePtr = IntPtr.Zero;
        try
        {
            valuePtr = Marshal.SecureStringToGlobalAllocUnicode(value);
            return Marshal.PtrToStringUni(valuePtr);
        }
        finally
        {
            // Zeroing before freeing keeps the plaintext from lingering in unmanaged memory.
            Marshal.ZeroFreeGlobalAllocUnicode(valuePtr);
        }
    }
}
