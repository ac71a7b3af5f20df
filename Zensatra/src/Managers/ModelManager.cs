/*
 * Imports model assets one at a time with TriLib from in-memory bytes, then builds colliders for
 * the loaded meshes. Queue adds assets to the singleton's FIFO. Update polls it every
 * procCheckInterval seconds and starts the next import only while no loader context is active.
 * TriLib's callbacks are accepted only when their context matches activeContext; the
 * materials-loaded and error callbacks clear the active state, which frees the queue. On success a
 * coroutine bakes physics meshes in a parallel job, then generates compound colliders mesh by mesh
 * and attaches a ManipulatorForwarder that points back to the model's root.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Zensatra.Audio.Events;
using Zensatra.Objects;
using Zensatra.Tools;
using Zensatra.UI;
using Zensatra.Utils;
using TriLibCore;
using TriLibCore.Interfaces;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Zensatra.Managers
{
    [InstantiateOnStart]
    public class ModelManager : ZensatraManager<ModelManager>
    {
        
        /// <summary>
        /// Pending imports in arrival order; QueueAssetInternal rejects duplicates.
        /// </summary>
        private Queue<ModelAsset> queue = new();
        /// <summary>
        /// activeModel and activeContext together mark the import in progress; Update dequeues only
        /// when activeContext is null.
        /// </summary>
        private ModelAsset activeModel;
        private AssetLoaderContext activeContext;

        [SerializeField] private AssetLoaderOptions assetLoaderOptions;
        
        [SerializeField] private string audioEventImportSuccess;
        [SerializeField] private string audioEventImportFail;

        [SerializeField] private ErrorModel errorPrefab;

        /// <summary>
        /// With the default of 0.5, at most one new import can start each half second.
        /// </summary>
        [SerializeField, Tooltip("How ofter we check for queued models for processing.")]
        private float procCheckInterval = 0.5f;
        /// <summary>
        /// Countdown timer that starts at 0, so the first Update already performs a check.
        /// </summary>
        private float _prevCheck = 0;

        [SerializeField] private int colliderTreeDepth = 9;
        [SerializeField] private int colliderJobBatchSize = 10;
        [SerializeField] private int colliderBoxesPerEdge = 10;

        private static readonly int colliderLayer = 16;
        private static readonly int colliderTempLayer = 31;
        /// <summary>
        /// Batch size given to Schedule: each worker pulls this many mesh ids at a time.
        /// </summary>
        private static readonly int meshesPerColliderJob = 5;
        /// <summary>
        /// GenerateColliders yields a frame after every this many filters.
        /// </summary>
        private static readonly int forwardersPerFrame = 20;
        /// <summary>
        /// Seconds of frames to wait for the bake job before forcing it to finish on the main
        /// thread.
        /// </summary>
        private static readonly float maxColliderJobDuration = 5f;

        private void OnEnable()
        {
            SceneManager.StartSceneLoad += OnSceneManagerStartSceneLoad;
        }

        private void OnDisable()
        {
            SceneManager.StartSceneLoad -= OnSceneManagerStartSceneLoad;
        }

        void Update()
        {
            _prevCheck -= Time.deltaTime;
            
            if (_prevCheck < 0)
            {
                if (this.activeContext == null && this.queue.Count > 0)
                {
                    this.Process(this.queue.Dequeue());   
                }

                _prevCheck = this.procCheckInterval;
            }
        }

        private void OnSceneManagerStartSceneLoad(bool isUIScene)
        {
            // Only UI scene loads clear the state. Late TriLib callbacks for a dropped import then
            // fail the context check and return early.
            if (isUIScene)
            {
                Debug.Log("ModelManager::OnSceneManagerStartSceneLoad: Clearing queue");
                this.queue.Clear();
                this.activeModel = null;
                this.activeContext = null;
            }
        }

        private void Process(ModelAsset asset)
        {
            if (asset == null)
            {
                Debug.LogWarning("ModelManager::Process: Null ModelAsset!");
                return;
            }

            // Assets rejected by these checks are dropped rather than requeued, and activeContext
            // stays null, so the next asset can start on a later check.
            if (string.IsNullOrEmpty(asset.Path))
            {
                Debug.LogError("ModelManager::Process: Null Path!");
                return;
            }

            if (asset.Data == null || asset.Data.Length == 0)
            {
                Debug.LogError("ModelManager::Process: Null Data!");
                return;
            }
            
            Debug.Log("ModelManager::Process: " + asset.Path);
            this.activeModel = asset;
            // The stream carries no filename, so the extension is what identifies the format, and
            // the progress callback is null. The asset's own GameObject is passed as the wrapper
            // the model is loaded under. The returned context is stored so the callbacks can be
            // matched against it.
            this.activeContext = AssetLoader.LoadModelFromStream(
                new MemoryStream(asset.Data),
                null, asset.Extension,
                this.OnModelDataLoaded, this.OnModelMaterialsLoaded, null, this.OnModelError,
                asset.gameObject, assetLoaderOptions);
        }

        /// <summary>
        /// This callback only removes the loading indicator; the import stays active until the
        /// materials-loaded or error callback clears it.
        /// </summary>
        private void OnModelDataLoaded(AssetLoaderContext context)
        {
            // This should never trigger, but lets be on the safe side
            if (context != this.activeContext)
            {
                Debug.LogWarning("ModelManager::OnModelDataProcessed: AssetLoaderContext mismatch!");
                return;
            }

            if (this.activeModel)
            {
                this.activeModel.DestroyIndicator();
            }
        }

        private void OnModelMaterialsLoaded(AssetLoaderContext context)
        {
            // This should never trigger, but lets be on the safe side
            if (context != this.activeContext)
            {
                Debug.LogWarning("ModelManager::OnModelDataProcessed: AssetLoaderContext mismatch!");
                return;
            }

            // A null root means TriLib finished but produced no object.
            var root = context.RootGameObject;
            
            if (root != null)
            {
                Debug.Log("ModelManager::OnModelDataProcessed: Model processed!");

                if (this.activeModel.PlayImportSound)
                {
                    AudioEventManager.Instance?.TriggerAudio(this.audioEventImportSuccess, root);
                }
                
                // Colliders are built from the asset's GameObject, so they cover every mesh loaded
                // under that wrapper.
                StartCoroutine(this.GenerateColliders(this.activeModel.gameObject));
            }
            else if (this.activeModel)
            {
                Debug.LogError("ModelManager::OnModelDataProcessed: Model process yielded empty!");
                // Split('?') keeps only the text before the first '?', so "models/a.glb?x=1" is
                // shown as "models/a.glb".
                this.ShowError("Empty model loaded\n" + (this.activeModel.Path.Split('?').FirstOrDefault() ?? "with an unknown path") + "\nThis can be due to incompatible format.", this.activeModel.transform);   
            }
            else
            {
                Debug.LogError("ModelManager::OnModelDataProcessed: Failed to load object!");
            }
            
            // Clearing here lets Update start the next queued asset while the collider coroutine
            // runs on independently.
            this.activeModel = null;
            this.activeContext = null;
        }

        private void OnModelError(IContextualizedError error)
        {
            // This should never trigger, but lets be on the safe side
            if (error.Context != this.activeContext)
            {
                Debug.LogWarning("ModelManager::OnModelError: AssetLoaderContext mismatch!");
                return;
            }
            
            // Check that we are still processing the same model
            if (this.activeModel == null)
            {
                Debug.LogWarning("ModelManager::OnModelError: ActiveMode not found!");
                return;
            }
            
            Debug.LogError($"ModelManager::OnModelDataError: {error.GetInnerException()}");

            // The same path trimming as in the materials callback feeds both the dialog and the
            // in-world error model.
            UIDialogManager.ShowErrorDialog(
                "Failed to import model!",
                "Model " + (this.activeModel.Path.Split('?').FirstOrDefault() ?? "with an unknown path") + " failed to import. This can be due to incompatible file format.");
            
            this.ShowError("Error loading model\n" + (this.activeModel.Path.Split('?').FirstOrDefault() ?? "with an unknown path") + "\nThis can be due to incompatible format.", this.activeModel.transform);
            AudioEventManager.Instance?.TriggerAudio(this.audioEventImportFail, this.gameObject);
            this.activeModel = null;
            this.activeContext = null;
        }
        
        #region Collider Generation

        /// <summary>
        /// Bakes each mesh by instance id for both non-convex and convex MeshCollider use, so
        /// attaching colliders later need not bake on the main thread.
        /// </summary>
        public struct BakeCollidersJob : IJobParallelFor
        {
            private NativeArray<int> meshIds;

            public BakeCollidersJob(NativeArray<int> meshIds)
            {
                this.meshIds = meshIds;
            }
            
            public void Execute(int index)
            {
                Physics.BakeMesh(this.meshIds[index], false);
                Physics.BakeMesh(this.meshIds[index], true);
            }
        }

        private IEnumerator GenerateColliders(GameObject root)
        {
            List<int> meshIds = new List<int>();
            List<MeshFilter> filters = new List<MeshFilter>();
            
            // filters and meshIds are filled in parallel, so index i in one list matches index i
            // in the other.
            foreach (var filter in root.GetComponentsInChildren<MeshFilter>())
            {
                var mesh = filter.mesh;
                if (mesh == null) continue;
                
                filters.Add(filter);
                meshIds.Add(mesh.GetInstanceID());
            }
            
            // A TempJob allocation, sized to the number of meshes and disposed right after the job
            // completes.
            var ids = new NativeArray<int>(meshIds.Count, Allocator.TempJob);
            for (int i = 0; i < ids.Length; ++i)
            {
                ids[i] = i < meshIds.Count ? meshIds[i] : 0;
            }

            var job = new BakeCollidersJob(ids);
            JobHandle handle = job.Schedule(ids.Length, ModelManager.meshesPerColliderJob);
            // Starts the scheduled batches on the worker threads now instead of waiting for a
            // later flush.
            JobHandle.ScheduleBatchedJobs();

            float elapsedTime = 0;
            // The coroutine polls once per frame. At 60 frames per second that is about 300
            // frames; if the job is still running after 5 seconds, Complete below blocks until it
            // finishes.
            while (!handle.IsCompleted && elapsedTime < ModelManager.maxColliderJobDuration)
            {
                yield return null;
                elapsedTime += Time.deltaTime;
            }
            
            // Complete must run before Dispose, because the job still reads the array.
            handle.Complete();
            ids.Dispose();
            
            for (int i = 0; i < filters.Count; ++i)
            {
                var filter = filters[i];
                
                // A filter can be destroyed during the yields above; Unity's null check skips
                // those filters.
                if (filter != null)
                {
                    filter.gameObject.layer = ModelManager.colliderLayer;
                    
                    // Yielding on the nested coroutine makes the meshes generate one after
                    // another, each finishing before the next begins.
                    yield return this.StartCoroutine(CompoundColliderGenerator.Generate(
                        filter.gameObject,
                        this.colliderTreeDepth,
                        ModelManager.colliderTempLayer,
                        this.colliderBoxesPerEdge,
                        this.colliderJobBatchSize));
                    
                    // Only the first collider found under the mesh object gets a forwarder, and
                    // that forwarder points to the whole model's root.
                    var coll = filter.gameObject.GetComponentInChildren<Collider>();

                    if (coll != null)
                    {
                        var forwarder = coll.gameObject.AddComponent<ManipulatorForwarder>();
                        forwarder.SetRoot(root);
                    }
                }
                
                // For example, with 45 filters the loop yields after the 20th and the 40th filter.
                if ((i + 1) % ModelManager.forwardersPerFrame == 0)
                    yield return null;
            }
        }

        #endregion

        #region Model Display

        private void ShowError(string message, Transform parent)
        {
            // worldPositionStays is false, so the prefab keeps its own local offset relative to
            // the model's transform.
            var model = Object.Instantiate(this.errorPrefab, parent, false);
            model.SetErrorText(message);
        }

        #endregion

        #region Public Control

        private void QueueAssetInternal(ModelAsset asset)
        {
            // Contains scans the whole queue. An asset that has already been dequeued for
            // processing is no longer in it and can be queued again.
            if (this.queue.Contains(asset))
            {
                Debug.LogError("ModelManager::AddToProcessQueue: Duplicate entry!");
                return;
            }

            this.queue.Enqueue(asset);
        }
        
        public static void Queue(ModelAsset asset)
        {
            // Without a live instance the asset is logged and dropped, not held for later.
            if (ModelManager.HasInstance)
            {
                ModelManager.instance.QueueAssetInternal(asset);
            }
            else
            {
                Debug.LogError("ModelManager::ProcessModelData: Instance not found!");
            }
        }
        #endregion
    }
}
