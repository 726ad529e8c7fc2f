/*
 * Base class for one SSPI security context: it holds a native context handle in unmanaged memory,
 * the credential it was built with, the latest token and whether the handshake should continue.
 * Subclasses fill the protected fields, and the public properties read them but throw
 * ObjectDisposedException once disposed. Dispose(true) disposes the credential, then deletes and
 * frees the native handle.
 */
using System;
using System.Collections.Specialized;
using System.Runtime.InteropServices;

namespace GARNOTIA.Security.SSPI {
	public abstract class Context: IDisposable {

	#region Member Variables
		protected Credential credential;
		unsafe protected _SecHandle* contextHandle;
		protected byte[] token;
		protected bool continueProcessing;
		protected UInt32 contextAttributes;
		bool disposed;
	#endregion

	#region Native Methods

		[DllImport("secur32.dll")]
		unsafe private static extern int DeleteSecurityContext(_SecHandle* phContext);

	#endregion

	#region Constructor

		unsafe public Context(Credential credential) {
	
			disposed = false;
			token = null;
			continueProcessing = true;
			contextAttributes = 0;
			// Unmanaged memory does not move, so this pointer stays valid for native calls; both
			// halves start at zero, which ReleaseContext reads as no context to delete.
			contextHandle = (_SecHandle*)Marshal.AllocHGlobal(sizeof(_SecHandle));
			contextHandle->dwLower = 0;
			contextHandle->dwUpper = 0;
			this.credential = credential;
		}

	#endregion

	#region Destructor and Dispose

		private void ReleaseAll() {

			// clean up managed resources
			if (credential != null) {
				credential.Dispose();
			}
			credential = null;

			// clean up unmanaged resources
			ReleaseContext();
		}

		unsafe private void ReleaseContext() {

			int ret;

			if (contextHandle == null) {
				disposed = true;
				return;
			}
			
			// clean up unmanaged resources; zero halves mean there is no context to delete
			ret = (contextHandle->dwLower == 0 && contextHandle->dwUpper == 0) ? 0 : DeleteSecurityContext(contextHandle);
			// The memory is freed and the pointer nulled before any error is thrown, so a second
			// call returns early at the null check instead of freeing twice.
			Marshal.FreeHGlobal((IntPtr)contextHandle);
			contextHandle = null;
			if (ret != 0) {
				throw new SSPIException("DeleteSecurityContext failed", ret);
			}
			disposed = true;
		}

	#endregion

	#region Properties

		public Credential Credential {
			get {
				if (disposed) {
					throw new ObjectDisposedException(GetType().Name);
				}
				return credential;
			}
		}

		public StringCollection ContextAttributes {
			get {
				if (disposed) {
					throw new ObjectDisposedException(GetType().Name);
				}
				return null;
			}
		}
		
		public byte[] Token {
			get {
				if (disposed) {
					throw new ObjectDisposedException(GetType().Name);
				}
				return token;
			}
		}

		public bool ContinueProcessing {
			get {
				if (disposed) {
					throw new ObjectDisposedException(GetType().Name);
				}
				return continueProcessing;
			}
		}
	#endregion

	#region Overrides and Events

		/// <summary>
		/// When disposing is false, only the native handle is released and the credential is not
		/// touched.
		/// </summary>
		protected virtual void Dispose(bool disposing) {

			if (disposing) {
				ReleaseAll();
			} else {
				ReleaseContext();
			}
		}

		public void Dispose() {

			Dispose(true);	
			GC.SuppressFinalize(this);
		}
		
	#endregion
	}
}
