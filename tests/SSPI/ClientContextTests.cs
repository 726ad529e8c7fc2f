/*
 * Exercises ClientContext against a secur32 whose tokens follow a fixed three-message layout. The
 * test builds the expected tokens itself, drives one exchange, and then proves that Dispose
 * released the native handles by calling the release functions again through its own P/Invoke
 * declarations. Probe exposes the context handle, and Unestablished is a context with no exchange.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using GARNOTIA.Security.SSPI;
using Xunit;

namespace Tests.SSPI
{
    public class ClientContextTests
    {
        const int SEC_E_INVALID_HANDLE = unchecked((int)0x80090301);

        /// <summary>
        /// Declared here so the test can release copies of the handles after Dispose; releasing a
        /// freed handle again gives SEC_E_INVALID_HANDLE.
        /// </summary>
        [DllImport("secur32.dll")]
        static extern int FreeCredentialsHandle(ref _SecHandle phCredential);

        [DllImport("secur32.dll")]
        static extern int DeleteSecurityContext(ref _SecHandle phContext);

        /// <summary>A ClientContext whose native handle the test can read.</summary>
        class Probe : ClientContext
        {
            public Probe(ClientCredential credential) : base(credential, "HTTP/proxy.test", ContextAttributeFlags.None) { }
            /// <summary>
            /// Copies the handle out of the base class's pointer so it can still be used after
            /// Dispose.
            /// </summary>
            public unsafe _SecHandle Handle { get { return *contextHandle; } }
        }

        /// <summary>A context on which no exchange has started: its handle halves are zero.</summary>
        class Unestablished : Context
        {
            public Unestablished(Credential credential) : base(credential) { }
        }

        static byte[] Message(byte type, byte[] body)
        {
            // Token layout: the 8-byte signature, a message type byte, then the body.
            return Encoding.ASCII.GetBytes("STUBSSP\0").Concat(new[] { type }).Concat(body).ToArray();
        }

        static string Env(string name)
        {
            string value = Environment.GetEnvironmentVariable(name);
            // Empty variables count as unset so the ?? fallbacks apply.
            return string.IsNullOrEmpty(value) ? null : value;
        }

        [Theory]
        [InlineData(Credential.Package.NTLM, "alice", "pässwörd", "CORP")]
        [InlineData(Credential.Package.Negotiate, null, null, null)]
        public unsafe void ExchangeEndsWithIdentityAndResponseAndDisposeReleasesHandles(
            Credential.Package package, string user, string password, string domain)
        {
            ClientCredential credential;
            if (user != null)
                credential = new ClientCredential(package, user, password.GetSecureString(), domain);
            else
            {
                credential = new ClientCredential(package);
                // the logged-on user, as the secur32 stand-in defines it
                user = Env("SSPI_STUB_USER") ?? Env("USER") ?? "user";
                domain = Env("SSPI_STUB_DOMAIN") ?? "WORKGROUP";
                password = Env("SSPI_STUB_PASSWORD") ?? "";
            }
            // The credential handle is copied before the context exists so it can be checked once
            // Dispose has freed it.
            _SecHandle credentialHandle = *credential.credentialHandle;
            var context = new Probe(credential);
            Assert.True(context.ContinueProcessing);
            // The first token is type 1 with the package name as its body, and the exchange still
            // wants another round.
            Assert.Equal(Message(1, Encoding.ASCII.GetBytes(package.ToString())), context.Token);

            byte[] nonce = new byte[8];
            new Random().NextBytes(nonce);
            // A type-2 message with a random 8-byte nonce finishes the exchange.
            context.Initialize(Message(2, nonce));
            Assert.False(context.ContinueProcessing);

            // The expected type-3 body is a 64-bit hash that xors in each byte of the nonce and
            // then of the UTF-8 password, multiplying after each byte and wrapping because ulong
            // arithmetic is unchecked. BinaryWriter writes it little-endian, followed by user and
            // domain, each as a 16-bit UTF-8 byte length and then the bytes.
            ulong hash = 0xcbf29ce484222325;
            foreach (byte b in nonce.Concat(Encoding.UTF8.GetBytes(password)))
                hash = (hash ^ b) * 0x100000001b3;
            var expected = new MemoryStream();
            var writer = new BinaryWriter(expected);
            writer.Write(hash);
            foreach (string s in new[] { user, domain })
            {
                writer.Write((ushort)Encoding.UTF8.GetByteCount(s));
                writer.Write(Encoding.UTF8.GetBytes(s));
            }
            Assert.Equal(Message(3, expected.ToArray()), context.Token);

            _SecHandle contextHandle = context.Handle;
            // Dispose also frees the credential: releasing either copy again fails with the
            // invalid-handle code, and the disposed context rejects Token and Initialize.
            context.Dispose();
            Assert.Equal(SEC_E_INVALID_HANDLE, DeleteSecurityContext(ref contextHandle));
            Assert.Equal(SEC_E_INVALID_HANDLE, FreeCredentialsHandle(ref credentialHandle));
            Assert.Throws<ObjectDisposedException>(() => context.Token);
            Assert.Throws<ObjectDisposedException>(() => context.Initialize(nonce));
        }

        [Fact]
        public void FailedCallsThrowSSPIExceptionWithTheirCode()
        {
            // An unavailable package fails in the credential constructor, and ErrorCode carries
            // the code.
            var e = Assert.Throws<SSPIException>(() => new ClientCredential(Credential.Package.Kerberos));
            Assert.Equal(unchecked((int)0x80090305), e.ErrorCode); // SEC_E_SECPKG_NOT_FOUND

            var context = new Probe(new ClientCredential(Credential.Package.NTLM));
            // A type-1 message where a challenge is expected is rejected.
            e = Assert.Throws<SSPIException>(() => context.Initialize(Message(1, new byte[8])));
            Assert.Equal(unchecked((int)0x80090308), e.ErrorCode); // SEC_E_INVALID_TOKEN

            // a context already deleted makes Dispose's DeleteSecurityContext fail
            _SecHandle handle = context.Handle;
            // Deleting the context behind the class's back succeeds with 0, so Dispose's own
            // delete then fails and Dispose throws.
            Assert.Equal(0, DeleteSecurityContext(ref handle));
            e = Assert.Throws<SSPIException>(() => context.Dispose());
            Assert.Equal(SEC_E_INVALID_HANDLE, e.ErrorCode);

            // with no context established there is nothing to delete
            var unestablished = new Unestablished(new ClientCredential(Credential.Package.NTLM));
            // Disposing a context whose handle halves are zero does not throw, and the context
            // still counts as disposed afterwards.
            unestablished.Dispose();
            Assert.Throws<ObjectDisposedException>(() => unestablished.Token);
        }
    }
}
