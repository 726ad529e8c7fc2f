using System;
using System.Runtime.InteropServices;

namespace GARNOTIA.Security.SSPI {
	/// <summary>
	/// The SSPI SecHandle (CredHandle, CtxtHandle): two pointer-sized halves.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct _SecHandle {
		public nuint dwLower;
		public nuint dwUpper;
	}

	/// <summary>
	/// A failed SSPI call; ErrorCode is the SECURITY_STATUS it returned.
	/// </summary>
	public class SSPIException: ExternalException {

		public SSPIException(string message, int errorCode)
			: base(message + " (0x" + errorCode.ToString("X8") + ")", errorCode) {
		}
	}
}
