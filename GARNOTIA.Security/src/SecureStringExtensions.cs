using System;
using System.Runtime.InteropServices;
using System.Security;

/// <summary>
/// In the global namespace so that files importing either GARNOTIA.Security or
/// GARNOTIA.Security.SSPI see them.
/// </summary>
public static class SecureStringExtensions {

	public static SecureString GetSecureString(this string value) {
		SecureString s = new SecureString();
		if (value != null) {
			foreach (char c in value) {
				s.AppendChar(c);
			}
		}
		s.MakeReadOnly();
		return s;
	}

	public static string GetString(this SecureString value) {
		if (value == null) {
			return null;
		}
		IntPtr p = Marshal.SecureStringToGlobalAllocUnicode(value);
		try {
			return Marshal.PtrToStringUni(p);
		} finally {
			Marshal.ZeroFreeGlobalAllocUnicode(p);
		}
	}
}
