/*
 * Builds a Digest authorization header value in answer to a server challenge. Authenticate gets
 * the credential for the challenged URI and reads the challenge parameters from authData. It then
 * negotiates a qop and builds the A1 and A2 strings with Combine. H and KD hash those strings into
 * the response value, and the static helpers MD5-hash, hex-encode and make a random client nonce.
 * Every unsupported or incomplete case returns null instead of throwing. No state is kept between
 * calls and the nonce count is fixed, so each call produces one stand-alone header.
 */
using System;
using System.Net;
using System.Text;
using System.Security.Cryptography;
using System.Xml.Schema;
using System.Globalization;
using System.Xml.Serialization;

namespace SyncApp.Proxy.Authentication
{
    // http://en.wikipedia.org/wiki/Digest_access_authentication
    // http://www.ietf.org/rfc/rfc2617.txt
    internal class DigestAuth : MyAuthenticationManager.IAuthenticationModule
    {
        internal const string AuthType = "Digest";

        [System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.Assert, Flags=System.Security.Permissions.SecurityPermissionFlag.UnmanagedCode)]
        [System.Security.Permissions.EnvironmentPermissionAttribute(System.Security.Permissions.SecurityAction.Assert, Unrestricted=true)]
        public Authorization Authenticate(string challenge, HttpResponse webResponse, ICredentials credentials, MyAuthenticationManager.AuthenticationData authData)
        {
            // Each early return of null declines the challenge without throwing.
            if (credentials == null)
                return null;

            if (webResponse.ChallangedUri == null)
                return null;

            // Check for an auth-scheme.
            if (!challenge.StartsWith(Signature, StringComparison.InvariantCultureIgnoreCase))
                return null;

            // The credential is looked up for the challenged URI under the lowercase scheme name
            // "digest".
            NetworkCredential nc = credentials.GetCredential(webResponse.ChallangedUri, Signature);
            if (nc == null)
                return null;

            string username = nc.UserName;
            string domain = nc.Domain;
            string password = nc.Password;

            if (string.IsNullOrEmpty(username))
                return null;

            // domain given?
            // The server should treat this as a domain qualified user name. 
            if(!string.IsNullOrEmpty(domain))
                username = String.Format("{0}\\{1}", domain, username);

            // realm is required
            string realm = authData.GetTokenValue("realm");
            string qop = authData.GetTokenValue("qop");
            string nonce = authData.GetTokenValue("nonce");
            string opaque = authData.GetTokenValue("opaque");
            // Defaults apply when the challenge omits these tokens: the text is hashed as UTF-8
            // and MD5 is assumed.
            string charset = authData.GetTokenValue("charset") ?? "UTF-8";
            string algorithm = authData.GetTokenValue("algorithm") ?? "MD5";

            // Any casing of "true" sets stale; an absent token counts as "false".
            bool stale = string.Compare("true", authData.GetTokenValue("stale") ?? "false", StringComparison.InvariantCultureIgnoreCase) == 0;

            // Only a comma-separated list is negotiated. A single qop value is kept as given and
            // checked later, when A2 is built.
            if (qop != null && qop.IndexOf(',') > -1)
            {
                string[] values = Array.ConvertAll(qop.Split(','), v => v.Trim());
                qop = null;

                // Walks s_QOPS in priority order. For "auth, auth-int" the trimmed values are
                // ["auth", "auth-int"], and "auth-int" wins because it is checked first.
                for (int i = 0; i < s_QOPS.Length; i++)
                {
                    for (int j = 0; j < values.Length; j++)
                    {
                        if (IsSame(s_QOPS[i], values [j]))
                        {
                            // The server's own spelling is kept, because the value is both hashed
                            // and echoed back.
                            qop = values [j];
                            break;
                        }
                    }
                    if (qop != null)
                        break;
                }

                // didnt succeed to negotiate the authentication
                if (qop == null)
                    return null;
            }

            // generate a 'nonce'
            string cnonce = GenerateCNonce();
            // "00000001" to "ffffffff"
            string nc_hex = string.Format("{0:x8}", 1);    // currently it will always be 1 for new authentication ...
            // The same absolute URI string is hashed into A2 and sent as the uri field, so the two
            // always agree.
            string uri = webResponse.ChallangedUri.AbsoluteUri;

            // GetEncoding throws for a charset name it does not recognize; it does not return
            // null.
            Encoding enc = Encoding.GetEncoding(charset);

            // A1
            string A1;
            // MD5 gives A1 = user:realm:password. MD5-sess hashes that triple and appends
            // nonce:cnonce. Any other algorithm declines.
            if (IsSame(algorithm, "MD5"))
            {
                A1 = Combine(username, realm, password);
            }
            else if (IsSame(algorithm, "MD5-sess"))
            {
                A1 = Combine(H(enc, username, realm, password), nonce, cnonce);
            }
            else
            {
                return null;
            }

            string A2;
            // With no qop or "auth", A2 is method:uri. "auth-int" appends the hex MD5 of the
            // response's Content bytes. An unknown single qop declines.
            if (qop == null || IsSame(qop, "auth"))
            {
                A2 = Combine(webResponse.Method, uri);
            }
            else if (IsSame(qop, "auth-int"))
            {
                A2 = Combine(webResponse.Method, uri, HexString(Hash(webResponse.Content)));
            }
            else
            {
                return null;
            }

            string response = null;
            // Without qop the response is H(H(A1):nonce:H(A2)). With qop it is
            // H(H(A1):nonce:00000001:cnonce:qop:H(A2)), and each H is 32 lowercase hex characters.
            if (qop == null)
            {
                response = KD(enc, H(enc, A1), Combine(nonce, H(enc, A2)));
            }
            else
            {
                response = KD(enc, H(enc, A1), Combine(nonce, nc_hex, cnonce, qop, H(enc, A2)));
            }

            // Fields follow the scheme word after one space and are separated by commas with no
            // spaces, as in Digest username="u",realm="r",...
            StringBuilder authHeader = new StringBuilder(AuthType);

            authHeader.AppendFormat(" username=\"{0}\"", username);
            authHeader.AppendFormat(",realm=\"{0}\"", realm);
            authHeader.AppendFormat(",nonce=\"{0}\"", nonce);
            authHeader.AppendFormat(",uri=\"{0}\"", uri);
            authHeader.AppendFormat(",response=\"{0}\"", response);

            // algorithm is echoed only when the server sent one, so the MD5 default is never
            // written unasked.
            if (authData.GetTokenValue("algorithm") != null)
                authHeader.AppendFormat(",algorithm={0}", algorithm);

            // cnonce, qop and nc appear only together with a qop, matching the two response
            // formulas above.
            if (qop != null)
                authHeader.AppendFormat(",cnonce=\"{0}\"", cnonce);

            if (opaque != null)
                authHeader.AppendFormat(",opaque=\"{0}\"", opaque);

            if (qop != null)
                authHeader.AppendFormat(",qop={0}", qop);

            if (qop != null)
                authHeader.AppendFormat(",nc={0}", nc_hex);

            return new Authorization(authHeader.ToString());
        }

        public bool CanPreAuthenticate
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Always returns null, consistent with CanPreAuthenticate being false.
        /// </summary>
        public Authorization PreAuthenticate(HttpResponse httpWebRequest, ICredentials credentials)
        {
            return null;
        }

        public string AuthenticationType
        {
            get
            {
                return AuthType;
            }
        }

        /// <summary>
        /// Encodes with the system default code page and decodes the bytes back. If the round trip
        /// changes the text, because a character has no mapping, NotSupportedException is thrown
        /// instead of returning lossy bytes.
        /// </summary>
        internal static byte[] EncodingRightGetBytes(string rawString)
        {
            byte[] buffer = Encoding.Default.GetBytes(rawString);
            string strBin = Encoding.Default.GetString(buffer);

            if (string.Compare(rawString, strBin, false, CultureInfo.InvariantCulture) != 0)
                throw new NotSupportedException();

            return buffer;
        }


        #region Cryptography

        /// <summary>
        /// KD(secret, data) is the hash of "secret:data" after both parts are trimmed.
        /// </summary>
        static string KD(Encoding enc, string secret, string data)
        {
            return H(enc, secret.Trim() + ":" + data.Trim());
        }

        /// <summary>
        /// Trims every part and joins the parts with ':', so (" a", "b ") gives "a:b". No parts
        /// gives the empty string.
        /// </summary>
        static string Combine(params string[] s)
        {
            if (s == null || s.Length == 0)
                return string.Empty;

            string v = s [0].Trim();
            for (int i = 1; i < s.Length; i++)
                v += ":" + s [i].Trim();

            return v;
        }

        /// <summary>
        /// Joins the parts with Combine, encodes them in the given charset and returns the MD5
        /// digest as hex.
        /// </summary>
        static string H(Encoding enc, params string[] data)
        {
            byte[] buffer = enc.GetBytes(Combine(data));
            return HexString(Hash(buffer));
        }

        /// <summary>
        /// A new MD5 instance is created per call, so no hasher is shared between threads.
        /// </summary>
        static byte[] Hash(byte[] buffer)
        {
            using (MD5 hasher = MD5.Create())
            {
                return hasher.ComputeHash(buffer);
            }
        }

        /// <summary>
        /// Takes 16 bytes from the cryptographic random generator, giving a 32-character hex client
        /// nonce.
        /// </summary>
        static string GenerateCNonce()
        {
            byte[] buffer = new byte[16];
            using (RandomNumberGenerator r = RandomNumberGenerator.Create())
            {
                r.GetBytes(buffer);
            }

            return HexString(buffer);
        }

        /// <summary>
        /// Writes two lowercase hex digits per byte, so 0x0A becomes "0a". Null or empty input
        /// gives the empty string.
        /// </summary>
        static string HexString(byte[] data)
        {
            if (data == null || data.Length == 0)
                return string.Empty;

            StringBuilder sb = new StringBuilder(2 * data.Length);

            for (int i = 0; i < data.Length; i++)
                sb.AppendFormat("{0:x2}", data [i]);

            return sb.ToString();
        }

        #endregion

        /// <summary>
        /// Static initializers run in text order, so SignatureSize must stay declared below
        /// Signature. Signature is the lowercase "digest" used for the prefix test and the
        /// credential lookup.
        /// </summary>
        internal static string Signature = DigestAuth.AuthType.ToLower(CultureInfo.InvariantCulture);
        internal static int SignatureSize = DigestAuth.Signature.Length;

        /// <summary>
        /// Null on either side never matches; otherwise the comparison ignores case.
        /// </summary>
        static bool IsSame(string s1, string s2)
        {
            if (s1 == null || s2 == null)
                return false;

            return string.Compare(s1, s2, StringComparison.InvariantCultureIgnoreCase) == 0;
        }

        /// <summary>
        /// Order sets preference: auth-int is tried before auth.
        /// </summary>
        internal static readonly string[] s_QOPS = {"auth-int", "auth"}; // prioritized ...
    }
}
