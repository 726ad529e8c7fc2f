/*
 * Drives the client side of an SSPI handshake through InitializeSecurityContext. The constructor
 * makes the first call with no input, and each Initialize call feeds the server's reply back into
 * the same native context handle inherited from Context. After every call the output token is
 * copied into the managed token field and its native buffer is freed. continueProcessing then says
 * whether another round is needed.
 */
using System;
using System.Runtime.InteropServices;

namespace GARNOTIA.Security.SSPI {
	/// <summary>
	/// The client side of an exchange: each call takes the server's last token and leaves the
	/// next one to send in Token, until ContinueProcessing is false.
	/// </summary>
	public class ClientContext: Context {

		[Flags]
		public enum ContextAttributeFlags: uint {
			None = 0,
			Delegate = 0x00000001,
			MutualAuth = 0x00000002,
			ReplayDetect = 0x00000004,
			SequenceDetect = 0x00000008,
			Confidentiality = 0x00000010,
			Connection = 0x00000800,
			Integrity = 0x00010000
		}

		const UInt32 ISC_REQ_ALLOCATE_MEMORY = 0x00000100;
		const UInt32 SECURITY_NATIVE_DREP = 0x00000010;
		const UInt32 SECBUFFER_VERSION = 0;
		const UInt32 SECBUFFER_TOKEN = 2;
		const int SEC_I_CONTINUE_NEEDED = 0x00090312;

		[StructLayout(LayoutKind.Sequential)]
		unsafe struct SecBuffer {
			public UInt32 cbBuffer;
			public UInt32 BufferType;
			public byte* pvBuffer;
		}

		[StructLayout(LayoutKind.Sequential)]
		unsafe struct SecBufferDesc {
			public UInt32 ulVersion;
			public UInt32 cBuffers;
			public SecBuffer* pBuffers;
		}

	#region Member Variables
		string targetSpn;
		UInt32 contextRequest;
	#endregion

	#region Native Methods

		[DllImport("secur32.dll", CharSet = CharSet.Auto)]
		unsafe private static extern int InitializeSecurityContext(_SecHandle* phCredential,
			_SecHandle* phContext, string pszTargetName, UInt32 fContextReq, UInt32 Reserved1,
			UInt32 TargetDataRep, SecBufferDesc* pInput, UInt32 Reserved2, _SecHandle* phNewContext,
			SecBufferDesc* pOutput, out UInt32 pfContextAttr, out Int64 ptsExpiry);

		[DllImport("secur32.dll")]
		unsafe private static extern int FreeContextBuffer(byte* pvContextBuffer);

	#endregion

	#region Constructor

		public ClientContext(ClientCredential credential, string targetSpn, ContextAttributeFlags flags)
			: base(credential) {

			this.targetSpn = targetSpn;
			// The package allocates the output token, freed once it is copied into Token.
			contextRequest = (UInt32)flags | ISC_REQ_ALLOCATE_MEMORY;
			// The first call has no server token; with flags MutualAuth | Confidentiality (0x12)
			// the request sent is 0x112.
			CallInitializeSecurityContext(null);
		}

	#endregion

	#region Methods

		unsafe public void Initialize(byte[] serverToken) {

			// A null handle means the context was disposed.
			if (contextHandle == null) {
				throw new ObjectDisposedException(GetType().Name);
			}
			CallInitializeSecurityContext(serverToken);
		}

		/// <summary>
		/// The first call (no context yet) passes no context and no input; later ones pass both.
		/// </summary>
		unsafe private void CallInitializeSecurityContext(byte[] serverToken) {

			int ret;
			UInt32 attributes;
			Int64 expiry;
			// An all-zero handle means no call has filled it yet, so the handle must start zeroed.
			bool first = contextHandle->dwLower == 0 && contextHandle->dwUpper == 0;
			// outBuffer is a local, so the output descriptor is valid only during this call; the
			// package fills in its pointer and length.
			SecBuffer outBuffer = new SecBuffer();
			SecBufferDesc output = new SecBufferDesc();
			outBuffer.BufferType = SECBUFFER_TOKEN;
			output.ulVersion = SECBUFFER_VERSION;
			output.cBuffers = 1;
			output.pBuffers = &outBuffer;

			// Pinning keeps the token's address fixed while native code reads it; a null token
			// pins to a null pointer.
			fixed (byte* inToken = serverToken) {
				SecBuffer inBuffer = new SecBuffer();
				SecBufferDesc input = new SecBufferDesc();
				inBuffer.BufferType = SECBUFFER_TOKEN;
				inBuffer.cbBuffer = serverToken == null ? 0 : (UInt32)serverToken.Length;
				inBuffer.pvBuffer = inToken;
				input.ulVersion = SECBUFFER_VERSION;
				input.cBuffers = 1;
				input.pBuffers = &inBuffer;
				// The same handle is passed as the new context, so each round updates it in place.
				ret = InitializeSecurityContext(credential.credentialHandle, first ? null : contextHandle,
					targetSpn, contextRequest, 0, SECURITY_NATIVE_DREP, serverToken == null ? null : &input,
					0, contextHandle, &output, out attributes, out expiry);
			}

			// Cleared first so a round with no output leaves no stale token; the copy and free run
			// before the status check so a failed call does not keep its native buffer.
			token = null;
			if (outBuffer.pvBuffer != null) {
				token = new byte[outBuffer.cbBuffer];
				Marshal.Copy((IntPtr)outBuffer.pvBuffer, token, 0, token.Length);
				FreeContextBuffer(outBuffer.pvBuffer);
			}
			// Zero means the exchange is complete; any status other than continue-needed is an
			// error.
			if (ret != 0 && ret != SEC_I_CONTINUE_NEEDED) {
				throw new SSPIException("InitializeSecurityContext failed", ret);
			}
			contextAttributes = attributes;
			continueProcessing = ret == SEC_I_CONTINUE_NEEDED;
		}

	#endregion
	}
}
