/*
 * Carries out a multi-leg Negotiate handshake through SSPI client contexts, one per service
 * principal name derived from the challenged URI. Each call decodes the server's token and either
 * reuses the SPN's pending context or starts a fresh one from the supplied or looked-up
 * credentials. It feeds the token in and returns the next "Negotiate <base64>" header. A context
 * stays in ClientContextList between calls until it reports no further processing. It is then
 * removed and disposed, and Authorization receives true as its second argument.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Globalization;
using System.Runtime.CompilerServices;
using GARNOTIA.Security.SSPI;
using SyncApp.Logging;
using SyncApp.Proxy.Authentication;

namespace SyncApp.Proxy.Authentication
{
    internal class NegotiateAuth : MyAuthenticationManager.IAuthenticationModule
    {
        internal const string AuthType = "Negotiate";
        /// <summary>
        /// SignatureSize reads Signature, and static fields initialize in text order, so the two
        /// declarations must keep this order.
        /// </summary>
        internal static string Signature = NegotiateAuth.AuthType.ToLower(CultureInfo.InvariantCulture);
        internal static int SignatureSize = NegotiateAuth.Signature.Length;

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
                return NegotiateAuth.AuthType;
            }
        }

        #endregion

        /// <summary>
        /// Keys are upper-cased SPNs, so lookups ignore case. Add throws on a duplicate key, so a
        /// context is added only when none exists for that SPN or the old one was just removed.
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

            // Exactly one token is taken as the server's base64 blob. A bare "Negotiate"
            // challenge, or several tokens, leaves securityToken null.
            if (authData.Tokens.Count == 1)
                securityToken = Convert.FromBase64String(authData.Tokens[0].Name);

            string spn = SPNFromUri(response.ChallangedUri);
            MyAuthenticationManager.LogFormat(LogLevel.Info, "Attempting authentication for SPN = {0}", spn);

            ClientContext context;
            if (!GetContext(spn, out context))
                context = null;

            // A missing server token restarts the handshake even when a context exists, and the
            // old context is removed and disposed first.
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

                // A NetworkCredential that has a user name is used directly. Otherwise the
                // credentials are asked for an entry for this URI under "Negotiate".
                if (credentials != null)
                {
                    if (nc == null || string.IsNullOrEmpty(nc.UserName))
                    {
                        nc = credentials.GetCredential(response.ChallangedUri, NegotiateAuth.AuthType);
                    }
                }

                if (nc != null && !string.IsNullOrEmpty(nc.UserName))
                {
                    sec_cred = new ClientCredential(Credential.Package.Negotiate, nc.UserName, nc.Password.GetSecureString(), nc.Domain);
                }
                else
                {
                    // Without a user name, the package-only ClientCredential constructor is used.
                    sec_cred = new ClientCredential(Credential.Package.Negotiate);
                }

                ClientContext.ContextAttributeFlags flags = ClientContext.ContextAttributeFlags.None;

                context = new ClientContext(sec_cred, spn, flags);

                AddContext(spn, context);
            }

            if (securityToken != null)
                context.Initialize(securityToken);

            string nextHeader = null;
            // ContinueProcessing and Token are read after any Initialize call. A fresh context
            // with no server token contributes whatever Token it already holds, and a null Token
            // gives a null header.
            bool is_continue = context.ContinueProcessing;

            if (context.Token != null)
                nextHeader = "Negotiate " + Convert.ToBase64String(context.Token);

            // A finished context is dropped, so the next challenge for this SPN starts a new one.
            if (!is_continue)
            {
                RemoveContext(spn);
                context.Dispose();
                context = null;
            }

            return new Authorization(nextHeader, !is_continue);
        }

        /// <summary>
        /// Produces, for example, "HTTP/&lt;qualified host&gt;" for a default port or
        /// "HTTP/&lt;qualified host&gt;:8080" otherwise, with the scheme upper-cased.
        /// </summary>
        public static string SPNFromUri(Uri uri)
        {
            if (uri.IsDefaultPort)
                return uri.Scheme.ToUpper() + "/" + TryToQualifyName(uri.Host);
            else
                return uri.Scheme.ToUpper() + "/" + TryToQualifyName(uri.Host) + ":" + uri.Port;
        }

        /// <summary>
        /// Resolves the host through DNS to its canonical name. On any failure it logs the error
        /// and keeps the name as given.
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
