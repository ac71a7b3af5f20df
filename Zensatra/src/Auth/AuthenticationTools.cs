/*
 * Signs a player in through an authorization-code flow with a PKCE S256 challenge, checks the
 * resulting RS256 tokens, and posts JSON requests to the Zensatra API. LogInInternal stores a
 * random verifier in PlayerPrefs, opens the authorize URL in the system browser and polls the API
 * for the returned code. GetAuthorizationToken then trades code and verifier for tokens and keeps
 * the id_token. Setting authorizationToken loads the public keys and runs VerifyAuthToken, and the
 * result drives loginStatus, whose setter raises the static events. InitializeEnumerator or
 * InitializeVariables must run first, because the static base and redirect URLs are only set
 * there.
 */
using UnityEngine;

using System;
using System.Collections;
using System.Numerics;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Runtime.Serialization.Json;
using System.IO;
using UnityEngine.Networking;
using Zensatra.Managers;
using Zensatra.UI;
using Zensatra.Utils;
using Newtonsoft.Json;

namespace Zensatra.Auth
{
    [AllowImplicitInstantiation]
    public class AuthenticationTools : ZensatraManager<AuthenticationTools>
    {
        /// <summary>
        /// Each change of loginStatus goes through the switch in its setter. Unknown and
        /// NotLoggedIn both land in the default branch there, so either one raises the log-off
        /// events.
        /// </summary>
        public enum LoginStatus
        {
            /// <summary>
            /// Set by LoadPublicJWKSIfNotExists once keys are ready, so a later LoggedIn set by the
            /// ready callback counts as a change and raises onLogin.
            /// </summary>
            Unknown,
            /// <summary>
            /// Also serves as a re-entry guard: LoadPublicJWKSIfNotExists returns at once while the
            /// status is LoadingKeys, without calling its ready callback.
            /// </summary>
            LoadingKeys,
            NotLoggedIn,
            /// <summary>
            /// While the status is LoginOngoing, LoadCodeAndAuthorize keeps polling for a code, and
            /// InitializeEnumerator skips both its code exchange and its reset to NotLoggedIn.
            /// </summary>
            LoginOngoing,
            LoggedIn
        }

        // Events for login, logout, login failure etc
        public delegate void OnLoginDelegate();

        public delegate void OnLogOffDelegate();

        public delegate void OnUserAuthenticationErrorDelegate();

        /// <summary>
        /// Receives the status as it stands after the change.
        /// </summary>
        public delegate void OnAuthenticationStatusChangedDelegate(LoginStatus s);

        public delegate void OnUserDataUpdatedDelegate();

        public delegate void OnLoadingKeysDelegate();

        public delegate void OnLoginStartedDelegate();

        public delegate void OnLoginExpiredDelegate();

        /// <summary>
        /// Raised after each of the specific login events below, so subscribers see every status
        /// change in one place.
        /// </summary>
        public static event OnAuthenticationStatusChangedDelegate onAuthenticationStatusChanged;

        /// <summary>
        /// The null check avoids a NullReferenceException when nothing has subscribed.
        /// </summary>
        private void OnAuthenticationStatusChanged(LoginStatus s)
        {
            if (onAuthenticationStatusChanged != null)
                onAuthenticationStatusChanged(s);
        }

        public static event OnLoadingKeysDelegate onLoadingKeys;

        /// <summary>
        /// The specific event fires first, then the general status event with the same current
        /// status.
        /// </summary>
        private void OnLoadingKeys()
        {
            if (onLoadingKeys != null)
                onLoadingKeys();
            OnAuthenticationStatusChanged(_loginStatus);
        }

        public static event OnLoginDelegate onLogin;

        /// <summary>
        /// Raised only from the loginStatus setter, after _loginStatus already holds LoggedIn.
        /// </summary>
        private void OnLogin()
        {
            if (onLogin != null)
                onLogin();
            OnAuthenticationStatusChanged(_loginStatus);
        }

        public static event OnLogOffDelegate onLogOff;

        /// <summary>
        /// Raised for both Unknown and NotLoggedIn, so subscribers must read the status argument to
        /// tell a key reload apart from a real log-off.
        /// </summary>
        private void OnLogOff()
        {
            if (onLogOff != null)
                onLogOff();
            OnAuthenticationStatusChanged(_loginStatus);
        }

        public static event OnLoginExpiredDelegate onLoginExpired;

        private void OnLoginExpired()
        {
            if (onLoginExpired != null)
                onLoginExpired();
            OnLogOff();
        }

        public static event OnLoginStartedDelegate onLoginStarted;

        /// <summary>
        /// Raised when LogInInternal or InitializeEnumerator switches the status to LoginOngoing.
        /// </summary>
        private void OnLoginStarted()
        {
            if (onLoginStarted != null)
                onLoginStarted();
            OnAuthenticationStatusChanged(_loginStatus);
        }

        public static event OnUserDataUpdatedDelegate onUserDataUpdated;

        private void OnUserDataUpdated()
        {
            if (onUserDataUpdated != null)
                onUserDataUpdated();
        }

        public static event OnUserAuthenticationErrorDelegate onUserAuthenticationError;

        /// <summary>
        /// Logs off before notifying subscribers, so by the time UserAuthenticationError logs the
        /// message the stored tokens and the verifier are already gone.
        /// </summary>
        private void OnUserAuthenticationError()
        {
            LogOffInternal();
            if (onUserAuthenticationError != null)
                onUserAuthenticationError();
        }

        /// <summary>
        /// Serialized with Newtonsoft in SendRequest, so the request body is an object with a
        /// single instanceId key.
        /// </summary>
        [Serializable]
        private class InstanceAddressRequest
        {
            public string instanceId;
        }

        /// <summary>
        /// Field names must match the JSON keys of the instance-address reply, because Newtonsoft
        /// maps them by name.
        /// </summary>
        public class InstanceAddressResponse
        {
            public int ready;
            public string publicIP;
            public int port;

            public override string ToString()
            {
                return "ready: " + ready + ", publicIP: " + publicIP + ":" + port;
            }
        }

        /// <summary>
        /// Body of each poll sent to get-authentication-code, carrying the random state created by
        /// LogInInternal.
        /// </summary>
        [Serializable]
        private class CodeStateRequest
        {
            public string state;
        }

        /// <summary>
        /// LoadCodeAndAuthorize accepts code only when the state echoed back here equals the one it
        /// sent.
        /// </summary>
        public class CodeStateResponse
        {
            public string state;
            public string code;
        }

        // Client token object
        [Serializable]
        public class AuthorizationObject
        {
            /// <summary>
            /// JsonUtility maps JSON keys to these public fields by exact name, so they keep the
            /// token endpoint's snake_case spelling.
            /// </summary>
            public string access_token;
            public string refresh_token;
            public string id_token;
            public string scope;
            public int expires_in;
            public string token_type;

            /// <summary>
            /// Parses into a temporary instance and copies every field across. Keys missing from
            /// the reply leave null or 0. GetAuthorizationToken reads only id_token.
            /// </summary>
            public AuthorizationObject(string jsonStr)
            {
                AuthorizationObject tmp = UnityEngine.JsonUtility.FromJson<AuthorizationObject>(jsonStr);
                access_token = tmp.access_token;
                refresh_token = tmp.refresh_token;
                id_token = tmp.id_token;
                scope = tmp.scope;
                expires_in = tmp.expires_in;
                token_type = tmp.token_type;
            }

            public override string ToString()
            {
                return UnityEngine.JsonUtility.ToJson(this);
            }
        }

        // id token object
        [Serializable]
        public class AJAXObject
        {
            public string status;
            public string error;
            public string sub;
            public string name;
            public string nickname;
            public string picture;

            public override string ToString()
            {
                return UnityEngine.JsonUtility.ToJson(this);
            }
        }

        // Verifier object should contain AUTH0 credentials and code verifier
        // This data is sent to the authentication server to fetch a verify token.
        [Serializable]
        private class Verifier
        {
            /// <summary>
            /// Serialized with JsonUtility as the body of the token request, so these field names
            /// are the wire names.
            /// </summary>
            public string grant_type;
            public string client_id;
            public string code_verifier;
            public string code;
            public string redirect_uri;

            /// <summary>
            /// Reads the static AUTH0_RedirectURI, which has to match the redirect_uri sent in the
            /// authorize URL and is only set by InitializeVariables or InitializeEnumerator.
            /// </summary>
            public Verifier(string code_verifier, string code)
            {
                this.grant_type = "authorization_code";
                this.client_id = ConfigManager.Config.AUTH0_AppClientId;
                this.redirect_uri = AUTH0_RedirectURI;
                this.code_verifier = code_verifier;
                this.code = code;
            }

            public override string ToString()
            {
                return UnityEngine.JsonUtility.ToJson(this);
            }
        }

        [Serializable]
        public class AuthenticatedUser
        {
            /// <summary>
            /// Holds the payload of a token that passed VerifyAuthToken; each property below reads
            /// straight from it.
            /// </summary>
            public JWTPayload payload;

            public string Id
            {
                get { return payload.sub; }
            }

            public string Name
            {
                get { return payload.name; }
            }

            public string Nickname
            {
                get { return payload.nickname; }
            }

            public string PictureURL
            {
                get { return payload.picture; }
            }

            public string Email
            {
                get { return payload.email; }
            }

            public AuthenticatedUser(JWTPayload payload)
            {
                this.payload = payload;
            }
        }

        //Authenticator strings
        public const string AUTH0_Scope = "openid%20id_token%20profile%20email";

        /// <summary>
        /// Passed as the audience parameter of the authorize URL built in LogInInternal.
        /// </summary>
        public string AUTH0_Audience
        {
            get { return "https://" + ConfigManager.Config.AUTH0_Namespace + "/userinfo"; }
        }

        /// <summary>
        /// First key source tried by LoadPublicJWKSIfNotExists; its keys come first in the merged
        /// array.
        /// </summary>
        private string AUTH0_WellKnownURL
        {
            get { return "https://" + ConfigManager.Config.AUTH0_Namespace + "/.well-known/jwks.json"; }
        }

        /// <summary>
        /// Second key source; its keys are appended after the first set's keys.
        /// </summary>
        private string Cognito_WellKnownURL
        {
            get { return "https://cognito-idp.eu-west-1.amazonaws.com/<USER_POOL_ID>/.well-known/jwks.json"; }
        }

        //Playerprefs strings
        private const string PP_AUTH0_VerifierKey = "AUTH0_Verifier";
        private const string PP_AUTH0_Token = "AUTH0_Token";

        //Zensatra strings
        private static string ZENSATRA_API_BASEURL;

        //AUTH0 definitions
        private static string AUTH0_RedirectURI;
        private static string AUTH0_LogoffRedirectURI;
        /// <summary>
        /// Instance field holding the merged key set. It stays null until a load succeeds, and once
        /// set it is reused by later loads without refetching. VerifyAuthToken searches its keys
        /// array.
        /// </summary>
        private JWKSkeys AUTH0_JWKSkeys;

        //Generic definitions
        private static readonly int ResponseBufferSize = 65536;
        /// <summary>
        /// Static copies of the most recent verifier and challenge. The login flow itself passes
        /// the returned values along and keeps the verifier in PlayerPrefs.
        /// </summary>
        private static string code_verifier;
        private static string code_challenge;
        private static AuthenticatedUser _authenticatedUser;
        /// <summary>
        /// One shared cryptographic generator, used by CreateVerifier for the verifier bytes.
        /// </summary>
        private static RNGCryptoServiceProvider rngcsp = new RNGCryptoServiceProvider();
        /// <summary>
        /// Overwritten in two places: with the app client id when LogInInternal builds the
        /// authorize URL, and with the token's aud each time VerifyAuthToken accepts an audience.
        /// </summary>
        private static string clientId = "";

        /// <summary>
        /// Assigned in Awake; all token persistence in this class goes through it.
        /// </summary>
        private static UserTokenHandler userTokenHandler;

        private static string _authorizationToken = null;
        private static string _lastAuthenticationError = null;

        public AuthenticatedUser authenticatedUser
        {
            get { return _authenticatedUser; }
            set
            {
                _authenticatedUser = value;
            }
        }

        /// <summary>
        /// The setter acts only on a real change. A non-null token starts key loading and then
        /// verification in a coroutine, which sets LoggedIn or NotLoggedIn. The callback runs only
        /// if LoadPublicJWKSIfNotExists is not already in LoadingKeys. Setting null changes no
        /// status.
        /// </summary>
        private string authorizationToken
        {
            get { return _authorizationToken; }
            set
            {
                if (_authorizationToken != value)
                {
                    _authorizationToken = value;

                    if (_authorizationToken != null)
                    {
                        StartCoroutine(LoadPublicJWKSIfNotExists(() =>
                        {
                            AuthenticatedUser au = null;
                            // Reads the backing field when the callback runs, so the token checked
                            // is whatever is current at that moment.
                            if (VerifyAuthToken(_authorizationToken, out au))
                            {
                                authenticatedUser = au;
                                loginStatus = LoginStatus.LoggedIn;
                            }
                            else
                                loginStatus = LoginStatus.NotLoggedIn;
                        }));
                    }
                }
            }
        }

        /// <summary>
        /// Yields null when instance is null, and it is the token that SendRequest puts in the
        /// bearer header.
        /// </summary>
        public static string AuthorizationToken => instance?.authorizationToken;

        /// <summary>
        /// The setter fires only when the message differs from the stored one, and firing logs the
        /// user off through OnUserAuthenticationError.
        /// </summary>
        public string lastAuthenticationError
        {
            set
            {
                if (_lastAuthenticationError != value)
                {
                    _lastAuthenticationError = value;
                    OnUserAuthenticationError();
                }
            }

            get { return _lastAuthenticationError; }
        }

        private LoginStatus _loginStatus;

        /// <summary>
        /// The private setter ignores writes of the current value. For example, a load that moves
        /// NotLoggedIn to LoadingKeys to Unknown to LoggedIn raises onLoadingKeys, then onLogOff,
        /// then onLogin, and each of these is followed by onAuthenticationStatusChanged.
        /// </summary>
        public LoginStatus loginStatus
        {
            get { return _loginStatus; }
            private set
            {
                if (_loginStatus != value)
                {
                    _loginStatus = value;

                    switch (_loginStatus)
                    {
                        case LoginStatus.LoadingKeys:
                            OnLoadingKeys();
                            break;

                        case LoginStatus.LoggedIn:
                            OnLogin();
                            break;

                        case LoginStatus.LoginOngoing:
                            OnLoginStarted();
                            break;


                        default:
                            OnLogOff();
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// base.Awake runs first, then the token handler is fetched, so later coroutines can rely
        /// on userTokenHandler.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            userTokenHandler = GenericSingleton<UserTokenHandler>.Instance;
            
            authorizationToken = null;

            // The handler is added to a static event, and OnDestroy removes it so the event does
            // not keep a destroyed instance reachable.
            onUserAuthenticationError += UserAuthenticationError;
        }

        private void UserAuthenticationError()
        {
            Debug.LogError("User authentication failed: " + _lastAuthenticationError);
        }

        private void OnDestroy()
        {
            onUserAuthenticationError -= UserAuthenticationError;
        }

        // Function to initialize authentication variables
        public void InitializeVariables()
        {
            // Concatenation turns a null base URL into an empty string, giving "/api" and
            // "/authenticated". The log-off URL falls back to "" through the null-coalescing
            // operator. A base X gives X/api and X/authenticated.
            ZENSATRA_API_BASEURL = ConfigManager.Config.ZensatraBaseUrl + "/api";
            AUTH0_RedirectURI = ConfigManager.Config.ZensatraBaseUrl + "/authenticated";
            AUTH0_LogoffRedirectURI = ConfigManager.Config.ZensatraBaseUrl ?? "";
        }

        // Function to login the user
        public void Login(QueryParameters qp)
        {
            // Starts InitializeEnumerator with the given link parameters, while the static
            // parameterless Login opens the browser flow instead.
            StartCoroutine(InitializeEnumerator(qp));
        }

        /// <summary>
        /// Turns base64url back into standard base64 and pads to a multiple of four. For example, a
        /// 10-character input has remainder 2, gets "==" appended and is decoded as 12 characters.
        /// </summary>
        private static byte[] Base64UrlDecode(string input)
        {
            string output = input;
            output = output.Replace('-', '+'); // 62nd char of encoding
            output = output.Replace('_', '/'); // 63rd char of encoding
            switch (output.Length % 4) // Pad with trailing '='s
            {
                case 0:
                    break;
                case 1:
                    output += "===";
                    break;
                case 2:
                    output += "==";
                    break;
                case 3:
                    output += "=";
                    break;
                default:
                    throw new System.Exception("Illegal base64url string!");
            }

            return Convert.FromBase64String(output); // Standard base64 decoder
        }

        // INITIALIZE CLIENT
        // Initialize function must be called everytime the client is loaded to check the
        // current authentication status
        public IEnumerator InitializeEnumerator(QueryParameters qp = null)
        {
            // Sets the same three URLs as InitializeVariables, so this coroutine works without
            // that call.
            ZENSATRA_API_BASEURL = ConfigManager.Config.ZensatraBaseUrl + "/api";
            AUTH0_RedirectURI = ConfigManager.Config.ZensatraBaseUrl + "/authenticated";
            AUTH0_LogoffRedirectURI = ConfigManager.Config.ZensatraBaseUrl ?? "";

            string Code = null;
            string State = null;

            // Link parameters come from the argument, or from the command-line url when no
            // argument is given; both branches handle the same cases.
            if (qp != null)
            {
                // The "session" domain carries a ready token, and any other domain under this
                // scheme carries the state and code of a browser login.
                if (qp.Scheme == "zensatra")
                {
                    if (qp.Domain == "session")
                    {
                        // zensatra-vr://session?token=eyJ...xyz
                        string token;
                        qp.Parameters.TryGetValue("token", out token);

                        // An empty or missing token skips this block, so Code and State stay null
                        // and the status reset further down runs.
                        if (!string.IsNullOrEmpty(token))
                        {
                            // always remove prefs verifier if token sent in
                            if (PlayerPrefs.HasKey(PP_AUTH0_VerifierKey))
                                PlayerPrefs.DeleteKey(PP_AUTH0_VerifierKey);

                            // Writing the backing field skips the property setter's own
                            // verification coroutine, so this coroutine can wait on the check and
                            // read its outcome straight after.
                            _authorizationToken = token;

                            yield return StartCoroutine(LoadPublicJWKSIfNotExists(() =>
                            {
                                AuthenticatedUser au = null;
                                if (VerifyAuthToken(_authorizationToken, out au))
                                {
                                    authenticatedUser = au;
                                    loginStatus = LoginStatus.LoggedIn;
                                }
                                else
                                    loginStatus = LoginStatus.NotLoggedIn;
                            }));

                            // On success the coroutine ends here. On failure it goes on with no
                            // code, falls into the reset below, and may try the last stored token.
                            if (loginStatus == LoginStatus.LoggedIn)
                                yield break;
                        }
                    }
                    else
                    {
                        qp.Parameters.TryGetValue("state", out State);
                        qp.Parameters.TryGetValue("code", out Code);
                    }
                }
            }
            else
            {
                // Parse any commandline options
                var options = Settings.CommandLineOptions<Settings.AuthenticationOptions>.Parsed;
                // The command-line url is parsed into the same query form and handled exactly like
                // a passed-in link.
                if (!string.IsNullOrEmpty(options.url))
                {
                    qp = QueryString.Parse(options.url);
                    if (qp.Scheme == "zensatra")
                    {
                        if (qp.Domain == "session")
                        {
                            // zensatra-vr://session?token=eyJ...xyz
                            string token;
                            qp.Parameters.TryGetValue("token", out token);

                            if (!string.IsNullOrEmpty(token))
                            {
                                // always remove prefs verifier if token sent in
                                if (PlayerPrefs.HasKey(PP_AUTH0_VerifierKey))
                                    PlayerPrefs.DeleteKey(PP_AUTH0_VerifierKey);

                                _authorizationToken = token;

                                yield return StartCoroutine(LoadPublicJWKSIfNotExists(() =>
                                {
                                    AuthenticatedUser au = null;
                                    if (VerifyAuthToken(_authorizationToken, out au))
                                    {
                                        authenticatedUser = au;
                                        loginStatus = LoginStatus.LoggedIn;
                                    }
                                    else
                                        loginStatus = LoginStatus.NotLoggedIn;
                                }));

                                if (loginStatus == LoginStatus.LoggedIn)
                                    yield break;
                            }
                        }
                        else
                        {
                            qp.Parameters.TryGetValue("state", out State);
                            qp.Parameters.TryGetValue("code", out Code);
                        }
                    }
                }
            }

            // The code exchange runs only if a verifier was stored by a login started on this
            // device. The verifier is deleted before the exchange, so a code can be redeemed at
            // most once. If a code and state arrive with no stored verifier, nothing happens here
            // and only the keys are loaded. A login already ongoing is left to finish.
            if (loginStatus != LoginStatus.LoginOngoing && !string.IsNullOrEmpty(Code) && !string.IsNullOrEmpty(State))
            {
                //zensatra-vr://authenticated?code=hdydi...&state=CeAdeef
                if (PlayerPrefs.HasKey(PP_AUTH0_VerifierKey))
                {
                    // Raises onLoginStarted before the exchange, so an overlapping run of this
                    // coroutine skips both branches.
                    loginStatus = LoginStatus.LoginOngoing;

                    string verifier = PlayerPrefs.GetString(PP_AUTH0_VerifierKey);
                    PlayerPrefs.DeleteKey(PP_AUTH0_VerifierKey);

                    // Waits for the exchange, which stores the token and sets authorizationToken,
                    // which in turn starts verification.
                    yield return StartCoroutine(GetAuthorizationToken(verifier, Code));
                }
            }
            else if (loginStatus != LoginStatus.LoginOngoing)
            {
                // With no code to redeem, the status becomes NotLoggedIn, and a leftover verifier
                // from an unfinished login is dropped.
                loginStatus = LoginStatus.NotLoggedIn;

                if (PlayerPrefs.HasKey(PP_AUTH0_VerifierKey))
                    PlayerPrefs.DeleteKey(PP_AUTH0_VerifierKey);

                if (userTokenHandler.HasLastUserToken())
                {
                    // Clearing the backing field first makes the setter see a change even when the
                    // stored token equals the current one, so it is verified again.
                    _authorizationToken = null;
                    authorizationToken = userTokenHandler.LoadLastUserToken();
                }
            }

            // This makes sure the keys are loaded even when no token needed verifying.
            if (AUTH0_JWKSkeys == null)
                yield return StartCoroutine(LoadPublicJWKSIfNotExists());
        }

        //GET SERVER'S PUBLIC KEY TO VERIFY TOKENS
        public IEnumerator LoadPublicJWKSIfNotExists(Action readyfunc = null)
        {
            // Returns without calling readyfunc while another load is running.
            if (loginStatus == LoginStatus.LoadingKeys)
                yield break;

            // Raises onLoadingKeys so listeners can show a loading state.
            loginStatus = LoginStatus.LoadingKeys;

            // Keys already loaded: the status goes back to Unknown and readyfunc runs at once,
            // within the same frame.
            if (AUTH0_JWKSkeys != null)
            {
                loginStatus = LoginStatus.Unknown;

                if (readyfunc != null)
                    readyfunc();

                yield break;
            }


            JWKSkeys jwks = null;
            JWKSkeys cognitoJwks = null;

            // Each source gets up to 5 requests with a 1-second pause after every failure, so one
            // unreachable source costs at least 5 seconds beyond the request times.
            int tries = 5;
            do
            {
                // The callback stores only non-null results, so an earlier success is never
                // overwritten by null.
                yield return StartCoroutine(LoadPublicJWKS(AUTH0_WellKnownURL, (JWKSkeys keys) => { if(keys != null) jwks = keys; }));

                if(jwks == null)
                    yield return new WaitForSeconds(1f);

                if (jwks != null)
                    break;

                --tries;
            } while (tries > 0);

            tries = 5;
            do
            {
                yield return StartCoroutine(LoadPublicJWKS(Cognito_WellKnownURL, (JWKSkeys keys) => { if (keys != null) cognitoJwks = keys; }));

                if (cognitoJwks == null)
                    yield return new WaitForSeconds(1f);

                if (cognitoJwks != null)
                    break;

                --tries;
            } while (tries > 0);

            // Either source alone is enough to go on; tokens signed by the other issuer then find
            // no matching key.
            if (jwks != null || cognitoJwks != null)
            {
                if (jwks != null)
                    AUTH0_JWKSkeys = jwks;

                if(cognitoJwks != null)
                {
                    if (AUTH0_JWKSkeys != null)
                    {
                        // Merges both sets into one array. For example, 2 keys from the first
                        // source and 3 from the second give 5 entries, with the second set at
                        // indices 2 to 4.
                        JWKObject[] tmp = new JWKObject[AUTH0_JWKSkeys.keys.Length + cognitoJwks.keys.Length];
                        AUTH0_JWKSkeys.keys.CopyTo(tmp, 0);
                        cognitoJwks.keys.CopyTo(tmp, AUTH0_JWKSkeys.keys.Length);
                        AUTH0_JWKSkeys.keys = tmp;
                    }
                    else
                        AUTH0_JWKSkeys = cognitoJwks;
                }
                
                // Unknown is set before readyfunc, so a LoggedIn set inside the callback counts as
                // a change.
                loginStatus = LoginStatus.Unknown;

                if (readyfunc != null)
                    readyfunc();
            }
            else
            {
                // After all attempts fail, the status stays LoadingKeys until the dialog's button
                // is pressed. Calls made in the meantime return at once. The button resets to
                // Unknown and restarts this coroutine with the same readyfunc.
                UIDialogManager.ShowErrorDialog("Hello there! We could not authenticate you...", "We were unable to authenticate you!\nPlease check your network connection and try again.", "Ok"
                    , () =>
                    {
                        loginStatus = LoginStatus.Unknown;

                        //retry
                        StartCoroutine(LoadPublicJWKSIfNotExists(readyfunc));
                    }
                );
            }
        }


        //LOG IN
        private void LogInInternal()
        {
            // The status change raises onLoginStarted, and LoadCodeAndAuthorize keeps polling only
            // while LoginOngoing holds. The redirect URI used below must already be set.
            loginStatus = LoginStatus.LoginOngoing;

            // Generate verifier and code challenge
            String verifier = CreateVerifier();
            // The challenge is the base64url SHA-256 of the verifier's ASCII bytes, which is the
            // S256 form named in the URL. The verifier stays in PlayerPrefs until it is redeemed.
            // The state is a hash of a new GUID, and the code is later fetched from the API by
            // that state.
            String codeChallenge = GetChallenge(verifier);
            
            // Store verifier in persistent data - needed to retrieve token from Auth0
            PlayerPrefs.SetString(PP_AUTH0_VerifierKey, verifier);

            //32 byte nonce value encoded as a base64url string
            string state = Base64.URLEncode(SHA256(Guid.NewGuid().ToString()));

            // clientId must be set before the URL is built here.
            clientId = ConfigManager.Config.AUTH0_AppClientId;

            //Construct the Authentication URL
            string url = string.Format("https://{0}/authorize?audience={1}&scope={2}&prompt=select_account&response_type=code&client_id={3}&code_challenge={4}&code_challenge_method=S256&redirect_uri={5}&state={6}"
                , ConfigManager.Config.AUTH0_Namespace, this.AUTH0_Audience, AUTH0_Scope, clientId, codeChallenge, AUTH0_RedirectURI, state);
            
            // Launch the url in operating system's system browser
            AuthenticationURLHandler.LaunchURL(url);
            
            //poll for authentication code
            StartCoroutine(LoadCodeAndAuthorize(state));
        }

        //LOG OFF
        private void LogOffInternal()
        {
            // Removes every stored token and any pending verifier, so neither InitializeEnumerator
            // nor a running LoadCodeAndAuthorize can resume a session.
            userTokenHandler.RemoveLastUserToken();
            userTokenHandler.ClearAllUserTokens();
            if (PlayerPrefs.HasKey(PP_AUTH0_VerifierKey))
                PlayerPrefs.DeleteKey(PP_AUTH0_VerifierKey);

            // Stores 1 under the key name taken from ConfigManager.Config.ClearWebCache.
            PlayerPrefs.SetInt(ConfigManager.Config.ClearWebCache, 1);

            // Raises the log-off events only if the status was something other than NotLoggedIn.
            loginStatus = LoginStatus.NotLoggedIn;
        }

        //UTILS FUNCTIONS
        private static String CreateVerifier()
        {
            // 32 random bytes from the shared generator become the verifier; it is also kept in
            // the static code_verifier.
            byte[] data = new byte[32];
            rngcsp.GetBytes(data);
            // Base64 URL encode the buffer, no need for stuff like String.Replace()
            code_verifier = Base64.URLEncode(data);
            return code_verifier;
        }

        /// <summary>
        /// Hashes the ASCII bytes of the input. Both callers pass ASCII-only text: a base64url
        /// verifier or a GUID string.
        /// </summary>
        private static byte[] SHA256(string s)
        {
            SHA256 sha256 = SHA256Managed.Create();
            byte[] buffer = Encoding.ASCII.GetBytes(s);
            return sha256.ComputeHash(buffer);
        }

        /// <summary>
        /// Also stores the result in the static code_challenge before returning it.
        /// </summary>
        private static String GetChallenge(string s)
        {
            code_challenge = Base64.URLEncode(SHA256(s));
            return code_challenge;
        }

        // Function to retrieve public keys from wellknown address.
        // The handler function is then called with a JWKSkeys-object containing public keys.
        public IEnumerator LoadPublicJWKS(string wellknownURL, Action<JWKSkeys> handler)
        {
            // The handler is always invoked, with null when the request fails; callers retry on
            // null.
            string responseText = null;

            UnityWebRequest req = UnityWebRequest.Get(wellknownURL);

            yield return req.SendWebRequest();

            if (req.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError("LoadPublicJWKS failed");
            }
            else
            {
                responseText = req.downloadHandler.text;
            }

            // Newtonsoft maps the JSON keys onto JWKSkeys by name.
            var o = responseText != null ? JsonConvert.DeserializeObject<JWKSkeys>(responseText) : null;
            handler(o);
        }

        // Function to retrieve authorization token with verifier and code
        // The token is then stored in PlayerPrefs if operation is successful
        public IEnumerator GetAuthorizationToken(String verifier, string code)
        {
            // The body carries the configured app client id, the redirect URI, the verifier and
            // the one-time code.
            Verifier tmp = new Verifier(verifier, code);
            String payload = UnityEngine.JsonUtility.ToJson(tmp);

            byte[] bytes = Encoding.UTF8.GetBytes(payload);

            string error = null;
            string responseText = null;

            // The token endpoint sits on the same configured namespace as the authorize URL.
            String URL = string.Format("https://{0}/oauth/token", ConfigManager.Config.AUTH0_Namespace);

            // The JSON payload is sent as the raw request body.
            UnityWebRequest request = new UnityWebRequest(URL, "POST")
            {
                uploadHandler = new UploadHandlerRaw(bytes),
                downloadHandler = new DownloadHandlerBuffer()
            };
            // The body is JSON, so the endpoint is told so through the Content-Type header.
            request.SetRequestHeader("Content-Type", "application/json");

            yield return request.SendWebRequest();

            if (request.result != UnityWebRequest.Result.Success)
            {
                // For example, an HTTP 401 reply gives "NetworkError: False, HttpError: 401".
                error = "NetworkError: " + (request.result == UnityWebRequest.Result.ConnectionError) + ", HttpError: " + request.responseCode;
            }
            else
            {
                responseText = request.downloadHandler.text;
            }

            if (error != null)
            {
                // Setting the error calls OnUserAuthenticationError, which logs the user off. The
                // previous message is cleared first so a repeated identical failure is raised too.
                _lastAuthenticationError = null;
                lastAuthenticationError = error;
                yield break;
            }

            if (responseText != null)
            {
                // The id_token, not the access_token, becomes the authorization token, and
                // assigning it starts key loading and verification.
                AuthorizationObject ao = new AuthorizationObject(responseText);
                authorizationToken = ao.id_token;

                // Saved as the last token so that InitializeEnumerator can restore the session on
                // the next start.
                userTokenHandler.SetLastUserToken(authorizationToken);
                userTokenHandler.AddUserToken(authorizationToken);
            }
        }

        // Function to verify tokens.
        // The function uses the public key from auth0 and compares it to the token submitted.
        // If any deviation is detected the verification fails returns false.
        public bool VerifyAuthToken(string token, out AuthenticatedUser au, bool allowExpired = false)
        {
            // au stays null on every rejection path and is set only when the signature checks out.
            au = null;

            UnpackedJWT jwt = new UnpackedJWT(token);

            // Only logged here; the header and payload null checks just below decide whether the
            // token is rejected.
            if (!jwt.ok)
            {
                Debug.Log("AuthToken wrong format");
            }

            // Check that algorithm is what we expect (RS256) and token is JWT
            if ((jwt.header == null) || (jwt.payload == null) || (jwt.header.alg != "RS256"))
            {
                Debug.Log("AuthToken wrong algorithm or type");
                return false;
            }

            // Get keyset from configuration
            // "keys" contains array of objects that can be identified by kty (type of algorithm)
            bool found = false;
            int keyIdx = -1;

            // The loop stops at the first key whose kid and alg both match the token header;
            // keyIdx stays -1 when none match.
            for (int i = 0; (i < AUTH0_JWKSkeys.keys.Length) && !found; i++)
            {
                found = (AUTH0_JWKSkeys.keys[i].kid == jwt.header.kid) && (jwt.header.alg == AUTH0_JWKSkeys.keys[i].alg);
                if (found)
                    keyIdx = i;
            }

            if ((!found) || ((jwt.payload.iss != ("https://" + ConfigManager.Config.AUTH0_Namespace + "/")) && (jwt.payload.iss != ConfigManager.Config.CognitoNamespace_Namespace)))
            {
                Debug.Log("AuthenticationTools: AuthToken namespace invalid or key not found");
                return false;
            }

            // Any of the three configured client ids is accepted as the audience. The matching id
            // is then stored in the static clientId.
            if ((jwt.payload.aud != ConfigManager.Config.AUTH0_AppClientId) && (jwt.payload.aud != ConfigManager.Config.AUTH0_WebClientId) && (jwt.payload.aud != ConfigManager.Config.Cognito_ClientId))
            {
                // Reached only when aud equals none of the three configured client ids.
                Debug.Log("AuthenticationTools: AuthToken clientId invalid");
                return false;
            }
            else
                clientId = jwt.payload.aud;

            // Check that the token time window is acceptable
            // Token must be issued maximum 60s in future (because it has to be).
            // Token should not be expired.
            int timeNow = (int)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
            // Allows 60 seconds of clock skew. For example, with timeNow 1000, an iat of 1060
            // passes and an iat of 1061 is rejected.
            if (jwt.payload.iat > (timeNow + 60))
            {
                Debug.Log("AuthenticationTools: AuthToken issued in future");
                return false;
            }

            // Callers pass allowExpired to skip the expiry check; an exp equal to timeNow still
            // passes.
            if (!allowExpired) 
            {
              if (jwt.payload.exp < timeNow)
              {
                Debug.Log("AuthenticationTools: AuthToken expired");
                return false;
              }
            }

            // Compare the header and payload portion of token to signature using certificate.
            // Algorith RS256 = RSA with SHA256.
            bool verified = false;
            // The key may come as an x5c certificate chain or as a bare modulus and exponent; the
            // certificate is preferred when present.
            if ((AUTH0_JWKSkeys.keys[keyIdx].x5c != null) && (AUTH0_JWKSkeys.keys[keyIdx].x5c.Length > 0))
            {
                // Only the first certificate in the chain is used, and its RSA public key checks
                // the signature.
                X509Certificate2 certificate = new X509Certificate2(Base64.Decode(AUTH0_JWKSkeys.keys[keyIdx].x5c[0]));
                RSACryptoServiceProvider RSA = (RSACryptoServiceProvider)certificate.PublicKey.Key;
                // The signed input is the header and payload text segments joined by a dot,
                // exactly as they appeared in the token.
                byte[] tokenbytes = Encoding.UTF8.GetBytes(jwt.headerString + "." + jwt.payloadString);
                verified = RSA.VerifyData(tokenbytes, new SHA256CryptoServiceProvider(), jwt.signature);
            }
            else if((AUTH0_JWKSkeys.keys[keyIdx].n != null) && (AUTH0_JWKSkeys.keys[keyIdx].e != null))
            {
                RSACryptoServiceProvider rsaCryptoServiceProvider = new RSACryptoServiceProvider();
                RSAParameters rsaKeyInfo = new RSAParameters
                {
                    Exponent = Base64UrlDecode(AUTH0_JWKSkeys.keys[keyIdx].e),
                    Modulus = Base64UrlDecode(AUTH0_JWKSkeys.keys[keyIdx].n)
                };

                rsaCryptoServiceProvider.ImportParameters(rsaKeyInfo);

                SHA256Managed sha256 = new SHA256Managed();
                // A JWT has three dot-separated parts, and the third is the base64url signature
                // decoded below.
                string[] f = token.Split('.');

                // The hash is computed here because the PKCS#1 deformatter verifies a precomputed
                // SHA-256 digest.
                byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(f[0] + '.' + f[1]));

                RSAPKCS1SignatureDeformatter rsaDeformatter = new RSAPKCS1SignatureDeformatter(rsaCryptoServiceProvider);
                rsaDeformatter.SetHashAlgorithm("SHA256");

                verified = rsaDeformatter.VerifySignature(hash, Base64UrlDecode(f[2]));
            }

            if (verified)
            {
                // Wraps the payload so user details are exposed only for a verified token.
                au = new AuthenticatedUser(jwt.payload);
            }
            else
            {
                Debug.Log("AuthenticationTools: AuthToken signature verify failed");
            }

            return verified;
        }


        // Sends request to get ip address of the given instance ID
        public IEnumerator GetInstanceAddress(string instanceId)
        {
            // Sent with the bearer token; the handler ignores the reply, so the coroutine only
            // waits for the request to finish.
            var request = new InstanceAddressRequest { instanceId = instanceId };
            yield return SendAuthenticatedRequest("/get-instance-address", request, (InstanceAddressResponse response, int status) => {});
        }

        /// <summary>
        /// Polls every 2 seconds until a code arrives or loginStatus leaves LoginOngoing, for
        /// example after a log-off.
        /// </summary>
        public IEnumerator LoadCodeAndAuthorize(string state)
        {
            var request = new CodeStateRequest {state = state};

            string code = null;
            do
            {
                yield return SendUnauthenticatedRequest("/get-authentication-code", request, (CodeStateResponse response, int status) =>
                {
                    // Accepts only a 200 reply whose echoed state matches, so a reply meant for
                    // another login is ignored.
                    if (status == 200 && response != null)
                    {
                        if (response.state == state)
                        {
                            code = response.code;
                        }
                    }
                });
                if (code == null && loginStatus == LoginStatus.LoginOngoing)
                    yield return new WaitForSeconds(2);
            } while (code == null && loginStatus == LoginStatus.LoginOngoing);

            // The status is checked again because it may have changed during the last poll.
            if (code != null && loginStatus == LoginStatus.LoginOngoing)
            {
                // The verifier is removed before the exchange, so this code and verifier pair is
                // sent at most once.
                string verifier = PlayerPrefs.GetString(PP_AUTH0_VerifierKey);
	            PlayerPrefs.DeleteKey(PP_AUTH0_VerifierKey);
                // The dialog is dismissed before the token request so the user is not left waiting
                // on it.
                AuthenticationURLHandler.DismissAuthenticationDialog();
	            yield return StartCoroutine(GetAuthorizationToken(verifier, code));
            }
            else
            {
                // The 2.5-second pause comes before NotLoggedIn is raised.
                yield return new WaitForSeconds(2.5f);
                loginStatus = LoginStatus.NotLoggedIn;
            }

	    }

        /// <summary>
        /// Sends without an Authorization header, which is needed while no token exists yet, as in
        /// LoadCodeAndAuthorize.
        /// </summary>
        public IEnumerator SendUnauthenticatedRequest<RequestT, ResponseT>(string path, RequestT request, Action<ResponseT, int> handler = null)
        {
            yield return SendRequest(path, request, handler, false);
        }

        /// <summary>
        /// Adds the current authorization token as a bearer header.
        /// </summary>
        public IEnumerator SendAuthenticatedRequest<RequestT, ResponseT>(string path, RequestT request, Action<ResponseT, int> handler = null)
        {
            yield return SendRequest(path, request, handler, true);
        }

        /// <summary>
        /// Serializes the request with Newtonsoft and deserializes the reply into ResponseT. An
        /// empty body gives default(ResponseT), which is null for classes, and the status code is
        /// passed along either way.
        /// </summary>
        private IEnumerator SendRequest<RequestT, ResponseT>
        (string path, RequestT request, Action<ResponseT, int> handler = null, bool authenticate = true, uint timeoutInSeconds = 30)
        {
            string requestJson = JsonConvert.SerializeObject(request);
            Action<string, int> requestHandler = (string bodyJson, int statusCode) =>
            {
                ResponseT responseObject = !string.IsNullOrEmpty(bodyJson) ? JsonConvert.DeserializeObject<ResponseT>(bodyJson) : default (ResponseT);
                handler?.Invoke(responseObject, statusCode);
            };

            yield return SendRequest(path, requestJson, requestHandler, authenticate, timeoutInSeconds);
        }

        /// <summary>
        /// Passes the raw reply text and status code to the handler without deserializing.
        /// </summary>
        public IEnumerator UnprocessedAuthenticatedRequest<RequestT>(string path, RequestT request, Action<string, int> handler = null)
        {
            yield return SendRequest(path, request, handler, true);
        }

        public IEnumerator UnprocessedUnAuthenticatedRequest<RequestT>(string path, RequestT request, Action<string, int> handler = null)
        {
            yield return SendRequest(path, request, handler, false);
        }

        // Overload to set a timeout
        public IEnumerator UnprocessedUnAuthenticatedRequest<RequestT>(string path, RequestT request, uint timeOutInSeconds, Action<string, int> handler = null)
        {
            yield return SendRequest(path, request, handler, false, timeOutInSeconds);
        }

        /// <summary>
        /// A string request is sent as-is. Passing it through a generic overload would JSON-encode
        /// it into a quoted string literal instead.
        /// </summary>
        public IEnumerator UnprocessedAuthenticatedRequest(string path, string request, Action<string, int> handler = null)
        {
            yield return SendRequest(path, request, handler, true);
        }

        private IEnumerator SendRequest<RequestT>
        (string path, RequestT request, Action<string, int> handler = null, bool authenticate = true, uint timeoutInSeconds = 30)
        {
            // Turns the request into JSON before the string overload sends it.
            string json = JsonConvert.SerializeObject(request);
            yield return SendRequest(path, json, handler, authenticate, timeoutInSeconds);
        }

        /// <summary>
        /// Every API call ends here: a JSON POST to the static API base URL plus path, which stays
        /// null until InitializeVariables or InitializeEnumerator has run.
        /// </summary>
        private IEnumerator SendRequest
        (string path, string json, Action<string, int> handler = null, bool authenticate = true, uint timeoutInSeconds = 30)
        {
            string resp = null;
            int statusCode = 0;

            byte[] data = Encoding.UTF8.GetBytes(json);

            UnityWebRequest webReq = new UnityWebRequest($"{ZENSATRA_API_BASEURL}{path}", "POST")
            {
                uploadHandler = new UploadHandlerRaw(data),
                downloadHandler = new DownloadHandlerBuffer()
            };

            webReq.SetRequestHeader("Content-Type", "application/json");
            webReq.SetRequestHeader("Accept", "application/json");
            // The timeout is given in seconds and defaults to 30.
            webReq.timeout = (int) timeoutInSeconds;

            if (authenticate)
            {
                // The token is read at send time, and a null token produces the header "Bearer "
                // with nothing after it.
                webReq.SetRequestHeader("Authorization", "Bearer " + authorizationToken);
            }

            resp = null;

            // Wait for the response
            yield return webReq.SendWebRequest();
            // The status and body are read even when the request fails; the status is 0 when no
            // response arrived.
            statusCode = (int)webReq.responseCode;
            resp = webReq.downloadHandler.text;

            if (webReq.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError("Request to " + path + " failed with code " + webReq.responseCode);
            }
            // Disposed only after the status and body text have been copied out.
            webReq.Dispose();

            // The handler runs on failure too, so callers must check the status code rather than
            // assume success.
            handler?.Invoke(resp, statusCode);
        }

        /// <summary>
        /// Starts the browser login on the current instance, and does nothing when no instance
        /// exists.
        /// </summary>
        public static void Login()
        {
            Instance?.LogInInternal();
        }

        /// <summary>
        /// Runs the same log-off that an authentication error triggers, and does nothing when no
        /// instance exists.
        /// </summary>
        public static void Logoff()
        {
            Instance?.LogOffInternal();
        }
    }
}
