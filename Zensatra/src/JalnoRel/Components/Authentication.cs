/*
 * Keeps the messaging side and the app's login token in step. On an init-data request it sends the
 * backend base URL with the current token, or with an empty string when the user is not logged in.
 * After each login it sends the new token. An incoming "User token" message starts authentication
 * through Initialization.AuthenticateToken unless that token equals the current one.
 */
using System;
using Zensatra.Auth;
using Zensatra.Flow;
using Zensatra.Managers;
using UnityEngine;

namespace Zensatra.JalnoRel.Components {
    public class Authentication : MonoBehaviour {
        private const string UserTokenTopic = "User token";
        private const string AuthenticationTopic = "Authentication";

        [Serializable]
        private struct AuthenticationData {
            public string backend;
            public string token;
        }

        private void OnEnable() {
            Messaging.InitDataRequest += OnInitDataRequest;
            Messaging.AddListener(UserTokenTopic, SetToken);
            AuthenticationTools.onLogin += OnLogin;
        }

        private void OnDisable() {
            Messaging.InitDataRequest -= OnInitDataRequest;
            Messaging.RemoveListener(UserTokenTopic, SetToken);
            AuthenticationTools.onLogin -= OnLogin;
        }

        private void OnInitDataRequest() {
            SendToken(ZensatraManager<AuthenticationTools>.Instance.loginStatus == AuthenticationTools.LoginStatus.LoggedIn ? AuthenticationTools.AuthorizationToken : "");
        }

        private void SetToken(string message) {
            var data = JsonUtility.FromJson<StringMessage>(message);

            // Ignoring an equal token means that a token echoed back after SendToken does not
            // start a new authentication.
            if (!data.value.Equals(AuthenticationTools.AuthorizationToken)) {
                StartCoroutine(Initialization.AuthenticateToken(data.value));
            }
        }

        private void OnLogin() {
            SendToken(AuthenticationTools.AuthorizationToken);
        }

        /// <summary>
        /// Both the init-data path and the login path send this shape: the configured backend base
        /// URL plus the token.
        /// </summary>
        private static void SendToken(string token) {
            Messaging.Send(new Message<AuthenticationData> {
                topic = AuthenticationTopic,
                args = new AuthenticationData {
                    backend = ConfigManager.Config.ZensatraBaseUrl,
                    token = token
                }
            });
        }
    }
}
