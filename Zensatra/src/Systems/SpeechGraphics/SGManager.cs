/*
 * Gets a license string from a GraphQL endpoint and uses it to start the native speech graphics
 * library, then prepares the shared player and engine config templates. Start runs a coroutine
 * that waits for an authorization token, sends the query and passes the raw JSON and HTTP code to
 * a callback, which parses it and calls Initialize only on success. Initialize loads the character
 * file into unmanaged memory that both templates point to and raises SGInitialized. The manager
 * survives scene loads, and OnDestroy shuts the library down and frees that memory only if
 * initialization finished.
 */
namespace Zensatra.Systems.SpeechGraphics {
	using System;
	using System.Collections;
	using System.IO;
	using System.Runtime.InteropServices;
	using Auth;
	using Managers;
	using Newtonsoft.Json;
	using global::SpeechGraphics;
	using UnityEngine;
	using Object = UnityEngine.Object;

	[AllowImplicitInstantiation]
	public class SGManager : ZensatraManager<SGManager> {
		/// <summary>
		/// Raised at most once per manager, after both templates are filled; listeners can then
		/// build players from PlayerConfigTemplate.
		/// </summary>
		public static event Action SGInitialized;

		/// <summary>
		/// Copied into EngineConfigTemplate.buffer_sec, while outputBufferSeconds goes to
		/// PlayerConfigTemplate.buffer_sec; 0.120 means 120 ms.
		/// </summary>
		public float inputBufferSeconds = 0.120f;
		public float outputBufferSeconds = 0.120f;

		private  int charFileLength;
		/// <summary>
		/// Holds the character file bytes for both templates, so it has to stay allocated while
		/// they are in use; it is freed in OnDestroy.
		/// </summary>
		private  IntPtr unmanagedCharacterPtr = IntPtr.Zero;
		
		public SG_COM.SG_COM_PlayerConfig PlayerConfigTemplate;
		public SG_COM.SG_COM_EngineConfig EngineConfigTemplate;

		/// <summary>
		/// Set only as the last step of a successful Initialize, so OnDestroy skips shutdown and
		/// freeing when the fetch or initialization failed.
		/// </summary>
		private bool initialized;

		#region Initialization and Shutdown
		protected override void Awake() {
			base.Awake();
			DontDestroyOnLoad(gameObject);
		}

		private void Start() {
			// A non-200 code or any GraphQL error logs and returns, leaving the manager
			// uninitialized and SGInitialized unraised.
			StartCoroutine(FetchLicenseStringEnumerator(
				(json, httpCode) => {
					if(httpCode != 200) {
						Debug.LogError($"SGManager::Start: Fetching license string failed with code {httpCode}");
						return;
					}

					LicenseStringResponse response = JsonConvert.DeserializeObject<LicenseStringResponse>(json);
					// Only the first error message is logged.
					if(response.errors != null && response.errors.Length > 0) {
						Debug.LogError($"SGManager::Start: License string fetch error: {response.errors[0].message}");
						return;
					}

					Initialize(response.data.speechGraphicsLicenseString);
				}
				));
		}

		private IEnumerator FetchLicenseStringEnumerator(Action<string, int> onResponse) {
			// Checks once per frame, so the request is never sent before a token exists; if none
			// ever appears the coroutine keeps waiting.
			while(AuthenticationTools.AuthorizationToken == null) {
				yield return null;
			}

			string requestString = "{\"query\": \"query { speechGraphicsLicenseString }\"}";

			yield return AuthenticationTools.Instance.UnprocessedAuthenticatedRequest(ConfigManager.Config.GraphQL, requestString, onResponse);
		}

		private void Initialize(string licenseString) {
			Debug.Log("SGManager::Start: Trying to initialize speech graphics");
			// On any code other than OK nothing is loaded and initialized stays false.
			SG_COM.SG_COM_Error ec = SG_COM.SG_COM_Initialize(SG.SG_LoggingLevel.SG_LOGLEVEL_ERROR, null, licenseString);
			if(ec != SG_COM.SG_COM_Error.SG_COM_ERROR_OK) {
				Debug.Log("SGManager::Start: Failed to initialise SG Com");
				LogException(ec);
				return;
			}
			// ReadAllBytes needs a real file path; where streaming assets sit inside an archive
			// the file is first copied to persistent data by CopyFile and read from there.
			string charPath = Application.streamingAssetsPath + "/SpeechGraphics/" + "Avatar_v2.k";
			if(Application.platform == RuntimePlatform.Android) {
				CopyResourcesAndroid();
				charPath = Path.Combine(Application.persistentDataPath + "/Speech Graphics", "Avatar_v2.k");
			}
			byte[] tmp_arr = File.ReadAllBytes(charPath);
			charFileLength = tmp_arr.Length;

			// The bytes are copied to the unmanaged heap so the native side gets an address the
			// garbage collector will not move.
			unmanagedCharacterPtr = Marshal.AllocHGlobal(charFileLength);
			Marshal.Copy(tmp_arr, 0, unmanagedCharacterPtr, charFileLength);

			PlayerConfigTemplate.character_file_in_memory = unmanagedCharacterPtr;
			PlayerConfigTemplate.character_file_bytes = (uint)charFileLength;
			PlayerConfigTemplate.buffer_sec = outputBufferSeconds;
			PlayerConfigTemplate.animation_type = SG.SG_AnimationType.SG_BAKED_ANIMATION;

			EngineConfigTemplate.character_file_in_memory = unmanagedCharacterPtr;
			EngineConfigTemplate.character_file_bytes = (uint)charFileLength;
			EngineConfigTemplate.audio_sample_type = SG.SG_AudioSampleType.SG_AUDIO_FLOAT_32;
			EngineConfigTemplate.buffer_sec = inputBufferSeconds;
			EngineConfigTemplate.flag = SG_COM.SG_COM_EngineConfigFlag.SG_COM_ENGINE_CONFIG_ENABLE_IDLE;
			EngineConfigTemplate.custom_engine_data = IntPtr.Zero;

			SGInitialized?.Invoke();

			Debug.Log("SGManager::Start: SpeechGraphics initialized");
			initialized = true;
		}
		#endregion
		

		#region File Handling
		/// <summary>
		/// Loops until the request is done, so this returns only after the file is written or an
		/// error is logged; failures are logged, not thrown.
		/// </summary>
		public static void CopyFile(string fileName) {
			string sourcePath = Application.streamingAssetsPath + "/SpeechGraphics/" + fileName;//Canonical path in the asset folder.

			string destinationPath = Path.Combine(Application.persistentDataPath + "/Speech Graphics", fileName);
			WWW www = new WWW(sourcePath);
			while(!www.isDone){
			}
			if(string.IsNullOrEmpty(www.error)) {
				try{
					Directory.CreateDirectory(Directory.GetParent(destinationPath).ToString());
					File.WriteAllBytes(destinationPath, www.bytes);
				} catch(Exception e) {
					Debug.LogException(e);
				}
			} else {
				Debug.LogError("SGManager::CopyFile: File " + fileName + " doesn't exist in the StreamingAssets Folder, please copy it there.");
			}

		}

		public static void CopyResourcesAndroid() {
			string[] SGResources = new string[] {
			"Avatar_v2.k"
		};
			foreach(string resourcePath in SGResources) {
				CopyFile(resourcePath);
			}
		}
		#endregion

		/// <summary>
		/// Only the exception code prints anything; every other error code logs nothing here.
		/// </summary>
		public void LogException(SG_COM.SG_COM_Error ec) {
			if(ec == SG_COM.SG_COM_Error.SG_COM_ERROR_EXCEPTION) {
				IntPtr excPtr = SG_COM.SG_COM_GetExceptionText();
				if(excPtr != IntPtr.Zero) {
					Debug.Log("SGManager::LogException: " + Marshal.PtrToStringAnsi(excPtr));
				} else {
					Debug.Log("SGManager::LogException: Failed to get exception text.");
				}
			}
		}

		private void OnDestroy() {
			if(!initialized) return;
			Debug.Log("SGManager::OnDestroy: Shutting down speech graphics");
			// Shutdown comes before FreeHGlobal, keeping the character buffer allocated until the
			// library has shut down.
			SG_COM.SG_COM_Error ec = SG_COM.SG_COM_Shutdown();
			Marshal.FreeHGlobal(unmanagedCharacterPtr);
			if(ec != SG_COM.SG_COM_Error.SG_COM_ERROR_OK) {
				Debug.Log("SGManager::OnDestroy: Failed to shutdown SG Com");
				LogException(ec);
			}
		}

		/// <summary>
		/// Matches JSON shaped like
		/// {"data":{"speechGraphicsLicenseString":...},"errors":[{"message":...}]}; Json.NET fills
		/// the public fields by name.
		/// </summary>
		[Serializable] private class LicenseStringResponse {
			public LicenseStringData data;
			public LicenseStringError[] errors;
		}

		[Serializable] private class LicenseStringData {
			public string speechGraphicsLicenseString;	
		}

		[Serializable] private class LicenseStringError {
			public string message;
		}
	}
}
