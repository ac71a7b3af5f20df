namespace Zensatra.Managers
{
	using System;
	using System.Collections;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using Zensatra.Auth;
	using MimeTypes;
	using Newtonsoft.Json;
	using UnityEngine;

	/// <summary>
	/// Manager for calls related to teams file storage
	/// </summary>
	[InstantiateOnStart]
	public class TeamFilesManager : ZensatraManager<TeamFilesManager>
	{
		#region Structres
		/// <summary>
		/// One queued upload request; the three callbacks are handed unchanged to the coroutine
		/// that runs it.
		/// </summary>
		public struct StoreBufferElement
		{
			public string filePath;
			public string teamId;
			public bool generateFilePostfix;
			public Action<string> SuccessCallback;
			public Action<float> ProgressCallback;
			public Action<string> FailedCallback;
		}
		#endregion

		#region Serialized
		// Configuration
		private static readonly string CREATE_TEAM_FILE_DEFERRED_QUERY =
			"mutation ($teamId: ID!, $itemType: String!, $creationParams: TeamFileCreationParams) { createTeamFileDeferred(teamId: $teamId, itemType: $itemType, creationParams: $creationParams) " +
				"{ " +
				"uploadURL, " +
				"fileName, " +
				"statusItemId, " +
				"tagsStr " +
				"} " +
			"}";

		// Set to default to 1 which means sequential uploads
		// Set higher to increase number of simultanious uploads
		public static int MAX_SIMULTANIOUS_STORES = 1;
		#endregion

		#region Non-Serialized
		// Store object count
		public int ActiveStoreCount
		{
			get; private set;
		}

		// Queue state information
		public int StoreQueueCount => storeBuffer.Count;
		/// <summary>
		/// ConcurrentQueue keeps FIFO order, so uploads start in the order StoreObject was called.
		/// </summary>
		private ConcurrentQueue<StoreBufferElement> storeBuffer = new ConcurrentQueue<StoreBufferElement>();
		#endregion

		#region Classes
		// Classes for team file creation deferred
		private class TeamFileCreationParams
		{
			public string name;
			public string permission;
			public bool generateFilePostfix;
		}

		private class CreateTeamFileDeferredVariables
		{
			public string teamId;
			public string itemType;
			public TeamFileCreationParams creationParams;
		}

		private class CreateTeamFileDeferredRequest
		{
			public string query;
			public CreateTeamFileDeferredVariables variables;
		}

		private class SignedUploadUrlResponse
		{
			public string uploadURL;
			public string fileName;
			public string statusItemId;
			public string tagsStr;
		}

		private class CreateTeamFileDeferredData
		{
			public SignedUploadUrlResponse createTeamFileDeferred;
		}

		private class CreateTeamFileDeferredError
		{
			public string message;
		}

		private class CreateTeamFileDeferredResponse
		{
			public CreateTeamFileDeferredData data;
			public CreateTeamFileDeferredError[] errors;
		}
		#endregion

		#region Callbacks
		/// <summary>
		/// Reports progress only as a final 1 on success; no intermediate values are sent, and
		/// nothing is reported on failure.
		/// </summary>
		private IEnumerator UploadFile(SignedUploadUrlResponse signedUrlData, string filePath, string fileType, Action<float> progressCallback, Action<string> failedCallback)
		{
			//Upload to S3
			Debug.Log("TeamFilesManager::UploadFile: Uploading " + filePath);
			String error = null;
			
			// Request headers:
			// Content-Type
			// x-amz-tagging
			Dictionary<string, string> requestHeaders = new Dictionary<string, string>()
			{
				{ "Content-Type", fileType },
				{ "x-amz-tagging", signedUrlData.tagsStr }
			};
			
			//Upload file using AWS call
			yield return AWSManager.UploadFile(signedUrlData.uploadURL, requestHeaders, filePath,
				(e) =>
				{
					// Any non-null error marks the upload failed, even an empty message.
					error = e;
				});

			//Validate callback went ok
			if (error != null)
			{
				// The message names StoreObjectInternal although it comes from this coroutine;
				// keep that in mind when searching logs.
				failedCallback?.Invoke("TeamFilesManager::StoreObjectInternal: Failed to upload file " +
					signedUrlData.fileName +
					", error: " + error);
				yield break;
			}
			
			progressCallback?.Invoke(1f);
		}
		
		/// <summary>
		/// Each call raises ActiveStoreCount once, and every exit path that reaches a callback
		/// lowers it once through StoreObjectCompleted.
		/// </summary>
		private IEnumerator StoreObjectCoroutine(string filePath, string teamId, bool generateFilePostfix,
			Action<float> progressCallback, Action<string> successCallback, Action<string> failedCallback)
		{
			// Increment active store counter
			ActiveStoreCount++;

			// Signed url data
			SignedUploadUrlResponse signedUrlData = null;
			
			// Extract file name and type
			string fileName = System.IO.Path.GetFileName(filePath);
			// An unknown extension still yields a MIME type from the map, and the same value is
			// sent as itemType and as the upload Content-Type.
			string fileType = MimeTypeMap.GetMimeType(System.IO.Path.GetExtension(fileName));

			// Create data to send
			CreateTeamFileDeferredRequest createTeamFileDeferredRequest = new CreateTeamFileDeferredRequest
			{
				query = CREATE_TEAM_FILE_DEFERRED_QUERY,
				variables = new CreateTeamFileDeferredVariables
				{
					teamId = teamId,
					itemType = fileType,
					creationParams = new TeamFileCreationParams
					{
						name = fileName,
						permission = "public",
						generateFilePostfix = generateFilePostfix
					}
				}
			};

			// Fetch signed url
			yield return StartCoroutine(AuthenticationTools.Instance.UnprocessedAuthenticatedRequest(
				ConfigManager.Config.GraphQL,
				createTeamFileDeferredRequest,
				(json, httpCode) => // Callback
				{
					//Validate server response code
					if (httpCode != 200)
					{
						// The counter is lowered and the queue refilled before the caller hears of
						// the failure, so a retry from the callback is queued behind work already
						// waiting.
						StoreObjectCompleted(() =>
						{
							failedCallback?.Invoke($"TeamFilesManager::StoreObjectCoroutine: Failed to generate signed url, server response: {httpCode}");
						});
						return;
					}

					// Deserialize response
					CreateTeamFileDeferredResponse response = null;
					try
					{
						response = JsonConvert.DeserializeObject<CreateTeamFileDeferredResponse>(json);
					}
					catch (JsonException)
					{
						response = null;
					}
					
					// Validate errors
					if (response?.errors is { Length: > 0 })
					{
						// Only the first GraphQL error message reaches the caller.
						StoreObjectCompleted(() =>
						{
							failedCallback?.Invoke("TeamFilesManager::StoreObjectCoroutine: " +
								"Error generating signed url: " + response.errors[0].message);
						});
						return;
					}

					// Store request result
					signedUrlData = response?.data?.createTeamFileDeferred;
					if (signedUrlData == null)
					{
						StoreObjectCompleted(() =>
						{
							failedCallback?.Invoke("TeamFilesManager::StoreObjectCoroutine: Invalid signed url response");
						});
					}
				}));

			// Validate that the request returned data
			if (signedUrlData == null)
			{
				// Reached after a reported failure, since the callback leaves signedUrlData null;
				// StoreObjectCompleted has already run, so nothing more is done here.
				yield break;
			}
			
			// Upload file to signed url
			bool uploadFailed = false;
			// UploadFile reports failure only through the callback, so the flag is the only way to
			// tell the outcome here.
			yield return StartCoroutine(UploadFile(
				signedUrlData,
				filePath,
				fileType,
				progressCallback,
				(error) => // Failure callback
				{
					uploadFailed = true;
					StoreObjectCompleted(() =>
					{
						failedCallback?.Invoke(error);
					});
				}));

			// Failure was already reported
			if (uploadFailed)
			{
				yield break;
			}

			// Execute success callback
			StoreObjectCompleted(() =>
            {
				// The success value is the statusItemId from the signed-url response, not the
				// stored file name.
				successCallback?.Invoke(signedUrlData.statusItemId);
			});
		}
		#endregion

		#region Internal
		/// <summary>
		/// Decrement comes before refilling so the freed slot can start the next queued store right
		/// away; the callback runs last.
		/// </summary>
		private void StoreObjectCompleted(Action callback)
		{
			// Decrement active store counter
			ActiveStoreCount--;

			// Update
			UpdateStoreObjectBuffer();

			// Invoke callback
			callback?.Invoke();
		}

		private void UpdateStoreObjectBuffer()
		{
			// With MAX_SIMULTANIOUS_STORES at 0 or below nothing is ever started and the queue
			// only grows.
			while (storeBuffer.Count > 0 && ActiveStoreCount < MAX_SIMULTANIOUS_STORES)
			{
				// Execute
				if (storeBuffer.TryDequeue(out StoreBufferElement element))
				{
					StartCoroutine(StoreObjectCoroutine(
                        element.filePath,
                        element.teamId,
                        element.generateFilePostfix,
                        element.ProgressCallback,
                        element.SuccessCallback,
                        element.FailedCallback));
				}
			}
		}

		/// <summary>
		/// Every store goes through the queue, even when a slot is free, so the concurrency limit
		/// has a single point of control.
		/// </summary>
		private void StoreObjectInternal(string teamId, string filePath, bool generateFilePostfix, Action<string> successCallback, Action<float> progressCallback, Action<string> failedCallback)
		{
			// Buffer
			storeBuffer.Enqueue(new StoreBufferElement()
            {
				teamId = teamId,
				filePath = filePath,
				generateFilePostfix = generateFilePostfix,
				SuccessCallback = successCallback,
				ProgressCallback = progressCallback,
				FailedCallback = failedCallback
            });

			// Update
			UpdateStoreObjectBuffer();
		}
		#endregion

		#region API
		/// <summary>
		/// Store object in a teams file storage
		/// </summary>
		/// <param name="teamId">Identifier for the team that should own the file</param>
		/// <param name="filePath">Absolute path to the file to store</param>
		/// <param name="generateFilePostfix">Generate a file postfix to avoid collisions</param>
		/// <param name="successCallback">Status item id of the stored file</param>
		/// <param name="progressCallback">Upload progress [0,1]</param>
		/// <param name="failedCallback">Failure message</param>
		public static void StoreObject(string teamId, string filePath, bool generateFilePostfix = false, Action<string> successCallback = null, Action<float> progressCallback = null, Action<string> failedCallback = null)
		{
			// With no instance the request is dropped silently and no callback fires.
			ZensatraManager<TeamFilesManager>.Instance?.StoreObjectInternal(teamId, filePath, generateFilePostfix, successCallback, progressCallback, failedCallback);
		}
		#endregion
	}
}
