using System;
using System.Runtime.InteropServices;
using System.Security;

namespace GARNOTIA.Security.SSPI {
	/// <summary>
	/// An outbound credential: the caller's logon, or an explicit user, password and domain.
	/// </summary>
	public class ClientCredential: Credential {

		const UInt32 SECPKG_CRED_OUTBOUND = 2;
		const int SEC_WINNT_AUTH_IDENTITY_UNICODE = 2;

		[StructLayout(LayoutKind.Sequential)]
		struct SEC_WINNT_AUTH_IDENTITY {
			public IntPtr User;
			public int UserLength;
			public IntPtr Domain;
			public int DomainLength;
			public IntPtr Password;
			public int PasswordLength;
			public int Flags;
		}

	#region Constructor

		public ClientCredential(Package package) {

			Acquire(package, SECPKG_CRED_OUTBOUND, IntPtr.Zero);
		}

		/// <summary>
		/// The identity is passed in UTF-16; the package copies it, so it is wiped and freed here.
		/// </summary>
		unsafe public ClientCredential(Package package, string user, SecureString password, string domain) {

			SEC_WINNT_AUTH_IDENTITY identity = new SEC_WINNT_AUTH_IDENTITY();
			identity.User = Marshal.StringToHGlobalUni(user);
			identity.UserLength = user.Length;
			identity.Domain = Marshal.StringToHGlobalUni(domain);
			identity.DomainLength = domain == null ? 0 : domain.Length;
			identity.Password = Marshal.SecureStringToGlobalAllocUnicode(password);
			identity.PasswordLength = password.Length;
			identity.Flags = SEC_WINNT_AUTH_IDENTITY_UNICODE;
			try {
				Acquire(package, SECPKG_CRED_OUTBOUND, (IntPtr)(&identity));
			} finally {
				Marshal.FreeHGlobal(identity.User);
				Marshal.FreeHGlobal(identity.Domain);
				Marshal.ZeroFreeGlobalAllocUnicode(identity.Password);
			}
		}

	#endregion
	}
}
