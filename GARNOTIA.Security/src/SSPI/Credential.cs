/*
 * Acquires and releases one SSPI credential handle: ClientCredential's constructors call Acquire
 * with their identity data, and ClientContext passes credentialHandle when starting a context. The
 * handle lives in unmanaged memory, so its address stays fixed for native calls.
 */
using System;
using System.Runtime.InteropServices;

namespace GARNOTIA.Security.SSPI {
	/// <summary>
	/// Holds one native credential handle of a security package, released on disposal.
	/// </summary>
	public abstract class Credential: IDisposable {

		/// <summary>
		/// Each name is passed as the package name through ToString, so renaming a member changes
		/// what is requested.
		/// </summary>
		public enum Package {
			NTLM,
			Negotiate,
			Kerberos
		}

	#region Member Variables
		unsafe internal _SecHandle* credentialHandle;
	#endregion

	#region Native Methods

		[DllImport("secur32.dll", CharSet = CharSet.Auto)]
		unsafe private static extern int AcquireCredentialsHandle(string pszPrincipal, string pszPackage,
			UInt32 fCredentialUse, IntPtr pvLogonId, IntPtr pAuthData, IntPtr pGetKeyFn,
			IntPtr pvGetKeyArgument, _SecHandle* phCredential, out Int64 ptsExpiry);

		[DllImport("secur32.dll")]
		unsafe private static extern int FreeCredentialsHandle(_SecHandle* phCredential);

	#endregion

	#region Acquire

		/// <summary>
		/// Acquires the handle; authData is the package's identity structure, or zero for the
		/// caller's logon.
		/// </summary>
		unsafe protected void Acquire(Package package, UInt32 credentialUse, IntPtr authData) {

			Int64 expiry;
			credentialHandle = (_SecHandle*)Marshal.AllocHGlobal(sizeof(_SecHandle));
			int ret = AcquireCredentialsHandle(null, package.ToString(), credentialUse, IntPtr.Zero,
				authData, IntPtr.Zero, IntPtr.Zero, credentialHandle, out expiry);
			if (ret != 0) {
				// Freed and nulled on failure so Dispose has nothing to release.
				Marshal.FreeHGlobal((IntPtr)credentialHandle);
				credentialHandle = null;
				throw new SSPIException("AcquireCredentialsHandle failed", ret);
			}
		}

	#endregion

	#region Dispose

		unsafe public void Dispose() {

			if (credentialHandle == null) {
				return;
			}
			int ret = FreeCredentialsHandle(credentialHandle);
			// Memory is freed and the pointer cleared before the status check, so even after a
			// failed release a second Dispose returns at once.
			Marshal.FreeHGlobal((IntPtr)credentialHandle);
			credentialHandle = null;
			if (ret != 0) {
				throw new SSPIException("FreeCredentialsHandle failed", ret);
			}
		}

	#endregion
	}
}
