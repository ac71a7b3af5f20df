/*
 * Downloads scene asset bundles into a disk cache, checks them against remote hashes, loads them
 * into memory and loads scenes asynchronously. Each cached bundle file sits under the persistent
 * data path at a location mirroring its URL path, next to a ".hash.txt" file holding its expected
 * hash and a ".url.txt" file holding its source URL. On Awake the in-memory index is rebuilt from
 * those files, and each entry is then compared against its remote hash one at a time. Loaded
 * bundles are tracked by full file path, and scene names map to the path of the bundle that
 * supplied them, so unloading must clear both maps. Non-UI scene loads stay unactivated until
 * AllowSceneActivation is called.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Zensatra.Network;
using Zensatra.UI;
using Zensatra.Utils;
using UnityEngine;
using UnityEngine.CrashReportHandler;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnitySceneManager = UnityEngine.SceneManagement.SceneManager;


namespace Zensatra.Managers
{
    /// <summary>
    /// All state and entry points are static; the manager instance is used only to start
    /// coroutines.
    /// </summary>
    [AllowImplicitInstantiation]
    public class SceneManager : ZensatraManager<SceneManager>
    {
        /// <summary>
        /// Appended to a cached bundle's file path to name the file that stores the bundle's source
        /// URL.
        /// </summary>
        private const string BUNDLE_URL_SUFFIX = ".url.txt";
        /// <summary>
        /// Appended to the bundle URL to fetch the remote hash, and to the cached bundle path to
        /// name the local hash file.
        /// </summary>
        private const string BUNDLE_HASH_SUFFIX = ".hash.txt";
        /// <summary>
        /// Subfolder of Application.persistentDataPath that holds every cached bundle and its hash
        /// and URL files.
        /// </summary>
        private const string BUNDLE_CACHE_PATH = "bundlecache";
        /// <summary>
        /// The retry loop stops once the attempt counter exceeds this value, so a hash fetch makes
        /// up to four attempts: one initial request plus three retries.
        /// </summary>
        private const int MAX_HASH_REQUEST_RETRIES = 3;
        
        /// <summary>
        /// Index entry for one bundle on disk. IsUpToDate is false for entries rebuilt from disk
        /// until a remote hash check matches, and Error is set when a re-download of a known URL
        /// fails.
        /// </summary>
        public class CachedBundle
        {
            public string BundlePath;
            public string Hash;
            public string Error;
            public bool IsUpToDate;
        }

        /// <summary>
        /// Outcome of a remote hash fetch. Error is non-null only when every attempt failed, and
        /// Hash is then null.
        /// </summary>
        public class ExternalHash
        {
            public string Error;
            public string Hash;
        }

        public const string INIT_SCENE = "Initialization";

        public const string LOADING_SCENE = "Loading";

        public const string HOME_SCENE = "home_space";

        private static float progress = 0f;

        /// <summary>
        /// Set in Awake. Every URL-to-path helper resolves against it.
        /// </summary>
        private static string cacheDirectory;

        /// <summary>
        /// Keyed by the platform-suffixed bundle URL. It is rebuilt from the hash and URL files in
        /// InitializeCache and updated by downloads and deletions.
        /// </summary>
        private static Dictionary<string, CachedBundle> cachedBundles = new Dictionary<string, CachedBundle>();

        /// <summary>
        /// Keyed by FileInfo.FullName of the bundle file, so any path given to the load or unload
        /// methods is normalised through FileInfo before lookup.
        /// </summary>
        private static Dictionary<string, AssetBundle> loadedBundles= new Dictionary<string, AssetBundle>();

        /// <summary>
        /// Maps a scene name to the full path of the bundle it was loaded with.
        /// LoadBundleIntoMemory uses it to unload a different bundle that already supplies the same
        /// scene name.
        /// </summary>
        private static Dictionary<string, string> loadedScenes= new Dictionary<string, string>();

        public static event Action CacheUpdated;

        public static event Action StartBundleLoad;

        /// <summary>
        /// A plain delegate field rather than an event. During a download it is invoked about 30
        /// times per second with the request progress, from 0 to 1.
        /// </summary>
        public static Action<float> DownloadProgress;

        public static Action<string, float> BundleDownloadProgress;

        /// <summary>
        /// Receives the caller's retryCount unchanged, just before the old files are replaced by a
        /// new download.
        /// </summary>
        public static event Action <int> DownloadStarted;

        /// <summary>
        /// Raised before the local bundle file is re-hashed on a background thread.
        /// </summary>
        public static event Action HashValidationStarted;

        /// <summary>
        /// Raised at most once per scene load, when loading reaches 90%, which is before
        /// activation.
        /// </summary>
        public static event Action<bool> SceneLoaded;

        public static event Action<bool> StartSceneLoad;

        public static event Action<string, bool> BundleCacheFound;

        /// <summary>
        /// Passed the same AssetBundleCreateRequest on every frame of the load, so listeners can
        /// read its progress.
        /// </summary>
        public static event Action<AssetBundleCreateRequest> SceneInitializationProgress;

        /// <summary>
        /// Holds only the most recent load; each call to LoadSceneEnumerator overwrites it.
        /// </summary>
        private static AsyncOperation currentAsyncSceneLoadOperation;

        /// <summary>
        /// Updated when SceneLoaded fires, not when the load starts.
        /// </summary>
        public static bool IsUiScene = false;

        /// <summary>
        /// Each of these three properties compares the active scene's name to a constant with
        /// case-sensitive ordinal equality.
        /// </summary>
        public static bool InLoadingScene
        {
            get { return UnitySceneManager.GetActiveScene().name.Equals(LOADING_SCENE); }
        }
        public static bool InInitScene
        {
            get { return UnitySceneManager.GetActiveScene().name.Equals(INIT_SCENE); }
        }

        public static bool InHomeScene
        {
            get { return UnitySceneManager.GetActiveScene().name.Equals(HOME_SCENE); }
        }

        /// <summary>
        /// Non-UI loads wait at 90% until this is called. It affects only the latest load and does
        /// nothing if no load has started.
        /// </summary>
        public static void AllowSceneActivation()
        {
            if (currentAsyncSceneLoadOperation != null)
            {
                currentAsyncSceneLoadOperation.allowSceneActivation = true;
            }
        }

        /// <summary>
        /// The order matters: cacheDirectory must be set before InitializeCache fills
        /// cachedBundles, and CheckCacheState enumerates those entries afterwards.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            cacheDirectory = Path.Combine(Application.persistentDataPath, BUNDLE_CACHE_PATH);
            InitializeCache();

            StartCoroutine(CheckCacheState());
        }

        private static string UrlToCachedBundlePath(string url)
        {
            if (Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
            {
                string name = uri.PathAndQuery.TrimStart('/');
                string basePath = Path.GetFullPath(cacheDirectory);
                string fullPath = Path.GetFullPath(Path.Combine(basePath, name));
                // The trailing separator keeps a sibling folder such as "bundlecache2" from
                // passing the prefix check.
                string basePrefix = basePath.EndsWith(Path.DirectorySeparatorChar.ToString())
                    ? basePath
                    : basePath + Path.DirectorySeparatorChar;
                if (fullPath.StartsWith(basePrefix, StringComparison.Ordinal))
                {
                    return fullPath;
                }
            }
            return null;
        }

        /// <summary>
        /// The hash file sits next to the bundle file, and this returns null whenever the URL has
        /// no cache path.
        /// </summary>
        private static string UrlToCachedHashPath(string url)
        {
            string cachedBundlePath = UrlToCachedBundlePath(url);
            if (!string.IsNullOrEmpty(cachedBundlePath))
            {
                return cachedBundlePath + BUNDLE_HASH_SUFFIX;
            }
            return null;
        }

        /// <summary>
        /// Same as the hash path but with the URL suffix, and also null for URLs that don't map
        /// into the cache.
        /// </summary>
        private static string UrlToCachedUrlPath(string url)
        {
            string cachedBundlePath = UrlToCachedBundlePath(url);
            if (!string.IsNullOrEmpty(cachedBundlePath))
            {
                return cachedBundlePath + BUNDLE_URL_SUFFIX;
            }
            return null;
        }

        /// <summary>
        /// Tries to open the file exclusively for read and write, and treats any IOException as
        /// locked. FileNotFoundException is an IOException, so a missing file also reports as
        /// locked. Other exceptions, such as access denial, propagate to the caller.
        /// </summary>
        private static bool FileLocked(FileInfo file)
        {
            FileStream stream = null;

            try
            {
                stream = file.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException e)
            {
                Debug.Log("Already downloading the same bundle. " + e.Message);
                return true;
            }
            finally
            {
                // Runs on both the locked and the unlocked path, so a successful probe never keeps
                // the file open.
                stream?.Close();
            }
            //file is not locked
            return false;
        }

        /// <summary>
        /// Iterators can't return values, so the result is passed to onResult. Callers yield this
        /// enumerator as a nested coroutine and read the captured result after it finishes.
        /// </summary>
        static IEnumerator RetrieveExternalHashCoroutine(string hashUrl, Action<ExternalHash> onResult)
        {
            UnityWebRequest hashRequest = UnityWebRequest.Get(hashUrl);
            Debug.Log("SceneManager::RetrieveExternalHash: Downloading hash file from " + hashRequest.url);
            string error = null;
            string externalHash = null;
            int hashRequestRetries = 0;
            do
            {
                // A UnityWebRequest can be sent only once, so every retry builds a new request;
                // the first pass reuses the one created above.
                if (hashRequestRetries > 0)
                {
                    hashRequest = UnityWebRequest.Get(hashUrl);
                }
                // Cleared on each attempt so that a later success ends the loop.
                error = null;
                hashRequestRetries++;
                yield return hashRequest.SendWebRequest();
                if (hashRequest.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogError("SceneManager::RetrieveExternalHash: Failed to fetch hash from " + hashRequest.url + ".");

                    error = string.Format("Network error on retrieving validation file! ({0})",
                        hashRequest.responseCode);
                }
                else
                {
                    // Trimmed so that trailing whitespace or newlines in the remote file don't
                    // break the equality check against the local hash.
                    externalHash = hashRequest.downloadHandler.text.Trim();
                }
            } while (error != null && hashRequestRetries <= MAX_HASH_REQUEST_RETRIES);
            // Always invoked once the loop ends. On failure the Error carries the response code of
            // the last attempt.
            onResult?.Invoke(new ExternalHash { Error = error, Hash = externalHash });
        }

        /// <summary>
        /// Expects a URL that already has its platform suffix; DownloadBundle adds it. The bundle
        /// is downloaded unless both the local hash file matches the remote hash and the file's
        /// bytes re-hash to that same value.
        /// </summary>
        private static IEnumerator DownloadBundledSceneEnumerator(string url, int retryCount, Action successCallback, Action<string> failedCallback)
        {
            progress = 0;

            // A URL that doesn't map into the cache ends the coroutine without calling either
            // callback.
            string bundlePath = UrlToCachedBundlePath(url);
            if (bundlePath == null)
            {
                yield break;
            }
            FileInfo info = new FileInfo(bundlePath);
            // A newly created directory can't contain the file, so the lock check runs only when
            // the directory already exists.
            if (!info.Directory.Exists)
            {
                info.Directory.Create();
            }
            else if (info.Exists && FileLocked(info))
            {
                failedCallback?.Invoke("File " + info.FullName + " locked.");
                yield break;
            }

            // Only the re-hash below can clear this flag; any missing file or mismatch keeps it
            // true and forces a download.
            bool refresh = true;
            string hashUrl = url + BUNDLE_HASH_SUFFIX;
            string hashPath = UrlToCachedHashPath(url);
            string localHash = null;
            string externalHash = null;

            // Without a local hash file, the remote hash is not fetched here; it is fetched after
            // the old files are removed.
            if (hashPath != null && File.Exists(hashPath))
            {
                try
                {
                    localHash = File.ReadAllText(hashPath)?.Trim();
                }
                catch (Exception e)
                {
                    failedCallback?.Invoke("Failed to check validation file, " + e.Message);
                    yield break;
                }

                ExternalHash hashResult = null;
                yield return RetrieveExternalHashCoroutine(hashUrl, result => hashResult = result);
                if (hashResult.Error != null)
                {
                    failedCallback?.Invoke(hashResult.Error);
                    yield break;
                }
                externalHash = hashResult.Hash;

                // For example, with local "abc" and remote "abc", a file that hashes to "abc"
                // clears refresh, while one that hashes to "abd" keeps it set. Hashing runs on the
                // thread pool so frames keep rendering, and WaitUntil polls for completion once
                // per frame.
                if (string.Equals(localHash, externalHash) && File.Exists(bundlePath))
                {
                    HashValidationStarted?.Invoke();
                    Task hashTask = Task.Run(() =>
                    {
                        string hash = Utils.HashUtility.GetHashString(File.ReadAllBytes(bundlePath)).Trim();
                        refresh = !string.Equals(localHash, hash);
                    });

                    yield return new WaitUntil(() => hashTask.IsCompleted);
                }
            }

            string urlPath = UrlToCachedUrlPath(url);
            // A bundle whose hash is valid but has no index entry matching its path is still
            // downloaded again.
            if (refresh || !IsBundleCached(url))
            {
                try
                {
                    // The hash, URL and bundle files are all removed before the download. If the
                    // old bundle is in memory, Unload(true) also destroys any objects loaded from
                    // it, and the bundle's scene mappings and index entry are dropped.
                    if (File.Exists(hashPath))
                    {
                        File.Delete(hashPath);
                    }

                    if (File.Exists(urlPath))
                    {
                        File.Delete(urlPath);
                    }

                    if (File.Exists(bundlePath))
                    {
                        File.Delete(bundlePath);
                        if (loadedBundles.TryGetValue(info.FullName, out AssetBundle loadedBundle))
                        {
                            Debug.Log("SceneManager::DownloadBundledSceneEnumerator: Unloading " + loadedBundle?.name);
                            loadedBundle?.Unload(true);
                            loadedBundles.Remove(info.FullName);
                            RemoveScenesByPath(info.FullName);
                        }
                        cachedBundles.Remove(url);
                        CacheUpdated?.Invoke();
                    }
                }
                catch (Exception e)
                {
                    failedCallback?.Invoke("Failed to remove old version: " + e.Message);
                    yield break;
                }

                DownloadStarted?.Invoke(retryCount);
                // Still empty here when no local hash file existed, so the remote hash is fetched
                // now.
                if (string.IsNullOrEmpty(externalHash))
                {
                    ExternalHash hashResult = null;
                    yield return RetrieveExternalHashCoroutine(hashUrl, result => hashResult = result);
                    if (hashResult.Error != null)
                    {
                        failedCallback?.Invoke(hashResult.Error);
                        yield break;
                    }
                    externalHash = hashResult.Hash;
                }

                // The hash and URL files are written before the bundle arrives. If the download
                // never completes, InitializeCache finds a hash file with no bundle and deletes
                // both files on the next start.
                Debug.Log("SceneManager::DownloadBundledSceneEnumerator: Storing scene hash.");
                try
                {
                    using (StreamWriter writer = File.CreateText(hashPath))
                    {
                        writer.Write(externalHash);
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError("SceneManager::DownloadBundledSceneEnumerator: Failed to store scene hash, " + e.Message + ".");
                    failedCallback?.Invoke("Failed to write validation file!");
                    yield break;
                }

                Debug.Log("SceneManager::DownloadBundledSceneEnumerator: Storing scene url.");
                try
                {
                    using (StreamWriter writer = File.CreateText(urlPath))
                    {
                        writer.Write(url);
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError("SceneManager::DownloadBundledSceneEnumerator: Failed to store scene url, " + e.Message + ".");
                    failedCallback?.Invoke("Failed to write location file!");
                    yield break;
                }

                string bundleError = null;
                UnityWebRequest bundleRequest = UnityWebRequest.Get(url);
                // DownloadHandlerFile streams the response body directly into the cache path
                // instead of holding it in memory.
                bundleRequest.downloadHandler = new DownloadHandlerFile(bundlePath);
                UnityWebRequestAsyncOperation operation = bundleRequest.SendWebRequest();
                while (!operation.isDone)
                {
                    DownloadProgress?.Invoke(operation.progress);
                    // A delay of 1/30 second between polls, so progress is reported about 30 times
                    // per second.
                    yield return new WaitForSeconds(0.033333335f);
                }

                if (bundleRequest.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogError("SceneManager::DownloadBundledSceneEnumerator: Unable to load bundle from from " + bundleRequest.url + ".");

                    bundleError = "Unable to load bundle at " + bundleRequest.url;

                    // Index entries are keyed by URL, so an existing entry for this URL records
                    // the failure message.
                    if(cachedBundles.TryGetValue(bundleRequest.url, out CachedBundle error))
                    {
                        error.Error = bundleError;
                    }
                    
                }
                else
                {
                    // A fresh download is marked up to date at once, with the hash that was just
                    // written to disk.
                    cachedBundles.Add(bundleRequest.url, new CachedBundle { BundlePath = bundlePath, Hash = externalHash, IsUpToDate = true });

                    Debug.Log("SceneManager::DownloadBundledSceneEnumerator: Finished downloading bundle. URL: " + bundleRequest.url);
                }

                // Listeners are notified on both success and failure, before the matching callback
                // runs.
                CacheUpdated?.Invoke();
                if (string.IsNullOrEmpty(bundleError))
                {
                    successCallback?.Invoke();
                }
                else
                {
                    failedCallback?.Invoke(bundleError);
                }
            }
            else
            {
                // The cached copy is valid, so the coroutine reports success without downloading.
                successCallback?.Invoke();
            }
        }

        /// <summary>
        /// Applies the platform suffix itself, so callers pass the base URL. Nothing happens if
        /// this file is already loaded; otherwise any other bundle recorded under the same scene
        /// name is unloaded first.
        /// </summary>
        public static IEnumerator LoadBundleIntoMemory(string url, string sceneName)
        {
            url = SceneManager.GetFullPlatformPath(url);

            string bundlePath = UrlToCachedBundlePath(url);
            FileInfo info = new FileInfo(bundlePath);

            // Only load if we don't already have it
            if (!loadedBundles.Keys.Contains(info.FullName))
            {
                //Unload the other one first
                if(loadedScenes.TryGetValue(sceneName, out string path))
                {
                    Debug.Log($"SceneManager::LoadBundleIntoMemory: A different asset bundle with scene name {sceneName} already loaded, unloading...");
                    UnloadBundleByPath(path);
                }

                Debug.Log("SceneManager::LoadBundleIntoMemory: loading cached bundle into memory...");

                AssetBundleCreateRequest bundle = AssetBundle.LoadFromFileAsync(bundlePath);
                StartBundleLoad?.Invoke();
                SceneInitializationProgress?.Invoke(bundle);
                // Progress is raised once before the loop, once each frame while loading, and once
                // after completion, so listeners see both the first and final state.
                while (!bundle.isDone)
                {
                    SceneInitializationProgress?.Invoke(bundle);

                    yield return null;
                }
                Debug.Log("SceneManager::LoadBundleIntoMemory: AssetBundle loaded into memory.");
                SceneInitializationProgress?.Invoke(bundle);
                // Both maps are updated together so that the unload methods can later clear the
                // scene mapping by path.
                loadedBundles.Add(info.FullName, bundle.assetBundle);
                loadedScenes.Add(sceneName, info.FullName);
            }
        }

        /// <summary>
        /// The matches are copied to a list first, because removing entries from a Dictionary while
        /// enumerating it throws.
        /// </summary>
        private static void RemoveScenesByPath(string path)
        {
            foreach(KeyValuePair<string, string> kvp in loadedScenes.Where(kvp => kvp.Value.Equals(path)).ToList())
            {
                loadedScenes.Remove(kvp.Key);
            }
        }

        /// <summary>
        /// Applies the platform suffix. The URL must map into the cache, because a null path makes
        /// the FileInfo constructor throw.
        /// </summary>
        public static void DeleteBundleByURL(string url, Action<bool> progressCallback)
        {
            url = SceneManager.GetFullPlatformPath(url);
            DeleteBundleByPath(UrlToCachedBundlePath(url), progressCallback);
        }

        /// <summary>
        /// Calls progressCallback with false before deleting and with true afterwards. Nothing is
        /// reported if the file doesn't exist. The hash and URL files stay on disk, and
        /// InitializeCache clears such files on the next start.
        /// </summary>
        public static void DeleteBundleByPath(string path, Action<bool> progressCallback)
        {
            FileInfo info = new FileInfo(path);

            Debug.Log("SceneManager::DeleteBundleByPath: " + path);
            if (File.Exists(path))
            {
                progressCallback?.Invoke(false);
                File.Delete(path);
                if (loadedBundles.TryGetValue(info.FullName, out AssetBundle loadedBundle))
                {
                    Debug.Log("SceneManager::DeteleBundleByPath: Unloading " + loadedBundle?.name);
                    loadedBundle?.Unload(true);
                    loadedBundles.Remove(info.FullName);
                    RemoveScenesByPath(info.FullName);
                }

                // The index is keyed by URL, so the entry is found by its stored path. When
                // nothing matches, FirstOrDefault returns a default pair whose Key is null.
                var key = cachedBundles.FirstOrDefault(kvp => kvp.Value.BundlePath == info.FullName).Key;
                if (key != null)
                {
                    cachedBundles.Remove(key);
                }
                progressCallback?.Invoke(true);
                CacheUpdated?.Invoke();
            }
        }

        /// <summary>
        /// Frees the bundle from memory but leaves its cached file on disk.
        /// </summary>
        public static void UnloadBundleByURL(string url)
        {
            url = SceneManager.GetFullPlatformPath(url);
            UnloadBundleByPath(UrlToCachedBundlePath(url));
        }

        /// <summary>
        /// An empty or null path is ignored. Unload(true) also destroys any objects already loaded
        /// from the bundle.
        /// </summary>
        public static void UnloadBundleByPath(string path)
        {
            if (!string.IsNullOrEmpty(path))
            {
                FileInfo info = new FileInfo(path);

                if(loadedBundles.TryGetValue(info.FullName, out AssetBundle loadedBundle))
                {
                    Debug.Log("SceneManager::UnloadBundleByPath: Unloading " + loadedBundle?.name);
                    loadedBundle?.Unload(true);
                    loadedBundles.Remove(info.FullName);
                    RemoveScenesByPath(info.FullName);
                }
            }
        }

        /// <summary>
        /// Iterates over a copy because each deletion removes its index entry. The keys already
        /// contain the platform name, so GetFullPlatformPath adds no second suffix.
        /// </summary>
        public static void ClearCache()
        {
            cachedBundles.ToArray().ForEach(kvp => DeleteBundleByURL(kvp.Key, null));
        }

        /// <summary>
        /// Rebuilds the index from disk, using each hash file as the anchor. For example,
        /// "x/s_android.hash.txt" yields the bundle "x/s_android" and the URL file
        /// "x/s_android.url.txt". A hash file without a bundle is deleted with its URL file, and
        /// locked or unreadable sets are skipped. Entries start with IsUpToDate set to false.
        /// </summary>
        private static void InitializeCache()
        {
            if (!Directory.Exists(cacheDirectory))
            {
                Directory.CreateDirectory(cacheDirectory);
            }
            else
            {
                // Only needed when the directory already existed; a directory created just now
                // holds nothing to index.
                cachedBundles.Clear();
                foreach (string path in Directory.GetFiles(cacheDirectory, "*.hash.txt", SearchOption.AllDirectories))
                {

                    FileInfo hashFile = new FileInfo(path);
                    if (FileLocked(hashFile))
                    {
                        Debug.LogError("SceneManager::CheckOrCreateCache: Hash file " + hashFile.FullName + " file locked!");
                        continue;
                    }

                    // Replace strips every occurrence of the suffix, not only the trailing one.
                    string assetBundlePath = path.Replace(BUNDLE_HASH_SUFFIX, "");

                    string urlFilePath = path.Replace(BUNDLE_HASH_SUFFIX, BUNDLE_URL_SUFFIX);

                    if (!File.Exists(assetBundlePath))
                    {
                        try
                        {
                            if (File.Exists(path))
                            {
                                File.Delete(path);
                            }

                            if (File.Exists(urlFilePath))
                            {
                                File.Delete(urlFilePath);
                            }

                        }
                        catch (Exception e)
                        {
                            Debug.LogError("SceneManager::CheckOrCreateCache: Failed to clear orphan files, error: " + e.Message);
                            continue;
                        }
                        continue;
                    }

                    FileInfo assetBundleFile = new FileInfo(assetBundlePath);
                    if (FileLocked(assetBundleFile))
                    {
                        Debug.LogError("SceneManager::CheckOrCreateCache: Asset bundle " + assetBundleFile.FullName + " file locked!");
                        continue;
                    }

                    FileInfo urlFile = new FileInfo(urlFilePath);
                    // FileLocked also reports a missing URL file as locked, so that bundle is
                    // skipped and not indexed.
                    if (FileLocked(urlFile))
                    {
                        Debug.LogError("SceneManager::CheckOrCreateCache: Asset bundle " + urlFile.FullName + " file locked!");
                        continue;
                    }

                    try
                    {
                        string url = File.ReadAllText(urlFilePath);

                        string hash = File.ReadAllText(path);
                        // Neither value is trimmed here; CheckCacheState trims the stored hash
                        // before comparing.
                        cachedBundles.Add(url, new CachedBundle { BundlePath = assetBundleFile.FullName, Hash = hash, IsUpToDate = false });
                    }
                    catch(Exception e)
                    {
                        Debug.LogError("SceneManager::CheckOrCreateCache: Error reading bundle hash, error: " + e.Message);
                        continue;
                    }
                }
            }
        }

        /// <summary>
        /// LoadSceneAsync returns null when the scene can't be found. In that case the session
        /// connection is torn down, the room is exited and an error dialog is shown. Non-UI scenes
        /// are held at 90% until AllowSceneActivation is called.
        /// </summary>
        private static IEnumerator LoadSceneEnumerator(string sceneName, bool isUiScene)
        {

            Debug.Log("SceneManager::LoadSceneEnumerator: " + sceneName);

            StartSceneLoad?.Invoke(isUiScene);

            currentAsyncSceneLoadOperation = UnitySceneManager.LoadSceneAsync(sceneName);

            if (!isUiScene && currentAsyncSceneLoadOperation != null)
            {
                currentAsyncSceneLoadOperation.allowSceneActivation = false;
            }

            if (currentAsyncSceneLoadOperation == null)
            {
                ZensatraManager<SessionClient>.Instance.TearDownConnection();
                RoomManager.ThreadSafeExitRoom();
                UIDialogManager.ShowErrorDialog(
                        "Yikes, error loading scene\n" +
                        "'" + sceneName + "'",
                        "The good news is that this could be just your app version being incompatible with this Space. " +
                        "The bad news is that this Space could be corrupted. The Space would either need to be downloaded again or recreated entirely. If you need assistance, please contact your Team administrator.",
                        "Ok", () => { },
                        null,
                        string.Empty);
                yield break;
            }

            currentAsyncSceneLoadOperation.completed += (AsyncOperation asyncop) => { Debug.Log("SceneManager: Loading scene completed (" + sceneName + ")"); };

            bool invokeCalled = false;
            while (!currentAsyncSceneLoadOperation.isDone)
            {
                // A load with activation held stops at 0.9 progress, so this is the point where
                // the scene is ready but not yet shown. invokeCalled makes sure SceneLoaded fires
                // only once.
                if (!invokeCalled && currentAsyncSceneLoadOperation.progress >= 0.9f)
                {
                    // Tags crash reports with the scene that was being entered.
                    CrashReportHandler.SetUserMetadata("current_scene", sceneName);
                    IsUiScene = isUiScene;
                    SceneLoaded?.Invoke(isUiScene);
                    invokeCalled = true;
                }

                yield return null;
            }
        }

        /// <summary>
        /// Checks the cached bundles one at a time, because each nested coroutine is awaited before
        /// the next starts.
        /// </summary>
        private static IEnumerator CheckCacheState()
        {
            foreach (KeyValuePair<string, CachedBundle> kvp in cachedBundles)
            {
                yield return instance.StartCoroutine(CheckCacheState(kvp.Key, kvp.Value));
            }
        }

        /// <summary>
        /// Compares the stored hash with the remote one. A failed fetch leaves IsUpToDate
        /// unchanged, which is false for entries rebuilt from disk.
        /// </summary>
        private static IEnumerator CheckCacheState(string url, CachedBundle bundle)
        {
            string hashUrl = url + BUNDLE_HASH_SUFFIX;
            string externalHash = null;
            ExternalHash hashResult = null;
            yield return RetrieveExternalHashCoroutine(hashUrl, result => hashResult = result);
            if (hashResult.Error != null)
            {
                Debug.LogError("Cache check failed for URL " + url + "; with error: " + hashResult.Error);
                yield break;
            }

            externalHash = hashResult.Hash;

            // The hash read from disk is not trimmed at load, so both sides are trimmed here; for
            // example, "abc\n" matches "abc".
            bundle.IsUpToDate = string.Equals(bundle.Hash.Trim(), externalHash.Trim());

            Debug.Log("SceneManager::CheckCacheState: Cache state for " + url + " is" + (bundle.IsUpToDate ? " " : " not ") + "up to date!");
        }

        /// <summary>
        /// The loading and home scenes load as UI scenes, so they activate without waiting for
        /// AllowSceneActivation.
        /// </summary>
        public static Coroutine LoadLoadingScene()
        {
            return instance.StartCoroutine(LoadSceneEnumerator(LOADING_SCENE, true));
        }

        public static Coroutine LoadHomeScene()
        {
            return instance.StartCoroutine(LoadSceneEnumerator(HOME_SCENE, true));
        }

        /// <summary>
        /// Pass autoPlatform as false to use the URL exactly as given.
        /// </summary>
        public static Coroutine DownloadBundle(string url, int retryCount, Action successCallback, Action<string> failedCallback, bool autoPlatform = true)
        {

            url = SceneManager.GetFullPlatformPath(url, autoPlatform);
            return instance.StartCoroutine(DownloadBundledSceneEnumerator(url, retryCount, successCallback, failedCallback));
        }

        public static string GetFullPlatformPath(string url, bool autoPlatform = true)
        {
            if (autoPlatform)
            {
                if (!url.Contains(Application.platform.ToString().ToLower()))
                {
                    url += "_" + Application.platform.ToString().ToLower();
                }
            }

            return url;
        }

        /// <summary>
        /// Loads as a non-UI scene, so the caller must call AllowSceneActivation for the scene to
        /// appear.
        /// </summary>
        public static Coroutine LoadScene(string sceneName)
        {
            return instance.StartCoroutine(LoadSceneEnumerator(sceneName, false));
        }

        /// <summary>
        /// Matches by resolved file path rather than by URL key, comparing file URIs built from the
        /// two paths. Any URL mapping to an indexed file counts, and URLs with no cache path return
        /// false.
        /// </summary>
        public static bool IsBundleCached(string url)
        {
            string path = UrlToCachedBundlePath(url);

            if (path == null)
            {
                return false;
            }

            foreach (KeyValuePair<string, CachedBundle> kvp in cachedBundles)
            {
                if (new Uri(kvp.Value.BundlePath) == new Uri(path))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Looks up by exact key, so the URL must already carry its platform suffix.
        /// </summary>
        public static bool TryGetCachedBundle(string url, out CachedBundle cachedBundle)
        {
            return cachedBundles.TryGetValue(url, out cachedBundle);
        }

        /// <summary>
        /// An entry counts as up to date only after a fresh download or a matching remote hash
        /// check.
        /// </summary>
        public static string[] GetUpToDateCachedBundleUrls()
        {
            return cachedBundles.Where(kvp => kvp.Value.IsUpToDate).Select(kvp => kvp.Key).ToArray();
        }
    }
}
