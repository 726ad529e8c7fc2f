/*
 * Answers a Basic proxy challenge for MyAuthenticationManager, turning the caller's credentials
 * into the header value; a null result means this module does not answer.
 */
using System;
using System.Net;
using System.Globalization;

namespace SyncApp.Proxy.Authentication
{
    /// <summary>
    /// Basic authentication (RFC 2617): "Basic " and base64 of "user:password".
    /// </summary>
    internal class BasicAuth : MyAuthenticationManager.IAuthenticationModule
    {
        internal const string AuthType = "Basic";

        /// <summary>
        /// Returns null when there are no credentials, no challenged URI, no user name, or the
        /// challenge is not basic.
        /// </summary>
        public Authorization Authenticate(string challenge, HttpResponse webResponse, ICredentials credentials, MyAuthenticationManager.AuthenticationData authData)
        {
            if (credentials == null || webResponse.ChallangedUri == null)
                return null;

            // The test ignores case, so a challenge starting "Basic realm=..." or "BASIC" matches
            // the lowercase Signature.
            if (!challenge.StartsWith(Signature, StringComparison.InvariantCultureIgnoreCase))
                return null;

            NetworkCredential nc = credentials.GetCredential(webResponse.ChallangedUri, Signature);
            if (nc == null || string.IsNullOrEmpty(nc.UserName))
                return null;

            string username = nc.UserName;
            // With domain CORP and user ann the text encoded is "CORP\ann:" followed by the
            // password.
            if (!string.IsNullOrEmpty(nc.Domain))
                username = String.Format("{0}\\{1}", nc.Domain, username);

            // The bytes are made with DigestAuth's encoding helper, so both modules encode names
            // and passwords the same way.
            byte[] bytes = DigestAuth.EncodingRightGetBytes(username + ":" + nc.Password);
            return new Authorization(AuthType + " " + Convert.ToBase64String(bytes));
        }

        public string AuthenticationType
        {
            get
            {
                return AuthType;
            }
        }

        /// <summary>
        /// Lowercased with the invariant culture, so Signature is "basic" whatever the user's
        /// locale.
        /// </summary>
        internal static string Signature = BasicAuth.AuthType.ToLower(CultureInfo.InvariantCulture);
    }
}
