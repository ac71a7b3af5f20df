// This script handles the JWT token. It can provide stored JWT tokens
// decode packed JWT tokens into a .net object that can be accessed more readily.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Zensatra.Managers;
using Zensatra.Utils;
using UnityEngine;

namespace Zensatra.Auth
{
    public static class AuthenticationURLHandler
    {
        public static void LaunchURL(string url)
        {
            Application.OpenURL(url);
        }

        public static void DismissAuthenticationDialog()
        {
        }
    }


    // A minimal JWT Header/Ppayload
    [Serializable]
    public class UnpackedJWT
    {

        public JWTHeader header;
        public string headerString;
        public JWTPayload payload;
        public string payloadString;
        public byte[] signature;
        public string signatureString;

        public bool ok;

        public UnpackedJWT(string authToken)
        {
            // The pattern accepts only three dot-separated segments of letters, digits, '-' and
            // '_', so padded ('=') or standard-alphabet ('+', '/') segments fail; for example
            // "aa.bb.cc" matches but "aa.bb" does not, and on a mismatch every field stays null
            // and ok stays false.
            Regex r = new Regex("^(?<header>[a-z0-9\\-_]+)\\.(?<payload>[a-z0-9\\-_]+)\\.(?<signature>[a-z0-9\\-_]+)$", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
            Match m = r.Match(authToken);
            if (m.Success)
            {
                // Set our header
                headerString = m.Groups["header"].Value;
                // A segment matched by the pattern never holds '=', so Base64.Pad runs before
                // decoding; JsonUtility then fills JWTHeader fields whose names match JSON keys
                // and ignores any other keys.
                header = JsonUtility.FromJson<JWTHeader>(Base64.URLDecode(Base64.Pad(headerString)));
                // Set our payload
                payloadString = m.Groups["payload"].Value;
                payload = JsonUtility.FromJson<JWTPayload>(Base64.URLDecode(Base64.Pad(payloadString)));
                // Set our signature
                signatureString = m.Groups["signature"].Value;
                // The signature is raw bytes rather than JSON, so '-' and '_' are mapped back to
                // '+' and '/' here before a plain Base64.Decode.
                signature = Base64.Decode(Base64.Pad(signatureString.Replace('-', '+').Replace('_', '/')));
                // If the match was complete we mark this object as "good"
                ok = true;
            }
        }
    }

    /// <summary>
    /// Describes one entry of a JSON Web Key Set: kid names the key, kty and alg give its type and
    /// algorithm, n and e hold RSA modulus and exponent, and x5c and x5t carry the certificate
    /// chain and its thumbprint.
    /// </summary>
    [Serializable]
    public class JWKObject
    {
        public string alg;
        public string kty;
        public string use;
        public string[] x5c;
        public string n;
        public string e;
        public string kid;
        public string x5t;

        public override string ToString()
        {
            return JsonUtility.ToJson(this);
        }
    }

    [Serializable]
    public class JWKSkeys
    {
        /// <summary>
        /// Matches the top-level "keys" array of a JWKS document, so JsonUtility.FromJson can read
        /// a whole key set into this type.
        /// </summary>
        public JWKObject[] keys;
        public override string ToString() { return JsonUtility.ToJson(this); }
    }
    [Serializable]
    public class JWTHeader
    {
        public string typ;
        public string alg;
        /// <summary>
        /// kid names the key that signed the token and can be matched against JWKObject.kid.
        /// </summary>
        public string kid;

        public override string ToString() { return JsonUtility.ToJson(this); }
    }

    [Serializable]
    public class JWTPayload
    {

        public string given_name;
        public string family_name;
        public string nickname;
        public string name;
        public string picture;
        public string gender;
        public string locale;
        public string updated_at;
        public string email;
        public bool email_verified;
        public string iss;
        public string sub;
        public string aud;
        /// <summary>
        /// iat and exp are read as whole seconds since the Unix epoch into 32-bit ints.
        /// </summary>
        public int iat;
        public int exp;
        public string nonce;

        public override string ToString() { return JsonUtility.ToJson(this); }
    }


    /// <summary>
    /// Keeps the saved sign-in tokens in memory and in PlayerPrefs, and announces each change to
    /// the list through the static onUserTokenListChanged event.
    /// </summary>
    public class UserTokenHandler : GenericSingleton<UserTokenHandler>
    {
        /// <summary>
        /// The token list is stored under this key as one string joined by '*', a character that
        /// never appears in a compact JWT.
        /// </summary>
        const string PP_AUTH0_TokenList = "AUTH0_TokenList";
        const string PP_AUTH0_LastUsedToken = "AUTH0_LastUsedToken";

        private AuthenticationTools.AuthenticatedUser currentUser;

        public delegate void OnUserTokenListChangedDelegate(List<UserToken> currentUserTokens);

        /// <summary>
        /// Handlers receive the live userTokens list, not a copy, so a change a handler makes also
        /// changes the stored list.
        /// </summary>
        public static event OnUserTokenListChangedDelegate onUserTokenListChanged;

        private void OnUserTokenListChanged()
        {
            onUserTokenListChanged?.Invoke(userTokens);
        }

        private List<UserToken> userTokens = new List<UserToken>();

        [Serializable]
        public class UserToken
        {
            public string userTokenString;
            public JWTPayload userPayload;
            public AuthenticationTools.AuthenticatedUser au;
            public bool verified;

            /// <summary>
            /// When verification fails the token string is still kept, but au and userPayload stay
            /// null and verified is false.
            /// </summary>
            public UserToken(string tokenString, bool addToUserAccountListView = false)
            {
                userTokenString = tokenString;
                AuthenticationTools.AuthenticatedUser au;
                if(ZensatraManager<AuthenticationTools>.Instance.VerifyAuthToken(tokenString, out au, true))
                {
                    this.au = au;
                    this.userPayload = au.payload;
                    this.verified = true;
                }
                else
                {
                    this.verified = false;
                }
            }

            public override string ToString()
            {
                return JsonUtility.ToJson(this);
            }
        }

        /// <summary>
        /// Rebuilds the list from PlayerPrefs and keeps only tokens that pass VerifyAuthToken; for
        /// "t1**t2" the empty middle piece is skipped, so at most two tokens are checked, and the
        /// return value is how many were kept.
        /// </summary>
        private int LoadUserTokens()
        {
            userTokens.Clear();
            List<string> tokenList;
            if (PlayerPrefs.HasKey(PP_AUTH0_TokenList))
            {
                // Retrieve the stored token list from PlayerPrefs.
                tokenList = new List<string>(PlayerPrefs.GetString(PP_AUTH0_TokenList).Split('*'));

            }
            else
            {
                tokenList = new List<string>();
            }

            foreach (string userTokenString in tokenList)
            {
                if (!String.IsNullOrEmpty(userTokenString))
                {
                    Debug.Log("Verifying token");
                    AuthenticationTools.AuthenticatedUser au;
                    if (ZensatraManager<AuthenticationTools>.Instance.VerifyAuthToken(userTokenString, out au, true))
                    {
                        // The UserToken constructor runs VerifyAuthToken again and sets verified
                        // from that second result.
                        UserToken ut = new UserToken(userTokenString);


                        this.userTokens.Add(ut);
                    }
                    else
                    {
                        Debug.LogWarning("Verifying token failed");
                    }
                }
            }
            // The event is raised even when no token was loaded, so listeners also see an empty
            // list.
            OnUserTokenListChanged();

            return this.userTokens.Count;
        }

        private void SaveUserTokens()
        {
            List<string> tokenStringList = new List<string>();
            foreach (UserToken ut in userTokens)
            {
                tokenStringList.Add(ut.userTokenString);
            }
            // An empty list writes an empty string, which a later LoadUserTokens reads back as
            // zero tokens.
            string tokenList = string.Join("*", tokenStringList.ToArray());
            PlayerPrefs.SetString(PP_AUTH0_TokenList, tokenList);
        }

        // Add a new token.
        public void AddUserToken(string usertoken)
        {
            // Duplicates are found by exact string match; a token that fails verification is still
            // added and saved, and is dropped only at the next LoadUserTokens.
            if (this.userTokens.FindIndex(ut => ut.userTokenString == usertoken) == -1)
            {
                this.userTokens.Add(new UserToken(usertoken));
                this.SaveUserTokens();
                this.OnUserTokenListChanged();
            }
        }

        // Remove an existing token.
        public void RemoveUserToken(string usertoken)
        {
            // RemoveAll drops every match, and nothing is saved or announced when no token
            // matched.
            if (this.userTokens.RemoveAll(r => r.userTokenString == usertoken) > 0)
            {
                this.SaveUserTokens();
                this.OnUserTokenListChanged();
            }
        }

        // Remove all existing tokens.
        public void ClearAllUserTokens()
        {
            // Saves and raises the event even when the list was already empty.
            this.userTokens.Clear();
            this.SaveUserTokens();
            this.OnUserTokenListChanged();
        }

        public void SetLastUserToken(string usertoken)
        {
            // The last-used token is stored under its own key and is not checked against the token
            // list.
            PlayerPrefs.SetString(PP_AUTH0_LastUsedToken, usertoken);
        }

        public string LoadLastUserToken()
        {
            if (PlayerPrefs.HasKey(PP_AUTH0_LastUsedToken))
            {
                return PlayerPrefs.GetString(PP_AUTH0_LastUsedToken);
            }
            // Returns null when no last token was set or it has been removed.
            return null;
        }

        public bool HasLastUserToken()
        {
            if (PlayerPrefs.HasKey(PP_AUTH0_LastUsedToken))
            {
                return true;
            }
            return false;
        }

        public void RemoveLastUserToken()
        {
            if (HasLastUserToken())
            {
                PlayerPrefs.DeleteKey(PP_AUTH0_LastUsedToken);
            }
        }

        public void Initialize()
        {
        }

        private void OnDestroy()
        {
            // Writes the in-memory list back on destruction, so changes made since the last save
            // are kept.
            SaveUserTokens();
        }
    }
}
