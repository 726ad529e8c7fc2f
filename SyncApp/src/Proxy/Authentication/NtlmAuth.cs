/*
 * Runs the NTLM challenge-response exchange with SSPI client contexts kept per service principal
 * name between requests. Authenticate decodes the server's single base64 token if there is one and
 * reuses or creates the context for the challenged URI's SPN. It advances that context with the
 * token and returns "NTLM <base64>" for the next request. Once the context needs no more legs, it
 * is removed and disposed, and Authorization receives true as its second argument. The flow
 * matches the Negotiate module apart from the SSPI package, the credential lookup name and the
 * header prefix.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Globalization;
using System.Runtime.CompilerServices;
using SyncApp.Proxy.Authentication;
using SyncApp.Logging;
using GARNOTIA.Security.SSPI;

namespace SyncApp.Proxy.Authentication
{
    internal class NtlmAuth : MyAuthenticationManager.IAuthenticationModule
    {
        internal const string AuthType = "NTLM";
        /// <summary>
        /// Static fields initialize in declaration order, so SignatureSize must follow Signature,
        /// whose Length it reads.
        /// </summary>
        internal static string Signature = NtlmAuth.AuthType.ToLower(CultureInfo.InvariantCulture);
        internal static int SignatureSize = NtlmAuth.Signature.Length;

        #region IAuthenticationModule Members

        public bool CanPreAuthenticate
        {
            get
            {
                return false;
            }
        }

        public string AuthenticationType
        {
            get
            {
                return NtlmAuth.AuthType;
            }
        }

        #endregion

        /// <summary>
        /// Holds the in-progress context for each SPN under its upper-cased form. Dictionary.Add
        /// rejects a duplicate key, which is why a new context is added only after a miss or a
        /// removal.
        /// </summary>
        private Dictionary<string, ClientContext> ClientContextList = new Dictionary<string, ClientContext>();

        private void RemoveContext(string spn)
        {
            lock (ClientContextList)
            {
                ClientContextList.Remove(spn.ToUpper());
            }
        }

        private void AddContext(string spn, ClientContext context)
        {
            lock (ClientContextList)
            {
                ClientContextList.Add(spn.ToUpper(), context);
            }
        }

        private bool GetContext(string spn, out ClientContext context)
        {
            bool ret;
            lock (ClientContextList)
            {
                ret = ClientContextList.TryGetValue(spn.ToUpper(), out context);
            }
            return ret;
        }

        #region IAuthenticationModule Members

        // One call at a time: the look-up, replacement and use of the SPN's context must not
        // interleave with another request's.
        [MethodImpl(MethodImplOptions.Synchronized)]
        public Authorization Authenticate(string challange, HttpResponse response, ICredentials credentials,
            MyAuthenticationManager.AuthenticationData authData)
        {
            byte[] securityToken = null;

            // The server's blob is read only when exactly one token follows the scheme; otherwise
            // securityToken stays null.
            if (authData.Tokens.Count == 1)
                securityToken = Convert.FromBase64String(authData.Tokens[0].Name);

            string spn = SPNFromUri(response.ChallangedUri);
            MyAuthenticationManager.LogFormat(LogLevel.Info, "Attempting authentication for SPN = {0}", spn);

            ClientContext context;
            if (!GetContext(spn, out context))
                context = null;

            // Either no context is stored for this SPN, or the server sent no token, which starts
            // the exchange over. In both cases any existing context is disposed and replaced.
            if (context == null || securityToken == null)
            {

                if (context != null)
                {
                    RemoveContext(spn);

                    context.Dispose();
                    context = null;
                }

                ClientCredential sec_cred = null;
                NetworkCredential nc = credentials as NetworkCredential;

                // An explicit NetworkCredential with a user name takes precedence. Otherwise the
                // credentials are queried for this URI under "NTLM", and if there is still no user
                // name, the package-only credential is built.
                if (credentials != null)
                {
                    if (nc == null || string.IsNullOrEmpty(nc.UserName))
                    {
                        nc = credentials.GetCredential(response.ChallangedUri, NtlmAuth.AuthType);
                    }
                }

                if (nc != null && !string.IsNullOrEmpty(nc.UserName))
                {
                    sec_cred = new ClientCredential(Credential.Package.NTLM, nc.UserName, nc.Password.GetSecureString(), nc.Domain);
                }
                else
                {
                    sec_cred = new ClientCredential(Credential.Package.NTLM);
                }

                ClientContext.ContextAttributeFlags flags = ClientContext.ContextAttributeFlags.None;

                context = new ClientContext(sec_cred, spn, flags);

                AddContext(spn, context);
            }

            if (securityToken != null)
                context.Initialize(securityToken);

            string nextHeader = null;
            // When no server token was supplied, the fresh context's existing Token is what gets
            // sent; a null Token gives a null header.
            bool is_continue = context.ContinueProcessing;

            if (context.Token != null)
                nextHeader = NtlmAuth.AuthType + " " + Convert.ToBase64String(context.Token);

            // Once the context reports completion, it is removed and disposed so that the SPN's
            // next challenge begins anew.
            if (!is_continue)
            {
                RemoveContext(spn);

                context.Dispose();
                context = null;
            }

            return new Authorization(nextHeader, !is_continue);
        }

        /// <summary>
        /// Replaces every NUL character with '-', leaving the length unchanged.
        /// </summary>
        string IntoText(string text)
        {
            return text.Replace('\0','-');
        }

        public static string SPNFromUri(Uri uri)
        {
            if (uri.IsDefaultPort)
                return uri.Scheme.ToUpper() + "/" + TryToQualifyName(uri.Host);
            else
                return uri.Scheme.ToUpper() + "/" + TryToQualifyName(uri.Host) + ":" + uri.Port;
        }

        /// <summary>
        /// A DNS lookup supplies the canonical host name. Any exception is logged, and the original
        /// host string is returned.
        /// </summary>
        static string TryToQualifyName(string host)
        {
            try
            {
                return System.Net.Dns.GetHostEntry(host).HostName;
            }
            catch (Exception ex)
            {
                MyAuthenticationManager.LogFormat(LogLevel.Error, "Failed to qualify name for SPN: {0}", ex.Message);
                return host;
            }
        }
        #endregion
    }
}
