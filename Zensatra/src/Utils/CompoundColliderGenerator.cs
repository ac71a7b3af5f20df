/*
 * Builds a set of box colliders that approximate a mesh, for use as a compound collider. Generate
 * is a coroutine that runs in stages. It first splits the mesh bounds into a binary tree of boxes
 * and uses Burst jobs to build triangles, count how many leaf cells each triangle touches, and
 * record each triangle in those leaves. It then places a temporary non-convex MeshCollider and
 * marks the cells of a uniform grid that overlap it. Neighbouring marked cells are merged into
 * larger blocks, and a BoxCollider is added for each block. The tree owns its native containers
 * until it is disposed at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using Debug = UnityEngine.Debug;
using math = Unity.Mathematics.math;

namespace Zensatra.Utils {
    public static class CompoundColliderGenerator {
        /// <summary>
        /// When set, each grid cell is kept by a ray-parity point-in-mesh test at its centre
        /// instead of a physics overlap query. It only matters while avoidExceedingMesh is false.
        /// </summary>
        private static readonly bool avoidGapsInside = false;
        /// <summary>
        /// When set, a grid cell is kept only if all eight of its corners pass the point-in-mesh
        /// test. This overrides avoidGapsInside.
        /// </summary>
        private static readonly bool avoidExceedingMesh = false;

        /// <summary>
        /// Chooses whether adjacent grid cells are merged into larger boxes before colliders are
        /// added, which gives fewer BoxCollider components.
        /// </summary>
        private static readonly bool mergeBoxesToReduceNumber = true;

        /// <summary>
        /// Seconds of accumulated frame time (Time.deltaTime) a job may run while the coroutine
        /// keeps yielding. After that, the main thread blocks on Complete.
        /// </summary>
        private static readonly float maximumJobTime = 60f;

        /// <summary>
        /// Must be run as a coroutine, because each job stage yields one frame at a time until its
        /// handle completes. treeDepth is the number of splits, so the tree has 2^treeDepth leaves
        /// (512 for 9). tempCollisionLayer isolates the overlap queries from other colliders.
        /// boxesPerEdge gives a boxesPerEdge³ sampling grid, and jobBatchSize is the innerloop
        /// batch count passed to each parallel job.
        /// </summary>
        public static IEnumerator Generate(
            GameObject target,
            int treeDepth = 9,
            int tempCollisionLayer = 31,
            int boxesPerEdge = 10,
            int jobBatchSize = 10
        ) {
            var stopwatch = new Stopwatch();
            var total = TimeSpan.Zero;
            var duration = TimeSpan.Zero;

            Debug.Log($"CompoundColliderGenerator::GenerateRoutine: Generating compound colliders for {target.name}");

            var meshFilter = target.GetComponent<MeshFilter>();
            if (meshFilter == null) {
                Debug.LogError("CompoundColliderGenerator::GenerateRoutine: MeshFilter not found!");
                yield break;
            }

            // Despite its name, this variable holds the shared Mesh. Its bounds are in mesh-local
            // space, so the tree is built in the same space as the vertex positions copied below.
            var intervals = meshFilter.sharedMesh;
            if (intervals == null) {
                Debug.LogError("CompoundColliderGenerator::GenerateRoutine: Shared mesh not found!");
                yield break;
            }

            var meshBounds = intervals.bounds;
            var boundingBox = new BoundingBox(
                intervalX: new Interval(meshBounds.min.x, meshBounds.max.x),
                intervalY: new Interval(meshBounds.min.y, meshBounds.max.y),
                intervalZ: new Interval(meshBounds.min.z, meshBounds.max.z)
            );

            total += stopwatch.Elapsed;
            stopwatch.Restart();
            // Builds the whole node hierarchy synchronously on the main thread before any job uses
            // it. Node 0 is always the root.
            var tree = CreateTree(treeDepth, boundingBox);
            duration = stopwatch.Elapsed;
            total += duration;
            Debug.Log($"CompoundColliderGenerator::GenerateRoutine: Generated tree in {duration}");

            if (!tree.Nodes.TryGetValue(0, out var root)) {
                Debug.LogError("CompoundColliderGenerator::GenerateRoutine: Failed to get tree root!");
                yield break;
            }

            stopwatch.Restart();
            // Mesh.triangles is a flat index list with three entries per triangle. Example: 36
            // indices give 12 triangles, and job index 5 reads indices 15, 16 and 17.
            int triCount = intervals.triangles.Length / 3;
            // Both temporary arrays are released by the job itself through
            // DeallocateOnJobCompletion, so they are not disposed here.
            var triangleIndicesOfMesh = new NativeArray<int>(intervals.triangles, Allocator.TempJob);
            var vertexPositionsInMesh = new NativeArray<Vector3>(intervals.vertices, Allocator.TempJob);
            // The triangle array is persistent and owned by the tree. Later jobs and the ray
            // queries read it by index, and it is freed in tree.Dispose.
            tree.SetTris(
                new NativeArray<Tri>(triCount, Allocator.Persistent, NativeArrayOptions.UninitializedMemory)
            );
            var createTrisJob = new CreateTrisJob {
                indices = triangleIndicesOfMesh,
                vertices = vertexPositionsInMesh,
                output = tree.Tris
            };
            var handle = createTrisJob.Schedule(triCount, jobBatchSize);
            // Flushes the scheduled batch to worker threads right away, rather than leaving it
            // queued until something else triggers scheduling.
            JobHandle.ScheduleBatchedJobs();
            float jobElapsed = 0;
            // Yields a frame at a time so the editor or game stays responsive. If the time limit
            // is reached, Complete blocks until the job finishes, and the loop then ends on its
            // next check.
            while (!handle.IsCompleted) {
                if (jobElapsed >= CompoundColliderGenerator.maximumJobTime) {
                    Debug.LogWarning(
                        "CompoundColliderGenerator::GenerateRoutine: Creating Tris job elapsed over time limit, waiting in main thread!"
                    );
                    handle.Complete();
                }

                yield return null;
                jobElapsed += Time.deltaTime;
            }

            // Complete is still required after IsCompleted turns true. It returns ownership of the
            // job's containers to the main thread before they are read or passed to the next job.
            handle.Complete();
            duration = stopwatch.Elapsed;
            total += duration;
            Debug.Log($"CompoundColliderGenerator::GenerateRoutine: Generated Tris in {duration}");

            stopwatch.Restart();
            // triHits receives one count per triangle. It has no Dispose call here because
            // ReduceArrayJob frees it as its input on completion.
            var triHits = new NativeArray<int>(triCount, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
            var countHitsJob = new CountTrianglesInNodesJob {
                tris = tree.Tris,
                nodes = tree.Nodes,
                root = root,
                triHits = triHits
            };
            handle = countHitsJob.Schedule(triHits.Length, jobBatchSize);
            JobHandle.ScheduleBatchedJobs();
            jobElapsed = 0;
            while (!handle.IsCompleted) {
                if (jobElapsed >= CompoundColliderGenerator.maximumJobTime) {
                    Debug.LogWarning(
                        "CompoundColliderGenerator::GenerateRoutine: Counting Tri Hits job elapsed over time limit, waiting in main thread!"
                    );
                    handle.Complete();
                }

                yield return null;
                jobElapsed += Time.deltaTime;
            }

            handle.Complete();
            duration = stopwatch.Elapsed;
            total += duration;
            Debug.Log($"CompoundColliderGenerator::GenerateRoutine: Counted Tri hits in Nodes in {duration}");

            stopwatch.Restart();
            // Must be zero-initialised because the reduce job accumulates into output[0] with +=.
            var sumJobOutput = new NativeArray<int>(1, Allocator.TempJob, NativeArrayOptions.ClearMemory);
            var sumJob = new ReduceArrayJob {
                input = triHits,
                output = sumJobOutput
            };
            handle = sumJob.Schedule();
            JobHandle.ScheduleBatchedJobs();
            jobElapsed = 0;
            while (!handle.IsCompleted) {
                if (jobElapsed >= CompoundColliderGenerator.maximumJobTime) {
                    Debug.LogWarning(
                        "CompoundColliderGenerator::GenerateRoutine: Summing Tri Hits job elapsed over time limit, waiting in main thread!"
                    );
                    handle.Complete();
                }

                yield return null;
                jobElapsed += Time.deltaTime;
            }

            handle.Complete();
            duration = stopwatch.Elapsed;
            total += duration;
            if (!sumJobOutput.IsCreated) {
                Debug.LogError("CompoundColliderGenerator::GenerateRoutine: Failed to sum Tri hits!");
                yield break;
            }

            // The total equals the number of (leaf, triangle) pairs PlaceTrisJob will write,
            // because both jobs run the same traversal. Example: a triangle whose bounds touch 3
            // leaves adds 3.
            int triHitSum = sumJobOutput[0];
            sumJobOutput.Dispose();
            Debug.Log($"CompoundColliderGenerator::GenerateRoutine: Summed hits in {duration}");

            stopwatch.Restart();
            // Sizing the multi-map to the exact pair count matters because its parallel writer
            // cannot grow the container during the job.
            var trisInNodes = new NativeMultiHashMap<int, int>(triHitSum, Allocator.Persistent);
            tree.SetTrisInNodes(trisInNodes);
            var placeTrisJob = new PlaceTrisJob {
                tris = tree.Tris,
                nodes = tree.Nodes,
                root = root,
                trisInNodes = trisInNodes.AsParallelWriter()
            };
            // The tree must already hold the multi-map from SetTrisInNodes, so that it is disposed
            // with the tree and can be read by GetTris afterwards.
            handle = placeTrisJob.Schedule(tree.Tris.Length, jobBatchSize);
            JobHandle.ScheduleBatchedJobs();
            jobElapsed = 0;
            while (!handle.IsCompleted) {
                if (jobElapsed >= CompoundColliderGenerator.maximumJobTime) {
                    Debug.LogWarning(
                        "CompoundColliderGenerator::GenerateRoutine: Counting Tri Hits job elapsed over time limit, waiting in main thread!"
                    );
                    handle.Complete();
                }

                yield return null;
                jobElapsed += Time.deltaTime;
            }

            handle.Complete();
            duration = stopwatch.Elapsed;
            total += duration;
            Debug.Log($"CompoundColliderGenerator::GenerateRoutine: Place Tris in {duration}");

            stopwatch.Restart();
            // The target is moved under a fresh GameObject, which sits at the world origin, with
            // zero local position, identity rotation and unit scale. World-space renderer bounds
            // and physics queries then coincide with the target's local space, where the box
            // collider centres are expressed.
            var targetGo = target;
            var targetParent = targetGo.transform.parent;
            var localPosition = targetGo.transform.localPosition;
            var localRotation = targetGo.transform.localRotation;
            var localScale = targetGo.transform.localScale;
            var tempParentGo = new GameObject("Temp_CompoundColliderParent");
            var originalLayer = targetGo.layer;
            var newLayer = tempCollisionLayer;
            // Putting the target on the temporary layer makes the colliders child inherit it in
            // CreateColliderChildGameObject. The layer-masked overlap queries then see only that
            // child's MeshCollider.
            targetGo.layer = newLayer;
            targetGo.transform.parent = tempParentGo.transform;
            targetGo.transform.localPosition = Vector3.zero;
            targetGo.transform.localRotation = Quaternion.Euler(Vector3.zero);
            targetGo.transform.localScale = Vector3.one;
            var boxCount = 0;
            try {
                var collidersGameObject = CreateColliderChildGameObject(targetGo, meshFilter);
                // ToArray forces the lazy enumerator to visit every cell first. This fills the
                // shared grid that MergeBoxes looks up neighbours in.
                var boxes = CreateMeshIntersectingBoxes(collidersGameObject, tree, boxesPerEdge).ToArray();
                var mergedBoxes = CompoundColliderGenerator.mergeBoxesToReduceNumber
                    ? MergeBoxes(boxes)
                    : boxes;
                // Each merged block becomes one BoxCollider on the colliders child. Sizes and
                // centres are in that child's local space.
                foreach (var b in mergedBoxes) {
                    var box = collidersGameObject.AddComponent<BoxCollider>();
                    box.size = b.Size;
                    box.center = b.Center;
                    boxCount++;
                }

                // The MeshFilter, MeshCollider and Rigidbody were only needed for the overlap
                // queries. Removing them leaves only the generated BoxColliders on the child.
                UnityEngine.Object.DestroyImmediate(collidersGameObject.GetComponent<MeshFilter>());
                UnityEngine.Object.DestroyImmediate(collidersGameObject.GetComponent<MeshCollider>());
                UnityEngine.Object.DestroyImmediate(collidersGameObject.GetComponent<Rigidbody>());
                if (collidersGameObject)
                    collidersGameObject.layer = originalLayer;
            } finally {
                targetGo.transform.parent = targetParent;
                targetGo.transform.localPosition = localPosition;
                targetGo.transform.localRotation = localRotation;
                targetGo.transform.localScale = localScale;
                targetGo.layer = originalLayer;
                UnityEngine.Object.DestroyImmediate(tempParentGo);
            }

            duration = stopwatch.Elapsed;
            total += duration;

            // If no grid cell overlapped the mesh, one BoxCollider is added directly to the target
            // as a whole-object approximation.
            if (boxCount > 0) {
                Debug.Log(
                    $"CompoundColliderGenerator::GenerateRoutine: {boxCount} colliders generated in {total}");
            } else {
                Debug.LogWarning(
                    "CompoundColliderGenerator::GenerateRoutine: Failed to generate colliders, falling back to single box collider.");
                target.AddComponent<BoxCollider>();
            }

            // Releases the node map, the triangle array and the leaf-to-triangle multi-map
            // together.
            tree?.Dispose();
        }

        /// <summary>
        /// Repeatedly tries to grow each current root box by one grid step along each axis
        /// direction. After every direction, the list shrinks to the distinct roots, so later steps
        /// work on the merged blocks and not on their parts.
        /// </summary>
        private static Box[] MergeBoxes(Box[] boxes) {
            var singleStepDirections = new[] {
                new Vector3Int(1, 0, 0),
                new Vector3Int(0, 1, 0),
                new Vector3Int(0, 0, 1),
                new Vector3Int(-1, 0, 0),
                new Vector3Int(0, -1, 0),
                new Vector3Int(0, 0, -1)
            };
            var boxMerged = false;
            do foreach (var direction in singleStepDirections) {
                boxMerged = false;
                // TryMerge returns false for any box that already has a parent, so only boxes that
                // are still roots can start a merge in this step.
                foreach (var box in boxes)
                    if (box.TryMerge(direction))
                        boxMerged = true;

                boxes = boxes
                    .Select(b => b.Root)
                    .Distinct()
                    .ToArray();
            } while (boxMerged);

            // Collapses to distinct roots again, so the result holds each top-level block once,
            // whatever the last pass did.
            return boxes
                .Select(b => b.Root)
                .Distinct()
                .ToArray();
        }

        /// <summary>
        /// Samples a uniform grid over the target's bounds and yields a Box for each cell that the
        /// chosen test marks as occupied. Example: bounds of size (2,1,1) centred at the origin
        /// with boxesPerEdge 10 give cells of size (0.2,0.1,0.1). Cell x=0 is then centred at -1 +
        /// 0 + 0.1 = -0.9 on X.
        /// </summary>
        private static IEnumerable<Box> CreateMeshIntersectingBoxes(
            GameObject colliderGo,
            SpatialBinaryTree tree,
            int boxesPerEdge
        ) {
            // The bounds come from the renderers under the target, made relative to its position.
            // The target sits at the world origin during generation, so these are also world
            // coordinates for the physics queries.
            var localBoundingBox = CalculateLocalBounds(colliderGo.transform.parent.gameObject);
            var layer = colliderGo.layer;
            // Only the collider child's layer is queried, which during generation is the temporary
            // layer.
            var layerMask = (LayerMask)(1 << layer);
            var box = localBoundingBox;
            var mesh = colliderGo.GetComponent<MeshFilter>().sharedMesh;
            // The grid of Box objects is shared with every Box, which uses it to find neighbours
            // while merging. Empty cells stay null.
            var boxes = new Box[boxesPerEdge, boxesPerEdge, boxesPerEdge];
            var boxColliderPositions = new bool[boxesPerEdge, boxesPerEdge, boxesPerEdge];
            var size = box.size / boxesPerEdge;
            var halfExtent = size / 2f;
            var halfExtents = new[] {
                new Vector3(1, 1, 1),
                new Vector3(1, 1, -1),
                new Vector3(1, -1, 1),
                new Vector3(1, -1, -1),
                new Vector3(-1, 1, 1),
                new Vector3(-1, 1, -1),
                new Vector3(-1, -1, 1),
                new Vector3(-1, -1, -1)
            };
            // Caches the point-in-mesh result per exact position, because neighbouring cells share
            // corner points.
            var pointInsideMeshCache = new Dictionary<Vector3, bool>();
            // The overlap query only needs to know whether anything was found, so a single fixed
            // buffer is reused for every cell.
            var overlappingColliders = new Collider[1000];
            for (var x = 0; x < boxesPerEdge; x++)
            for (var y = 0; y < boxesPerEdge; y++)
            for (var z = 0; z < boxesPerEdge; z++) {
                var center = new Vector3(
                    box.center.x - (box.size.x / 2f) + (size.x * x) + halfExtent.x,
                    box.center.y - (box.size.y / 2f) + (size.y * y) + halfExtent.y,
                    box.center.z - (box.size.z / 2f) + (size.z * z) + halfExtent.z
                );
                if (!CompoundColliderGenerator.avoidExceedingMesh) {
                    if (CompoundColliderGenerator.avoidGapsInside) {
                        var pointIsInside = IsInsideMesh(center, tree, pointInsideMeshCache);
                        boxColliderPositions[x, y, z] = pointIsInside;
                    } else {
                        // Counts colliders on the temporary layer whose shapes overlap the cell
                        // box. Any hit marks the cell as touching the mesh.
                        var hitCount = Physics.OverlapBoxNonAlloc(
                            center: center,
                            halfExtents: halfExtent,
                            results: overlappingColliders,
                            orientation: Quaternion.identity,
                            layerMask: layerMask,
                            queryTriggerInteraction: QueryTriggerInteraction.UseGlobal
                        );
                        boxColliderPositions[x, y, z] = hitCount > 0;
                    }
                } else {
                    // Tests all eight corners, each being the centre offset by ±halfExtent on
                    // every axis. All() stops at the first corner found outside.
                    var allPointsInMesh = halfExtents
                        .Select(d => new Vector3(
                            center.x + (halfExtent.x * d.x),
                            center.y + (halfExtent.y * d.y),
                            center.z + (halfExtent.z * d.z)
                        ))
                        .All(cornerPoint => IsInsideMesh(cornerPoint, tree, pointInsideMeshCache));
                    boxColliderPositions[x, y, z] = allPointsInMesh;
                }
            }

            // A second pass creates the boxes only after all occupancy tests are done. Each new
            // box is stored in the grid before it is yielded, so neighbour lookups in MergeBoxes
            // can find it.
            for (var x = 0; x < boxesPerEdge; x++)
            for (var y = 0; y < boxesPerEdge; y++)
            for (var z = 0; z < boxesPerEdge; z++) {
                if (!boxColliderPositions[x, y, z]) {
                    continue;
                }

                var boxPosition = new Vector3(
                    box.center.x - (box.size.x / 2f) + (size.x * x) + (size.x / 2f),
                    box.center.y - (box.size.y / 2f) + (size.y * y) + (size.y / 2f),
                    box.center.z - (box.size.z / 2f) + (size.z * z) + (size.z / 2f)
                );
                var boxToAdd = new Box(
                    boxes,
                    center: boxPosition,
                    size: size,
                    lastLevelGridPos: new Vector3Int(x, y, z)
                );
                boxes[x, y, z] = boxToAdd;
                yield return boxToAdd;
            }
        }

        /// <summary>
        /// Reuses an existing child named "Colliders" or creates one with zero local position and
        /// rotation under the target. Old BoxColliders and helper components are removed first, so
        /// a rerun does not pile up colliders.
        /// </summary>
        private static GameObject CreateColliderChildGameObject(GameObject go, MeshFilter meshFilter) {
            var colliderChild = go.transform.Find("Colliders");
            GameObject colliderChildGameObject;
            if (colliderChild != null)
                colliderChildGameObject = colliderChild.gameObject;
            else {
                colliderChildGameObject = new GameObject("Colliders");
                colliderChildGameObject.transform.parent = go.transform;
                colliderChildGameObject.transform.localRotation = Quaternion.Euler(Vector3.zero);
                colliderChildGameObject.transform.localPosition = Vector3.zero;
            }

            // Copies the target's current layer, which during generation is the temporary layer,
            // so the MeshCollider added below is the one the overlap queries see.
            colliderChildGameObject.layer = go.layer;

            var boxColliders = colliderChildGameObject.GetComponents<BoxCollider>();
            foreach (var boxCollider in boxColliders)
                UnityEngine.Object.DestroyImmediate(boxCollider);

            var mf = colliderChildGameObject.GetComponent<MeshFilter>();
            if (mf != null)
                UnityEngine.Object.DestroyImmediate(mf);
            var mc = colliderChildGameObject.GetComponent<MeshCollider>();
            if (mc != null)
                UnityEngine.Object.DestroyImmediate(mc);
            var rb = colliderChildGameObject.GetComponent<Rigidbody>();
            if (rb != null)
                UnityEngine.Object.DestroyImmediate(rb);
            // A kinematic, gravity-free Rigidbody is added together with a fresh MeshFilter and a
            // non-convex MeshCollider that uses the target's shared mesh. All three are removed
            // again once the boxes are built.
            rb = colliderChildGameObject.AddComponent<Rigidbody>();
            rb.isKinematic = true;
            rb.useGravity = false;
            mf = colliderChildGameObject.AddComponent<MeshFilter>();
            mf.sharedMesh = meshFilter.sharedMesh;
            mc = colliderChildGameObject.AddComponent<MeshCollider>();
            mc.convex = false;
            return colliderChildGameObject;
        }

        /// <summary>
        /// Casts a ray from the point along +X and counts the triangles it crosses. An odd count
        /// means the point is inside. Example: 3 crossings give inside and 2 give outside. Only
        /// triangles stored in tree leaves reached by the ray are tested.
        /// </summary>
        private static bool IsInsideMesh(
            Vector3 p,
            SpatialBinaryTree tree,
            IDictionary<Vector3, bool> pointInsideMeshCache
        ) {
            if (pointInsideMeshCache.TryGetValue(p, out bool isInside))
                return isInside;

            var testRay = new Ray(p, new Vector3(1, 0, 0));
            var trianglesTouched = tree.GetTris(testRay);
            var hitCount = trianglesTouched.Count(
                t => t.Intersect(testRay.origin, testRay.direction)
            );
            var pointIsInside = hitCount % 2 != 0;
            pointInsideMeshCache[p] = pointIsInside;
            return pointIsInside;
        }

        /// <summary>
        /// The capacity is the full node count of a complete binary tree of the given depth.
        /// Example: levels 9 gives 2^10 − 1 = 1023 nodes. The Node constructor fills the map
        /// recursively from index 0.
        /// </summary>
        private static SpatialBinaryTree CreateTree(int levels, BoundingBox boundingBox) {
            var nodeCount = (int)(Mathf.Pow(2, levels + 1) - 1);
            var nodes = new NativeHashMap<int, SpatialBinaryTreeNode>(nodeCount, Allocator.Persistent);
            _ = new Node(0, 0, levels, boundingBox, nodes);
            return new SpatialBinaryTree(nodes);
        }

        /// <summary>
        /// Starts from a zero-size box at the object's position, so that point is always included,
        /// and grows it to cover every child renderer's world bounds. The centre is then shifted so
        /// it is relative to the object's position.
        /// </summary>
        private static Bounds CalculateLocalBounds(GameObject go) {
            var bounds = new Bounds(go.transform.position, Vector3.zero);

            var rendererBounds = go.GetComponentsInChildren<Renderer>();
            foreach (var renderer in rendererBounds)
                bounds.Encapsulate(renderer.bounds);

            var center = bounds.center - go.transform.position;
            bounds.center = center;
            return bounds;
        }

        /// <summary>
        /// Converts each index triple into a Tri with its own bounding box. Each job index writes
        /// one output slot, which is what lets the job run in parallel without conflicts.
        /// </summary>
        [BurstCompile(CompileSynchronously = true)]
        private struct CreateTrisJob : IJobParallelFor {
            [ReadOnly] [DeallocateOnJobCompletion]
            public NativeArray<int> indices;
            [ReadOnly] [DeallocateOnJobCompletion]
            public NativeArray<Vector3> vertices;
            [WriteOnly]
            public NativeArray<Tri> output;

            public void Execute(int index) {
                output[index] = new Tri(
                    vertices[indices[index * 3]],
                    vertices[indices[(index * 3) + 1]],
                    vertices[indices[(index * 3) + 2]]
                );
            }
        }

        /// <summary>
        /// For each triangle, counts the leaves whose bounds overlap the triangle's bounding box.
        /// The tree is descended only through nodes that overlap it. The counts size the multi-map
        /// that PlaceTrisJob writes.
        /// </summary>
        [BurstCompile(CompileSynchronously = true)]
        private struct CountTrianglesInNodesJob : IJobParallelFor {
            [ReadOnly]
            public NativeArray<Tri> tris;
            [ReadOnly]
            public NativeHashMap<int, SpatialBinaryTreeNode> nodes;
            [ReadOnly]
            public SpatialBinaryTreeNode root;
            [WriteOnly]
            public NativeArray<int> triHits;

            public void Execute(int index) {
                triHits[index] = CountHits(index, 0, tris[index], root, nodes);
            }

            private static int CountHits(
                int index,
                int hits,
                Tri triangle,
                SpatialBinaryTreeNode current,
                NativeHashMap<int, SpatialBinaryTreeNode> nodes
            ) {
                // Interval overlap is inclusive, so a triangle that only touches a node's boundary
                // still counts for that node.
                if (!current.Bounds.Intersects(triangle.Bounds))
                    return hits;

                // Leaves have child indices of -1. Inner nodes whose children are missing from the
                // map add nothing.
                if (current.Leaf) {
                    return hits + 1;
                }

                if (nodes.TryGetValue(current.LeftIndex, out var left))
                    hits = CountHits(index, hits, triangle, left, nodes);
                if (nodes.TryGetValue(current.RightIndex, out var right))
                    hits = CountHits(index, hits, triangle, right, nodes);

                return hits;
            }
        }

        /// <summary>
        /// Sums the per-triangle counts into output[0] on a single worker. The input array is freed
        /// when the job completes.
        /// </summary>
        [BurstCompile(CompileSynchronously = true)]
        private struct ReduceArrayJob : IJob {
            [ReadOnly] [DeallocateOnJobCompletion]
            public NativeArray<int> input;
            public NativeArray<int> output;

            public void Execute() {
                for (var i = 0; i < input.Length; i++)
                    output[0] += input[i];
            }
        }

        /// <summary>
        /// Walks the tree exactly like CountTrianglesInNodesJob and adds a (leaf index, triangle
        /// index) pair for every leaf the triangle's bounds touch. The pair count therefore matches
        /// the capacity reserved from the summed hits.
        /// </summary>
        [BurstCompile(CompileSynchronously = true)]
        private struct PlaceTrisJob : IJobParallelFor {
            [ReadOnly]
            public NativeArray<Tri> tris;
            [ReadOnly]
            public NativeHashMap<int, SpatialBinaryTreeNode> nodes;
            [ReadOnly]
            public SpatialBinaryTreeNode root;
            [WriteOnly]
            public NativeMultiHashMap<int, int>.ParallelWriter trisInNodes;

            public void Execute(int index) {
                TryPlaceTriangle(index, tris[index], root, nodes, trisInNodes);
            }

            private static void TryPlaceTriangle(
                int index,
                Tri tri,
                SpatialBinaryTreeNode current,
                NativeHashMap<int, SpatialBinaryTreeNode> nodes,
                NativeMultiHashMap<int, int>.ParallelWriter trisInNodes
            ) {
                if (!current.Bounds.Intersects(tri.Bounds))
                    return;

                if (current.Leaf) {
                    // Only triangle indices are stored. Readers look the triangle up in the tree's
                    // Tris array.
                    trisInNodes.Add(current.Index, index);
                    return;
                }

                if (nodes.TryGetValue(current.LeftIndex, out var left))
                    TryPlaceTriangle(index, tri, left, nodes, trisInNodes);
                if (nodes.TryGetValue(current.RightIndex, out var right))
                    TryPlaceTriangle(index, tri, right, nodes, trisInNodes);
            }
        }

        /// <summary>
        /// Owns the node map, the triangle array and the leaf-to-triangle multi-map. Tris and
        /// TrisInNodes are attached after construction, as the pipeline produces them, and Dispose
        /// frees whichever containers were created.
        /// </summary>
        private class SpatialBinaryTree : IDisposable {
            public NativeArray<Tri> Tris { get; private set; }
            public NativeMultiHashMap<int, int> TrisInNodes { get; private set; }
            public NativeHashMap<int, SpatialBinaryTreeNode> Nodes { get; }

            public SpatialBinaryTree(NativeHashMap<int, SpatialBinaryTreeNode> nodes) {
                Nodes = nodes;
            }

            public void SetTris(NativeArray<Tri> tris) {
                Tris = tris;
            }

            public void SetTrisInNodes(NativeMultiHashMap<int, int> trisInNodes) {
                TrisInNodes = trisInNodes;
            }

            /// <summary>
            /// Lazily yields triangles stored in leaves reached from the node at the given index,
            /// skipping any subtree whose bounds the ray test rejects. Leaf contents are read by
            /// walking the multi-map values for that leaf index.
            /// </summary>
            public IEnumerable<Tri> GetTris(Ray r, int index = 0) {
                if (!Nodes.TryGetValue(index, out var node))
                    yield break;

                if (!node.Bounds.Intersects(r))
                    yield break;

                if (node.Leaf) {
                    if (TrisInNodes.TryGetFirstValue(node.Index, out var triI, out var it)) {
                        yield return Tris[triI];
                        while (TrisInNodes.TryGetNextValue(out triI, ref it))
                            yield return Tris[triI];
                    }
                } else {
                    if (Nodes.TryGetValue(node.LeftIndex, out var leftNode))
                        foreach (var tri in GetTris(r, leftNode.Index))
                            yield return tri;

                    if (Nodes.TryGetValue(node.RightIndex, out var rightNode))
                        foreach (var tri in GetTris(r, rightNode.Index))
                            yield return tri;
                }
            }

            public void Dispose() {
                if (Nodes.IsCreated)
                    Nodes.Dispose();
                if (Tris.IsCreated)
                    Tris.Dispose();
                if (TrisInNodes.IsCreated)
                    TrisInNodes.Dispose();
            }
        }

        /// <summary>
        /// Flattened, blittable copy of a tree node that the Burst jobs can read. Child indices
        /// follow heap numbering, and leaves store -1 for both.
        /// </summary>
        private struct SpatialBinaryTreeNode {
            public readonly bool Leaf;
            public readonly int Index;
            public readonly int LeftIndex;
            public readonly int RightIndex;
            public readonly BoundingBox Bounds;

            public SpatialBinaryTreeNode(int index, int leftIndex, int rightIndex, BoundingBox bounds, bool leaf) {
                Leaf = leaf;
                Index = index;
                LeftIndex = leftIndex;
                RightIndex = rightIndex;
                Bounds = bounds;
            }
        }

        /// <summary>
        /// Axis-aligned box stored as three intervals. It is used for node regions and triangle
        /// bounds.
        /// </summary>
        private struct BoundingBox {
            public readonly Interval IntervalX;
            public readonly Interval IntervalY;
            public readonly Interval IntervalZ;

            public BoundingBox(Interval intervalX, Interval intervalY, Interval intervalZ) {
                IntervalX = intervalX;
                IntervalY = intervalY;
                IntervalZ = intervalZ;
            }

            public bool IntersectsRayToPositiveX(float3 origin) {
                var distX1 = IntervalX.Min - origin.x;
                var distX2 = IntervalX.Max - origin.x;
                var tmin = math.max(distX1, distX2);
                var tmax = math.max(distX1, distX2);

                tmin = math.max(tmin, 0);
                return math.max(tmax, 0) >= tmin;
            }

            public bool Intersects(Ray r) {
                var dirFracX = 1 / r.direction.x;
                var dirFracY = 1 / r.direction.y;
                var dirFracZ = 1 / r.direction.z;
                var t1 = (IntervalX.Min - r.origin.x) * dirFracX;
                var t2 = (IntervalX.Max - r.origin.x) * dirFracX;
                var t3 = (IntervalY.Min - r.origin.y) * dirFracY;
                var t4 = (IntervalY.Max - r.origin.y) * dirFracY;
                var t5 = (IntervalZ.Min - r.origin.z) * dirFracZ;
                var t6 = (IntervalZ.Max - r.origin.z) * dirFracZ;

                float tmin = math.max(math.max(math.max(t1, t2), math.max(t3, t4)), math.max(t5, t6));
                float tmax = math.max(math.max(math.max(t1, t2), math.max(t3, t4)), math.max(t5, t6));

                if (tmax < 0) {
                    return false;
                }

                if (tmin > tmax) {
                    return false;
                }

                return true;
            }

            /// <summary>
            /// Two boxes overlap only when their intervals overlap on all three axes. Shared faces
            /// count as overlap.
            /// </summary>
            public bool Intersects(BoundingBox other) {
                if (IntervalX.Intersects(other.IntervalX))
                    if (IntervalY.Intersects(other.IntervalY))
                        return IntervalZ.Intersects(other.IntervalZ);

                return false;
            }

            public override string ToString() {
                // Formats every bound with four decimals.
                return
                    $"X: {IntervalX.Min:N4}-{IntervalX.Max:N4}, Y: {IntervalY.Min:N4}-{IntervalY.Max:N4}, Z: {IntervalZ.Min:N4}-{IntervalZ.Max:N4}";
            }
        }

        /// <summary>
        /// Triangle with its three vertices and a bounding box computed once at construction from
        /// the per-axis minimum and maximum of the vertices.
        /// </summary>
        private struct Tri {
            public readonly float3 A;
            public readonly float3 B;
            public readonly float3 C;
            public readonly BoundingBox Bounds;

            public Tri(in float3 a, in float3 b, in float3 c) {
                A = a;
                B = b;
                C = c;
                Bounds = new BoundingBox(
                    Interval.From(A.x, B.x, C.x),
                    Interval.From(A.y, B.y, C.y),
                    Interval.From(A.z, B.z, C.z)
                );
            }

            /// <summary>
            /// https://en.wikipedia.org/wiki/Möller–Trumbore_intersection_algorithm
            /// </summary>
            public bool Intersect(float3 origin, float3 direction) {
                // Möller–Trumbore test. The determinant is zero when the ray is parallel to the
                // triangle's plane. u and v are barycentric coordinates that must satisfy u ≥ 0, v
                // ≥ 0 and u + v ≤ 1. t is the distance along the ray, and only t > 0 counts as a
                // hit.
                var edgeAB = B - A;
                var edgeAC = C - A;
                var dirCrossEdgeAC = math.cross(direction, edgeAC);
                var det = math.dot(edgeAB, dirCrossEdgeAC);

                if (det > -1e-45f && det < 1e-45f) {
                    return false;
                }

                float invDet = 1 / det;
                float3 originToVertexPoint = origin - A;
                float u = math.dot(originToVertexPoint, dirCrossEdgeAC) * invDet;
                if (u < 0 || u > 1) {
                    return false;
                }

                float3 originToVertexCrossEdgeAB = math.cross(originToVertexPoint, edgeAB);
                float v = math.dot(direction, originToVertexCrossEdgeAB) * invDet;

                if (v < 0 || u + v > 1) {
                    return false;
                }

                float t = math.dot(edgeAC, originToVertexCrossEdgeAB) * invDet;
                if (t > 1e-45f) {
                    return true;
                }

                return false;
            }

            /// <summary>
            /// https://en.wikipedia.org/wiki/Möller–Trumbore_intersection_algorithm
            /// </summary>
            public static bool Intersect(float3 p1, float3 p2, float3 p3, float3 origin, float3 direction) {
                // Same test as the instance method, but the three vertices are passed explicitly,
                // so no Tri needs to be built.
                var edgeAB = p2 - p1;
                var edgeAC = p3 - p1;
                var dirCrossEdgeAC = math.cross(direction, edgeAC);
                var det = math.dot(edgeAB, dirCrossEdgeAC);

                if (det > -1e-45f && det < 1e-45f) {
                    return false;
                }

                float invDet = 1 / det;
                float3 originToVertexPoint = origin - p1;
                float u = math.dot(originToVertexPoint, dirCrossEdgeAC) * invDet;
                if (u < 0 || u > 1) {
                    return false;
                }

                float3 originToVertexCrossEdgeAB = math.cross(originToVertexPoint, edgeAB);
                float v = math.dot(direction, originToVertexCrossEdgeAB) * invDet;

                if (v < 0 || u + v > 1) {
                    return false;
                }

                float t = math.dot(edgeAC, originToVertexCrossEdgeAB) * invDet;
                if (t > 1e-45f) {
                    return true;
                }

                return false;
            }

            public override string ToString() {
                return $"{A}\n{B}\n{C}";
            }
        }

        /// <summary>
        /// Recursively builds the tree and writes each node into the native map. Example: node 3
        /// gets children 7 and 8. The split axis rotates with depth: level 0 halves X, level 1
        /// halves Y, level 2 halves Z, level 3 halves X again. Each split is made at the interval's
        /// centre.
        /// </summary>
        private class Node {
            public int index;
            public int level;
            public Node left;
            public Node right;

            public Node(int index, int level, int maxLevel, BoundingBox bounds, NativeHashMap<int, SpatialBinaryTreeNode> nodes) {
                this.index = index;
                this.level = level;
                // Nodes at maxLevel become leaves. With maxLevel 9 this gives 512 leaves with
                // indices 511 to 1022.
                if (level >= maxLevel) {
                    nodes.Add(index, new SpatialBinaryTreeNode(index, -1, -1, bounds, true));
                    return;
                }

                int leftIndex = (index * 2) + 1;
                int rightIndex = (index * 2) + 2;
                nodes.Add(index, new SpatialBinaryTreeNode(index, leftIndex, rightIndex, bounds, false));
                int dimension = level % 3;
                var leftBB = new BoundingBox(
                    intervalX: dimension == 0 ? bounds.IntervalX.LowerHalf : bounds.IntervalX,
                    intervalY: dimension == 1 ? bounds.IntervalY.LowerHalf : bounds.IntervalY,
                    intervalZ: dimension == 2 ? bounds.IntervalZ.LowerHalf : bounds.IntervalZ
                );
                var rightBB = new BoundingBox(
                    intervalX: dimension == 0 ? bounds.IntervalX.UpperHalf : bounds.IntervalX,
                    intervalY: dimension == 1 ? bounds.IntervalY.UpperHalf : bounds.IntervalY,
                    intervalZ: dimension == 2 ? bounds.IntervalZ.UpperHalf : bounds.IntervalZ
                );
                left = new Node(leftIndex, level + 1, maxLevel, leftBB, nodes);
                right = new Node(rightIndex, level + 1, maxLevel, rightBB, nodes);
            }
        }

        /// <summary>
        /// Closed numeric range with its midpoint cached at construction. The halves split at that
        /// midpoint.
        /// </summary>
        public struct Interval {
            public readonly float Min;
            public readonly float Max;
            public readonly float Center;

            public Interval(float min, float max) {
                Min = min;
                Max = max;
                Center = (min + max) / 2f;
            }

            public bool Contains(float v) {
                // Half-open: Min is included and Max is not.
                return v >= Min && v < Max;
            }

            public bool IsInLeftHalf(float v) {
                return v >= Min && v < Center;
            }

            public bool IsInRightHalf(float v) {
                // Strict on both sides, so a value exactly at Center is in neither IsInLeftHalf's
                // range nor this one.
                return v > Center && v < Max;
            }

            public bool Intersects(Interval other) {
                // Inclusive at both ends. Example: [0,1] and [1,2] intersect.
                return Min <= other.Max && other.Min <= Max;
            }

            public Interval LowerHalf => new Interval(Min, Center);
            public Interval UpperHalf => new Interval(Center, Max);

            public static Interval From(float a, float b, float c) {
                // Smallest interval containing all three values, used for each axis of a
                // triangle's bounds.
                return new Interval(math.min(math.min(a, b), c), math.max(math.max(a, b), c));
            }

            public static Interval From(float a, float b) {
                return new Interval(math.min(a, b), math.max(a, b));
            }
        }

        /// <summary>
        /// A node in the merge hierarchy. A grid cell box has a fixed centre, size and grid
        /// position. A merged box has two children and derives its centre, size and grid extent
        /// from the cells under it. Only root boxes (no parent) can merge further.
        /// </summary>
        private class Box {
            private readonly Box[,,] boxes;
            private readonly Vector3Int lastLevelGridPos;
            private Box[] lastLevelBoxes;

            private Vector3Int minGridPos;
            private Vector3Int maxGridPos;
            private Vector3Int gridSize;
            private Vector3? center;
            private Vector3? size;

            public Box(
                Box[,,] boxes,
                Vector3? center = null,
                Vector3? size = null,
                Vector3Int lastLevelGridPos = null
            ) {
                this.boxes = boxes;
                this.lastLevelGridPos = lastLevelGridPos;
                this.center = center;
                this.size = size;
            }

            /// <summary>
            /// For a merged box, the centre is the mean of its cell centres, computed once and
            /// cached. Example: cells centred at x 0.3 and 0.5 give 0.4.
            /// </summary>
            public Vector3 Center {
                get {
                    if (center == null) {
                        if (Children == null) {
                            throw new Exception("Last level child box needs a center position");
                        }

                        var centerPosition = Vector3.zero;
                        foreach (var child in LastLevelBoxes)
                            centerPosition += child.Center;
                        centerPosition /= LastLevelBoxes.Length;
                        center = centerPosition;
                    }

                    return center.Value;
                }
            }

            /// <summary>
            /// For a merged box, the size is the cell size times the grid extent. Example: a
            /// GridSize of (2,1,1) with cells of (0.2,0.1,0.1) gives (0.4,0.1,0.1).
            /// </summary>
            public Vector3 Size {
                get {
                    if (size == null) {
                        if (Children == null) {
                            throw new Exception("Last level child box needs a size");
                        }

                        var childSize = LastLevelBoxes[0].Size;
                        size = new Vector3(
                            GridSize.X * childSize.x,
                            GridSize.Y * childSize.y,
                            GridSize.Z * childSize.z
                        );
                    }

                    return size.Value;
                }
            }

            /// <summary>
            /// Creates a new root above this box and the other one. The new root has no centre or
            /// size, so both are derived lazily from its children.
            /// </summary>
            private void MergeWith(Box other) {
                var newParent = new Box(boxes);
                foreach (var b in new[] { this, other }) {
                    b.Parent = newParent;
                }

                newParent.Children = new[] { this, other };
            }

            public Box Parent { get; set; }
            public Box[] Children { get; set; }

            public IEnumerable<Box> Parents {
                get {
                    var currentBox = this;
                    while (currentBox.Parent != null) {
                        yield return currentBox.Parent;
                        currentBox = currentBox.Parent;
                    }
                }
            }

            public IEnumerable<Box> SelfAndParents {
                get {
                    yield return this;
                    foreach (var box in Parents)
                        yield return box;
                }
            }

            /// <summary>
            /// Follows Parent links to the top of the hierarchy.
            /// </summary>
            public Box Root => Parent == null ? this : Parent.Root;

            /// <summary>
            /// Looks at the grid cell one step in the given direction from each cell this box
            /// covers. It merges with the first neighbouring root that has the same extent and
            /// minimum on the two axes the direction does not move along. Example: a root covering
            /// x 2–3 at y 5, z 1, merging in +X, can join a root at (4,5,1) that spans exactly y 5
            /// and z 1.
            /// </summary>
            public bool TryMerge(Vector3Int direction) {
                if (Parent != null) {
                    return false;
                }

                foreach (var p in CoveredGridPositions) {
                    var neighborGridPos = new Vector3Int(
                        p.X + direction.X,
                        p.Y + direction.Y,
                        p.Z + direction.Z
                    );
                    // Steps that leave the grid are skipped.
                    if (neighborGridPos.X < 0 || neighborGridPos.Y < 0 || neighborGridPos.Z < 0 ||
                        neighborGridPos.X >= boxes.GetLength(0) || neighborGridPos.Y >= boxes.GetLength(1) ||
                        neighborGridPos.Z >= boxes.GetLength(2)) {
                        continue;
                    }

                    var neighborBox = boxes[neighborGridPos.X, neighborGridPos.Y, neighborGridPos.Z];
                    if (neighborBox == null) {
                        continue;
                    }

                    // The neighbour is compared at root level. A step that lands inside this box's
                    // own block is ignored.
                    neighborBox = neighborBox.Root;
                    if (neighborBox == this) {
                        continue;
                    }

                    if (direction.X == 0 && neighborBox.GridSize.X != GridSize.X) {
                        continue;
                    }

                    if (direction.Y == 0 && neighborBox.GridSize.Y != GridSize.Y) {
                        continue;
                    }

                    if (direction.Z == 0 && neighborBox.GridSize.Z != GridSize.Z) {
                        continue;
                    }

                    if (direction.X == 0 && MinGridPos.X != neighborBox.MinGridPos.X) {
                        continue;
                    }

                    if (direction.Y == 0 && MinGridPos.Y != neighborBox.MinGridPos.Y) {
                        continue;
                    }

                    if (direction.Z == 0 && MinGridPos.Z != neighborBox.MinGridPos.Z) {
                        continue;
                    }

                    MergeWith(neighborBox);
                    return true;
                }

                return false;
            }

            public IEnumerable<Box> ChildrenRecursive {
                get {
                    if (Children == null) yield break;
                    foreach (var child in Children) {
                        yield return child;
                        foreach (var box in child.ChildrenRecursive)
                            yield return box;
                    }
                }
            }

            public IEnumerable<Box> SelfAndChildrenRecursive {
                get {
                    yield return this;
                    foreach (var box in ChildrenRecursive)
                        yield return box;
                }
            }

            /// <summary>
            /// The cell boxes under this one, computed once and cached. A box's children are never
            /// changed after MergeWith, so the cache stays valid.
            /// </summary>
            public Box[] LastLevelBoxes =>
                lastLevelBoxes ?? (lastLevelBoxes = SelfAndChildrenRecursive
                    .Where(c => c.Children == null)
                    .ToArray());

            private IEnumerable<Vector3Int> CoveredGridPositions => LastLevelBoxes.Select(c => c.lastLevelGridPos);
            private int MinGridPosX => Children != null ? CoveredGridPositions.Min(p => p.X) : lastLevelGridPos.X;
            private int MinGridPosY => Children != null ? CoveredGridPositions.Min(p => p.Y) : lastLevelGridPos.Y;
            private int MinGridPosZ => Children != null ? CoveredGridPositions.Min(p => p.Z) : lastLevelGridPos.Z;
            private int MaxGridPosX => Children != null ? CoveredGridPositions.Max(p => p.X) : lastLevelGridPos.X;
            private int MaxGridPosY => Children != null ? CoveredGridPositions.Max(p => p.Y) : lastLevelGridPos.Y;
            private int MaxGridPosZ => Children != null ? CoveredGridPositions.Max(p => p.Z) : lastLevelGridPos.Z;
            /// <summary>
            /// Minimum and maximum cell coordinates are cached in nullable fields. This works
            /// because Vector3Int here is a reference type.
            /// </summary>
            private Vector3Int MinGridPos => minGridPos ?? (minGridPos = new Vector3Int(
                MinGridPosX,
                MinGridPosY,
                MinGridPosZ
            ));

            private Vector3Int MaxGridPos => maxGridPos ?? (maxGridPos = new Vector3Int(
                MaxGridPosX,
                MaxGridPosY,
                MaxGridPosZ
            ));

            /// <summary>
            /// Extent in cells along each axis, inclusive of both ends. Example: cells spanning x 2
            /// to 4 give X = 3. A single cell is always (1,1,1).
            /// </summary>
            private Vector3Int GridSize =>
                gridSize ?? (gridSize = Children == null
                    ? Vector3Int.One
                    : new Vector3Int(
                        MaxGridPos.X - MinGridPos.X + 1,
                        MaxGridPos.Y - MinGridPos.Y + 1,
                        MaxGridPos.Z - MinGridPos.Z + 1
                    ));
        }

        /// <summary>
        /// Integer grid coordinate with value equality. As a class it can be null, which is the
        /// default grid position of merged boxes and the "not yet computed" state of the Box
        /// caches. Inside this class it hides UnityEngine.Vector3Int.
        /// </summary>
        private class Vector3Int {
            public static readonly Vector3Int One = new Vector3Int(1, 1, 1);

            public Vector3Int(int x, int y, int z) {
                X = x;
                Y = y;
                Z = z;
            }

            public int X { get; set; }
            public int Y { get; set; }
            public int Z { get; set; }

            protected bool Equals(Vector3Int other) {
                return X == other.X && Y == other.Y && Z == other.Z;
            }

            public override bool Equals(object obj) {
                if (ReferenceEquals(null, obj)) return false;
                if (ReferenceEquals(this, obj)) return true;
                if (obj.GetType() != GetType()) return false;
                return Equals((Vector3Int)obj);
            }

            /// <summary>
            /// Combines the three coordinates with the multiplier 397. Overflow is allowed to wrap
            /// inside unchecked.
            /// </summary>
            public override int GetHashCode() {
                unchecked {
                    var hashCode = X;
                    hashCode = hashCode * 397 ^ Y;
                    hashCode = hashCode * 397 ^ Z;
                    return hashCode;
                }
            }

            public override string ToString() {
                return $"X: {X}, Y: {Y}, Z: {Z}";
            }
        }
    }
}
