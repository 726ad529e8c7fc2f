/*
 * Handles HTTP and proxy authentication for web requests. A process-wide CredentialCache is filled
 * in the static constructor from credentials saved in the operating system store under a fixed
 * prefix, and new credentials are written back to that store on request. LoadData parses
 * Proxy-Authenticate and WWW-Authenticate challenge headers into AuthenticationData entries, each
 * a scheme plus name/value tokens; Authenticate and GetAuthData then match those entries against
 * the registered modules by signature. AssignProxyDetails sets up a WebClient's proxy from
 * Settings and runs the caller's request. On a 407 it prompts for credentials and retries until
 * the call succeeds or the prompt is cancelled. Every add to or remove from the shared cache
 * happens while holding a lock on the cache object.
 */
using System;
using System.Collections.Generic;
using System.Net;
using SyncApp.Logging;
using System.Windows.Forms;
using SyncApp.Proxy;
using GARNOTIA.Security;
namespace SyncApp.Proxy.Authentication
{
    /// <summary>
    /// Static-only manager: all state lives in static fields shared by every caller in the process.
    /// </summary>
    public class MyAuthenticationManager
    {
        /// <summary>
        /// A scheme handler receives the raw challenge text, the response, the credentials and the
        /// parsed challenge data. It returns null when it cannot build an Authorization, and the
        /// dispatcher then tries the next matching entry.
        /// </summary>
        public interface IAuthenticationModule
        {
            string AuthenticationType
            {
                get;
            }
            /// <summary>
            /// Returns the authentication message (if any), this should be sent as the http header value. Returns null if unable to get authentication message.
            /// </summary>
            /// <param name="challange">Reply to paramater.</param>
            /// <param name="response">The response from the server, wrapped up.</param>
            /// <param name="credentials">The credentials to use.</param>
            /// <param name="authData">Data about autherization.</param>
            Authorization Authenticate(string challange, HttpResponse response, ICredentials credentials, AuthenticationData authData);
        }

        /// <summary>
        /// One name/value pair parsed from a challenge. Value can be null when the token had no "="
        /// or ended in a trailing "=" or "==".
        /// </summary>
        public class AuthDataToken
        {
            public string Name
            {
                get;
                private set;
            }
            public string Value
            {
                get;
                private set;
            }
            internal AuthDataToken(string name, string value)
            {
                this.Name = name;
                this.Value = value;
            }
            /// <summary>
            /// Renders the pair in quoted challenge form, e.g. realm="proxy".
            /// </summary>
            public override string ToString()
            {
                return string.Format("{0}=\"{1}\"", Name, Value);
            }
        }
        /// <summary>
        /// One parsed challenge: the scheme name, its tokens in header order, and the header it
        /// came from, so a module can reread the raw value.
        /// </summary>
        public class AuthenticationData
        {
            public string AuthType
            {
                get;
                private set;
            }
            public IList<AuthDataToken> Tokens
            {
                get;
                private set;
            }
            public HttpHeader Header
            {
                get;
                private set;
            }
            internal AuthenticationData(string authType, IList<AuthDataToken> tokens, HttpHeader header)
            {
                this.AuthType = authType;
                this.Tokens = tokens;
                this.Header = header;
            }
            /// <summary>
            /// Case-insensitive lookup that returns the first token with a matching name. It
            /// returns null when the list is null or empty, or when no name matches, so callers
            /// such as the realm lookup fall back with ??.
            /// </summary>
            internal string GetTokenValue(string name)
            {
                if (Tokens == null || Tokens.Count == 0)
                    return null;
                for (int i = 0; i < Tokens.Count; i++)
                {
                    if (string.Compare(Tokens[i].Name, name, StringComparison.InvariantCultureIgnoreCase) == 0)
                        return Tokens[i].Value;
                }
                return null;
            }
        }
        /// <summary>
        /// Credentials added through prompts or defaults are not saved unless the caller passes
        /// save explicitly.
        /// </summary>
        private const bool DEFAULT_SAVEOPTION = true;
        /// <summary>
        /// Saved store entries are named "{prefix}_{authType}_{uri}". This prefix, plus a wildcard,
        /// selects them when loading, listing and clearing.
        /// </summary>
        private static readonly string CREDENTIAL_PREFIX = "GpsLogBook";
        private static readonly string CREDENTIAL_COMMENT = "Credential used by GPS Log Book Sync.";
        private static readonly GARNOTIA.Security.CredentialPersistence CREDENTIAL_PERSISTENCE = GARNOTIA.Security.CredentialPersistence.LocalComputer;
        /// <summary>
        /// Keyed by each module's Signature, which is compared case-insensitively with the scheme
        /// name parsed from a challenge.
        /// </summary>
        private static Dictionary<string, IAuthenticationModule> s_AuthenticationModules;
        /// <summary>
        /// Shared by every WebClient this class configures. The cache object itself is the lock
        /// target for all changes.
        /// </summary>
        private static CredentialCache s_Credentials = new CredentialCache();
        private static ILog s_log;
        public static CredentialCache Credentials { get { return s_Credentials; } }
        /// <summary>
        /// Read view of one saved store entry, used for listing and deleting saved credentials. It
        /// owns the underlying store handle and releases it in Dispose.
        /// </summary>
        public class ReadOnlyCredential : IDisposable
        {
            Credential _Credential;
            public string Username { get { return _Credential.UserName; } }
            public DateTime DateLastSaved { get { return _Credential.LastWriteTime; } }
            public string Description { get { return _Credential.Description; } }
            public string Url { get; private set; }
            public string AuthType { get; private set; }
            /// <summary>
            /// Only GetCredentials creates instances. The target name must follow the
            /// "{prefix}_{authType}_{uri}" format, or parsing throws.
            /// </summary>
            private ReadOnlyCredential(Credential cred)
            {
                _Credential = cred;
                string authType;
                Uri uri;
                GetCredentialData(cred.TargetName, out authType, out uri);
                this.Url = uri.ToString();
                this.AuthType = authType;
            }
            /// <summary>
            /// Removes the matching entry from the in-memory cache first, so current requests stop
            /// using it, then deletes the saved entry from the store.
            /// </summary>
            public void Delete()
            {
                lock (MyAuthenticationManager.Credentials)
                {
                    MyAuthenticationManager.Credentials.Remove(new Uri(Url), AuthType);
                }
                _Credential.Delete();
            }
            private static void GetCredentialData(string targetName, out string authType, out Uri uri)
            {
                string reducedName = targetName.Remove(0, MyAuthenticationManager.CREDENTIAL_PREFIX.Length + 1);
                authType = reducedName.Substring(0, reducedName.IndexOf('_'));
                string sUri = reducedName.Remove(0, authType.Length + 1);
                uri = new Uri(sUri);
            }
            /// <summary>
            /// Lists every store entry whose target starts with the prefix. The caller owns the
            /// returned objects and should dispose them.
            /// </summary>
            public static IList<ReadOnlyCredential> GetCredentials()
            {
                GARNOTIA.Security.CredentialSet creds = new GARNOTIA.Security.CredentialSet(CREDENTIAL_PREFIX + "*");
                List<ReadOnlyCredential> toRet = new List<ReadOnlyCredential>();
                foreach (GARNOTIA.Security.Credential cred in creds)
                {
                    toRet.Add(new ReadOnlyCredential(cred));
                }   
                return toRet;
            }

            #region IDisposable Members

            /// <summary>
            /// Safe to call more than once, because the handle is nulled after the first release.
            /// </summary>
            public void Dispose()
            {
                if (_Credential != null)
                {
                    _Credential.Dispose();
                    _Credential = null;
                }
            }

            #endregion
        }
        /// <summary>
        /// Runs once before first use. It registers the four scheme modules, then loads saved
        /// credentials into the cache so earlier choices apply without prompting.
        /// </summary>
        static MyAuthenticationManager()
        {
            s_AuthenticationModules = new Dictionary<string, IAuthenticationModule>();
            s_AuthenticationModules.Add(Authentication.NtlmAuth.Signature, new NtlmAuth());
            s_AuthenticationModules.Add(Authentication.DigestAuth.Signature, new DigestAuth());
            s_AuthenticationModules.Add(Authentication.BasicAuth.Signature, new BasicAuth());
            s_AuthenticationModules.Add(Authentication.NegotiateAuth.Signature, new NegotiateAuth());
            lock (s_Credentials)
            {
                GARNOTIA.Security.CredentialSet creds = new GARNOTIA.Security.CredentialSet(CREDENTIAL_PREFIX + "*");
                foreach (GARNOTIA.Security.Credential cred in creds)
                {
                    if (!string.IsNullOrEmpty(cred.UserName))
                    {
                        string authType;
                        Uri uri;
                        string username;
                        string domain;
                        GetCredentialData(cred.TargetName, cred.UserName, out authType, out uri, out username, out domain);
                        s_Credentials.Add(uri, authType, new NetworkCredential(username, cred.Password.GetString(), domain));
                    }
                }
            }
        }

        /// <summary>
        /// The request to perform with the configured client. AssignProxyDetails may invoke it
        /// several times, once per authentication retry.
        /// </summary>
        public delegate void WebClientCallDelegate(WebClient wc, Uri destinationUri);

        /// <summary>
        /// The cached credentials of one proxy, whatever URI they are asked for.
        /// </summary>
        private class ProxyCredentials : ICredentials
        {
            private readonly Uri _ProxyUri;

            internal ProxyCredentials(Uri proxyUri)
            {
                _ProxyUri = proxyUri;
            }

            /// <summary>
            /// Ignores the requested URI and always looks up by the proxy's URI, so credentials
            /// cached for the proxy are found whichever URI the runtime passes.
            /// </summary>
            public NetworkCredential GetCredential(Uri uri, string authType)
            {
                return s_Credentials.GetCredential(_ProxyUri, authType);
            }
        }

        /// <summary>
        /// Returns whether the given authentication method is Negotiate or NTLM.
        /// </summary>
        public static bool IsNegotiableAuthentication(string authenticationMethod)
        {
            return string.Compare(authenticationMethod, "Negotiate", StringComparison.InvariantCultureIgnoreCase) == 0 || string.Compare(authenticationMethod, "NTLM", StringComparison.InvariantCultureIgnoreCase) == 0;
        }
        /// <summary>
        /// Seeds the cache for a URI from the process's default credentials, but only when no Basic
        /// credential is already cached for it. The later DefaultNetworkCredentials calls replace
        /// any Negotiate, NTLM or Digest entry added just above, because AddOrReplace removes
        /// before adding.
        /// </summary>
        public static void AddDefaultCredentials(Uri uri)
        {
            lock (s_Credentials)
            {
                // Only the Basic entry is tested, so a URI that already has Basic is left
                // untouched for the other schemes too.
                if (s_Credentials.GetCredential(uri, "Basic") == null)
                {
                    AddOrReplaceCredentialIfValid(uri, "Basic", CredentialCache.DefaultCredentials.GetCredential(uri, "Basic"));
                    AddOrReplaceCredentialIfValid(uri, "Digest", CredentialCache.DefaultCredentials.GetCredential(uri, "Digest"));
                    AddOrReplaceCredentialIfValid(uri, "NTLM", CredentialCache.DefaultCredentials.GetCredential(uri, "NTLM"));
                    AddOrReplaceCredentialIfValid(uri, "Negotiate", CredentialCache.DefaultCredentials.GetCredential(uri, "Negotiate"));

                    AddOrReplaceCredentialIfValid(uri, "Negotiate", CredentialCache.DefaultNetworkCredentials);//Kerberos SPNs.
                    AddOrReplaceCredentialIfValid(uri, "NTLM", CredentialCache.DefaultNetworkCredentials);
                    AddOrReplaceCredentialIfValid(uri, "Digest", CredentialCache.DefaultNetworkCredentials);//Does not have correct SPNs for HTTP access.
                }
            }
        }

        public static void AddOrReplaceCredentialIfValid(Uri uri, string authType, NetworkCredential cred)
        {
            AddOrReplaceCredentialIfValid(uri, authType, cred, false);
        }

        /// <summary>
        /// A null credential or an empty user name is ignored. Otherwise any cached entry for this
        /// URI and scheme is replaced, because CredentialCache.Add throws when an entry for the
        /// same URI and scheme already exists.
        /// </summary>
        public static void AddOrReplaceCredentialIfValid(Uri uri, string authType, NetworkCredential cred, bool save)
        {
            if (cred == null || string.IsNullOrEmpty(cred.UserName))
            {
                return;
            }
            lock (s_Credentials)
            {
                if (s_Credentials.GetCredential(uri, authType) != null)
                {
                    s_Credentials.Remove(uri, authType);
                }
                s_Credentials.Add(uri, authType, cred);
                // Saving happens inside the lock, after the cache update. A store failure is
                // logged and swallowed, so the credential still works for this session.
                if (save)
                {
                    try
                    {
                        string credUsername = cred.UserName;
                        GARNOTIA.Security.CredentialType credType = GARNOTIA.Security.CredentialType.UsernamePassword;
                        if (!string.IsNullOrEmpty(cred.Domain))
                        {
                            credUsername = string.Format("{0}\\{1}", cred.Domain, cred.UserName);
                            credType = GARNOTIA.Security.CredentialType.Domain;
                        }
                        // The target name follows "{prefix}_{authType}_{uri}", which is the format
                        // the load and delete paths parse.
                        GARNOTIA.Security.Credential cred2 = new GARNOTIA.Security.Credential(string.Format("{0}_{1}_{2}", CREDENTIAL_PREFIX, authType, uri.ToString()), credType, credUsername, cred.Password.GetSecureString(), CREDENTIAL_PERSISTENCE, CREDENTIAL_COMMENT);
                        cred2.Save();
                        cred2.Dispose();
                    }
                    catch (Exception e)
                    {
                        // Only the scheme, user name and URI are logged, never the password.
                        LogFormat(LogLevel.Error, "Failed to save credentials: {0} {1} {2} - {3}", authType, cred.UserName, uri, e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Removes every prefixed saved entry from both the in-memory cache and the store. Cached
        /// credentials that were never saved stay in the cache.
        /// </summary>
        public static void ClearSavedCreedentials()
        {
            GARNOTIA.Security.CredentialSet creds = new GARNOTIA.Security.CredentialSet(CREDENTIAL_PREFIX + "*");
            lock (MyAuthenticationManager.Credentials)
            {
                foreach (GARNOTIA.Security.Credential cred in creds)
                {
                    string authType;
                    Uri uri;
                    string username;
                    string domain;
                    MyAuthenticationManager.GetCredentialData(cred.TargetName, cred.UserName, out authType, out uri, out username, out domain);
                    s_Credentials.Remove(uri, authType);
                    cred.Delete();
                }
            }
        }

        /// <summary>
        /// Used in order to exchange messages with the server to negotiate with certain proxies
        /// </summary>
        public static void AssignProxyDetails(WebClient wc, bool promptForPassword, Uri destinationUri, WebClientCallDelegate call)
        {
            // The client and the delegate are required. A null destinationUri is passed through to
            // ProxyInfo and to the call.
            if (wc == null)
                throw new ArgumentNullException("wc");
            if (call == null)
                throw new ArgumentNullException("call");
            SetProxyDetails(wc);
            Uri proxyUri = ProxyInfo.GetProxyUri(destinationUri);
            // Mono asks a proxy's credentials under the destination's URI, .NET under the proxy's.
            if (wc.Proxy != null)
                wc.Proxy.Credentials = new ProxyCredentials(proxyUri);
            // Retry loop. Each pass runs the request again with whatever credentials the cache now
            // holds, and the loop exits only on success or by rethrowing.
            while (true)
            {
                try
                {
                    call(wc, destinationUri);
                    break;
                }
                catch (WebException e)
                {
                    // Prompting is attempted only when the caller allows it, a proxy is
                    // configured, and the failure is an HTTP 407. Any other WebException is
                    // rethrown unchanged.
                    if (promptForPassword &&
                        Settings.ProxyType != Settings.ProxyTypeEnum.NoProxy &&
                        e.Status == WebExceptionStatus.ProtocolError && e.Response is HttpWebResponse &&
                        ((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                    {
                        HttpWebResponse resp = (HttpWebResponse)e.Response;
                        // A proxy may send several challenges, one per scheme. Each becomes its
                        // own header, so the parser sees each scheme separately.
                        string[] proxyAuthenticate = resp.Headers.GetValues("Proxy-Authenticate");
                        if (proxyAuthenticate != null)
                        {
                            List<HttpHeader> proxyHeaders = new List<HttpHeader>();
                            for (int i = 0; i < proxyAuthenticate.Length; i++)
                            {
                                proxyHeaders.Add(new HttpHeader("Proxy-Authenticate", proxyAuthenticate[i]));
                            }
                            AuthenticationData data = GetAuthData(proxyHeaders);
                            if (data != null)
                            {
                                // An existing credential for this scheme means the one just sent
                                // was rejected. The prompt is therefore told the password was
                                // incorrect.
                                bool previousCredentialExists = wc.Proxy.Credentials.GetCredential(proxyUri, data.AuthType) != null;
                                if (SafePromptForCredentials(proxyUri, data.AuthType,
                                    data.GetTokenValue("realm") ?? proxyUri.Host, previousCredentialExists))
                                    continue;
                            }
                        }
                    }
                    // Reached when prompting is not possible, no supported scheme was found, or
                    // the user cancelled. The original exception is rethrown with its stack
                    // intact.
                    throw;
                }//end catch.
            }//end while loop.
        }

        public static Authorization Authenticate(HttpResponse response, ICredentials credentials)
        {
            bool haveCorrectHandler;
            string authMechanim;
            string realm;
            return Authenticate(response, credentials, out haveCorrectHandler, out authMechanim, out realm);
        }

        /// <summary>
        /// Tries every challenge in the response against the registered modules. Modules are taken
        /// in dictionary order, and challenges in header order within each module. The first
        /// non-null Authorization is returned. The out values report whether any module matched,
        /// plus the scheme and realm of the first match, even when no module produced a result.
        /// </summary>
        public static Authorization Authenticate(HttpResponse response, ICredentials credentials, out bool haveCorrectHandler, out string authMethod, out string realm)
        {
            haveCorrectHandler = false;
            authMethod = null;
            realm = null;
            IList<AuthenticationData> data = LoadData(response);
            if (data == null || data.Count == 0 || s_AuthenticationModules == null || s_AuthenticationModules.Count == 0)
            {
                LogFormat(LogLevel.Warning, "No authorisation headers found: {0}", response.ToString());
                return null;
            }
            // A module whose Authenticate returns null does not stop the search. The next matching
            // challenge or module gets a turn.
            foreach (KeyValuePair<string, IAuthenticationModule> module in s_AuthenticationModules)
            {
                for (int i = 0; i < data.Count; i++)
                {
                    if (string.Compare(module.Key, data[i].AuthType, StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        Authorization auth = module.Value.Authenticate(data[i].Header.Value, response, credentials, data[i]);
                        haveCorrectHandler = true;
                        // authMethod and realm are set from the first matching challenge, not from
                        // the one that finally succeeds.
                        if (authMethod == null)
                        {
                            authMethod = module.Value.AuthenticationType;
                            realm = data[i].GetTokenValue("realm");
                        }
                        if (auth != null)
                        {
                            return auth;
                        }
                    }
                }
            }
            LogFormat(LogLevel.Warning, "No auth handlers found for: {0}", response.ToString());
            return null;
        }

        /// <summary>
        /// Returns the first parsed challenge whose scheme has a registered module, using the same
        /// search order as Authenticate. It returns null when no challenge is supported.
        /// </summary>
        public static AuthenticationData GetAuthData(IList<HttpHeader> headers)
        {
            IList<AuthenticationData> data = LoadData(headers);
            if (data == null || data.Count == 0 || s_AuthenticationModules == null || s_AuthenticationModules.Count == 0)
            {
                return null;
            }
            foreach (KeyValuePair<string, IAuthenticationModule> module in s_AuthenticationModules)
            {
                for (int i = 0; i < data.Count; i++)
                {
                    if (string.Compare(module.Key, data[i].AuthType, StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        return data[i];
                    }
                }
            }
            return null;
        }

        private static IList<AuthenticationData> LoadData(HttpResponse response)
        {
            return LoadData(response.Headers);
        }

        /// <summary>
        /// Never returns null. With no headers, or with no authentication headers among them, the
        /// list is empty.
        /// </summary>
        private static IList<AuthenticationData> LoadData(IList<HttpHeader> headers)
        {
            List<AuthenticationData> toFill = new List<AuthenticationData>();
            if (headers != null && headers.Count > 0)
            {
                for (int i = 0; i < headers.Count; i++)
                {
                    LoadData(headers[i], toFill);
                }
            }
            return toFill;
        }

        /// <summary>
        /// Appends the parsed challenge to toFill. Headers named anything other than
        /// Proxy-Authenticate or WWW-Authenticate are ignored.
        /// </summary>
        private static void LoadData(HttpHeader header, IList<AuthenticationData> toFill)
        {
            if (toFill == null)
                throw new ArgumentNullException("toFill");
            if (string.Compare(header.Name, "Proxy-Authenticate", StringComparison.InvariantCultureIgnoreCase) == 0 ||
                string.Compare(header.Name, "WWW-Authenticate", StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                try
                {
                    // Hand-written scanner over the header value. The scheme is the first run of
                    // non-space characters, and the rest is read as comma-separated name=value
                    // tokens.
                    char[] value = header.Value.ToCharArray();
                    int i = 0;
                    while (i < value.Length)
                    {
                        string authType = null;
                        //This gets the current authentication type.
                        for (; i < value.Length && value[i] == ' '; i++) ;
                        int authTypeStart = i;
                        for (; i < value.Length && value[i] != ' '; i++) ;
                        authType = new string(value, authTypeStart, i - authTypeStart);
                        //Don't need to skip the space character here as it is done below.
                        //Now we are at the start of the first token.
                        List<AuthDataToken> authDataToks = new List<AuthDataToken>();
                        while (i < value.Length && value[i] == ' ')
                        {
                            i++;//skip spaces.
                        }
                        // This loop runs until the end of the value, so each non-empty header
                        // yields exactly one entry. For Digest realm="proxy", nonce="abc" the
                        // tokens are realm=proxy, then nonce=abc, with the leading space of the
                        // second name removed by Trim.
                        while (i < value.Length)
                        {
                            string name = null;
                            string val = null;
                            int tokenStart = i;
                            int tokenValStart = 0;
                            int tokenValEnd = 0;
                            while (i < value.Length && value[i] != '=') i++;
                            // Covers no "=" left, "=" as the last character, or "==" as the last
                            // two. The rest of the value becomes the name with a null value, so
                            // trailing padding stays in the name; for example, "Negotiate abc=="
                            // gives name "abc==".
                            if (i == value.Length || (i == (value.Length - 1) && value[i] == '=') || (i == (value.Length - 2) && value[i] == '=' && value[i + 1] == '='))
                            {
                                i = value.Length;
                                name = new string(value, tokenStart, i - tokenStart);
                                tokenValEnd = tokenValStart - 1;
                            } else if (value[i] == '=')
                            {
                                name = new string(value, tokenStart, i - tokenStart);
                                //Move to the start of the value.
                                i++;
                                tokenValStart = i;
                                tokenValEnd = 0;
                                //x=1234, y=1234
                                if (value[i] == '"')
                                {
                                    // Quoted value: the bounds exclude both quotes, and i moves
                                    // past the closing quote. A missing closing quote takes the
                                    // rest of the value.
                                    tokenValStart++;//skip past the ".
                                    i++;
                                    while (i < value.Length && value[i] != '"') i++;
                                    tokenValEnd = i - 1;
                                    i++;
                                } else
                                {
                                    //x=1234, y = 1234
                                    while (i < value.Length && value[i] != ',' && value[i] != ' ') i++;
                                    // Unquoted value: it ends before the next comma or space. For
                                    // x=1234, y=5 the first value is "1234".
                                    tokenValEnd = i - 1;
                                }
                                // The length is end minus start plus one. For "1234" starting at
                                // index 2, the end is 5 and the length is 4.
                                val = new string(value, tokenValStart, tokenValEnd - tokenValStart + 1);
                            }
                            authDataToks.Add(new AuthDataToken(name.Trim(), val));//name[0]=val[0], name[1]=val[1], name[2]=val[2],...
                            // After a comma, the next pass starts a new token. A space before the
                            // next name is kept here and removed later by Trim.
                            if (i < value.Length && value[i] == ',')
                            {
                                i++;
                                continue;
                            }
                        }//End of token loop
                        // The header object is stored with the entry, because Authenticate passes
                        // its raw value to the module.
                        toFill.Add(new AuthenticationData(authType, authDataToks, header));
                    }
                }
                catch (Exception e)
                {
                    LogFormat(LogLevel.Error, "Error parsing header: {0}\r\n{1}\r\n", header, e);
                    // Parse errors are logged with the whole header and then rethrown to the
                    // caller.
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns null unless this is a 401 or 407 response headers. Otherwise it returns a value indicating
        /// the authentication mechanisms that can handle this authentication failure.
        /// </summary>
        internal static string[] GetAuthMechanisms(HttpResponse resp)
        {
            // Only 401 and 407 are considered. It also returns null when there is no parsable
            // challenge, rather than an empty array.
            if (resp.ResponseCode == 401 || resp.ResponseCode == 407)
            {
                IList<AuthenticationData> data = LoadData(resp);
                if (data != null && data.Count > 0)
                {
                    List<string> mechanisms = new List<string>();
                    for (int i = 0; i < data.Count; i++)
                    {
                        // Schemes are de-duplicated in header order. The comparison is
                        // case-sensitive, so "Basic" and "basic" would both be listed.
                        if (!mechanisms.Contains(data[i].AuthType))
                        {
                            mechanisms.Add(data[i].AuthType);
                        }
                    }
                    return mechanisms.ToArray();
                }
            }
            return null;
        }

        internal static bool HasAuthHeaders(HttpResponse resp)
        {
            IList<AuthenticationData> data = LoadData(resp);
            return data != null && data.Count > 0;
        }

        /// <summary>
        /// Does nothing until SetLog supplies a logger. The message must be a valid format string
        /// for the arguments passed.
        /// </summary>
        public static void LogFormat(LogLevel logLevel, string message, params object[] data)
        {
            if (s_log != null)
            {
                s_log.Log(logLevel, string.Format(message, data));
            }
        }

        public static void Log(LogLevel logLevel, string message)
        {
            if (s_log != null)
            {
                s_log.Log(logLevel, message);
            }
        }

        public static void SetLog(ILog log)
        {
            s_log = log;
        }

        /// <summary>
        /// Throwing variant used where the caller cannot continue without credentials: a cancelled
        /// dialog becomes an exception.
        /// </summary>
        internal static void PromptForCredentials(Uri uri, string authType, string realm, bool passwordIncorrect)
        {
            if (!SafePromptForCredentials(uri, authType, realm, passwordIncorrect))
            {
                throw new Exception("No credentials specified.");
            }
        }

        /// <summary>
        /// Shows the credential dialog and stores the result in the cache. It returns true on OK
        /// and false on cancel.
        /// </summary>
        internal static bool SafePromptForCredentials(Uri uri, string authType, string realm, bool passwordIncorrect)
        {
            NetworkCredential d = Credentials.GetCredential(uri, authType);
            using (GARNOTIA.Security.PromptForCredential cred = new GARNOTIA.Security.PromptForCredential())
            {//Create the control.
                cred.TargetName = uri.Host;
                cred.UserName = d == null ? "" : (string.IsNullOrEmpty(d.Domain) ? d.UserName ?? "" : (d.Domain + "\\" + (d.UserName ?? "")));
                cred.Message = "Please enter credentials to access:\r\n" + realm;//display authorisation message.
                cred.IncorrectPassword = passwordIncorrect;
                cred.DoNotPersist = true;
                cred.SaveChecked = false;//don't save this.
                cred.ShowSaveCheckBox = true;
                cred.SaveChecked = true;
                if (cred.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {//Show the credential prompt.
                    string username;
                    string domain;
                    if (cred.UserName.IndexOf("\\") > 0)
                    {
                        int slashIndex = cred.UserName.IndexOf("\\");
                        domain = cred.UserName.Substring(0, slashIndex);
                        username = cred.UserName.Remove(0, slashIndex + 1);
                    } else
                    {
                        username = cred.UserName;
                        domain = null;
                    }
                    // A domain equal to the URI host is dropped, so the credential carries no
                    // domain at all.
                    if (domain != null && string.Compare(uri.Host, domain, StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        domain = null;
                    }
                    // The dialog's save checkbox decides whether the credential is also written to
                    // the store.
                    AddOrReplaceCredentialIfValid(uri, authType, new System.Net.NetworkCredential(username, cred.Password.GetString(), domain), cred.SaveChecked);
                    return true;
                }else
                    return false;//Aborted.
            }//End using
        }

        /// <summary>
        /// Same parsing of the saved target name as the nested helper, plus splitting the stored
        /// user name into domain and user at the first backslash.
        /// </summary>
        private static void GetCredentialData(string name, string credUsername, out string authType, out Uri uri, out string username, out string domain)
        {
            string reducedName = name.Remove(0, CREDENTIAL_PREFIX.Length + 1);
            authType = reducedName.Substring(0, reducedName.IndexOf('_'));
            string uriString = reducedName.Remove(0, authType.Length + 1);
            uri = new Uri(uriString);
            username = credUsername;
            domain = null;
            // A name with no backslash, or one that starts with one, keeps the whole string as the
            // user name with a null domain.
            if (credUsername.IndexOf("\\") > 0)
            {
                int slashIndex = credUsername.IndexOf("\\");
                domain = credUsername.Substring(0, slashIndex);
                username = credUsername.Substring(slashIndex + 1, credUsername.Length - (slashIndex + 1));
            }
        }

        /// <summary>
        /// Sets the client's proxy from the configured proxy type: the system default proxy, a
        /// manual address and port, or none. Proxy credentials come from the shared cache, and
        /// AssignProxyDetails may then override them with a proxy-scoped lookup.
        /// </summary>
        internal static void SetProxyDetails(WebClient wc)
        {
            if (Settings.ProxyType == Settings.ProxyTypeEnum.SystemProxy)
            {
                wc.Proxy = WebRequest.DefaultWebProxy;
                wc.Proxy.Credentials = Credentials;
            } else if (Settings.ProxyType == Settings.ProxyTypeEnum.ManualProxy)
            {
                wc.Proxy = new WebProxy(Settings.ProxyAddress, Settings.ProxyPort);
                wc.Proxy.Credentials = Credentials;
            } else
            {
                wc.Proxy = null;
            }
        }
    }
}
