/*
 * Asks a server for the minimum supported client version and records whether the running build
 * meets it. LoadVersionData starts a coroutine that sends an unauthenticated request to the
 * configured rooms endpoint. The JSON response goes to OnVersionDataLoaded, which compares
 * versions and sets VersionApplicable for other code to read.
 */
using Newtonsoft.Json;
using System;
using System.Collections;
using UnityEngine;

namespace Zensatra.Managers
{
    [AllowImplicitInstantiation]
    public class VersionCheckManager : ZensatraManager<VersionCheckManager>
    {
        /// <summary>
        /// Starts true and stays true until a response reports a higher minimum; a response that is
        /// null or lacks the field leaves it unchanged.
        /// </summary>
        public bool VersionApplicable { get; set; }

        public VersionCheckManager()
        {
            VersionApplicable = true;
        }

        [Serializable]
        public class VersionData
        {
            public bool versionQuery = true;
        }

        [Serializable]
        public class VersionInfo
        {
            public string minimumSupportedClientVersion;
        }

        private void OnVersionDataLoaded(string json, int httpCode)
        {
            VersionInfo data = JsonUtility.FromJson<VersionInfo>(json);

            if (data == null) 
                return;

            if (data.minimumSupportedClientVersion == null) 
                return;

            // System.Version compares each component numerically, so 1.10 is above 1.9, and a
            // missing component counts as lower: 1.2 is below 1.2.0, so client 1.2 fails a minimum
            // of 1.2.0. Strings that are not dotted numbers make the constructor throw.
            Version applicationVersion = new Version(Application.version);
            Version restVersion = new Version(data.minimumSupportedClientVersion);

            if (applicationVersion < restVersion)
            {
                VersionApplicable = false;

                Debug.Log(
                    string.Format("VersionCheckManager::OnVersionDataLoaded: Version not compatible {0} < {1}!", applicationVersion, restVersion));
            }
            else
            {
                Debug.Log(string.Format("VersionCheckManager::OnVersionDataLoaded: Version is compatible {0} >= {1}!",
                    applicationVersion, restVersion));

                VersionApplicable = true;
            }
        }

        public void LoadVersionData()
        {
            StartCoroutine(LoadVersionDataEnumerator());
        }

        public IEnumerator LoadVersionDataEnumerator()
        {
            var requestData = new VersionData()
            {
                versionQuery = true
            };
            
            yield return StartCoroutine(Auth.AuthenticationTools.Instance.UnprocessedUnAuthenticatedRequest(
                ConfigManager.Config.GetRooms,
                requestData, OnVersionDataLoaded));
        }        
    }
}
