// Stand-in for Unity's Collections, Jobs and Burst packages (Unity.Collections, Unity.Jobs, UnityEngine.Jobs,
// Unity.Burst) and AOT, written from this program's calls only. Containers live in managed memory; a job runs
// to completion on the calling thread when it is scheduled.
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Jobs;
using UnityEngine;
using UnityEngine.Jobs;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
    public enum NativeArrayOptions { UninitializedMemory, ClearMemory }
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)] public sealed class ReadOnlyAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)] public sealed class WriteOnlyAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class DeallocateOnJobCompletionAttribute : Attribute { }

    public struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
    {
        internal T[] buffer;
        int length;
        internal NativeArray(T[] buffer, int length) { this.buffer = buffer; this.length = length; }
        /// <summary>
        /// The allocator and options arguments are ignored, so the managed array always starts
        /// zeroed; Unity leaves the contents undefined when UninitializedMemory is passed.
        /// </summary>
        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length), "Length must be >= 0");
            buffer = new T[length]; this.length = length;
        }
        public NativeArray(T[] array, Allocator allocator) : this(array.Length, allocator) { Array.Copy(array, buffer, array.Length); }
        public bool IsCreated => buffer != null;
        public int Length => length;
        public T this[int index]
        {
            get { Check(index); return buffer[index]; }
            set { Check(index); buffer[index] = value; }
        }
        void Check(int index)
        {
            if (buffer == null) throw new ObjectDisposedException("The NativeArray has been deallocated.");
            if ((uint)index >= (uint)length) throw new IndexOutOfRangeException($"Index {index} is out of range of '{length}' Length.");
        }
        public void Dispose() { buffer = null; length = 0; }
        public void CopyFrom(T[] array)
        {
            if (array.Length != length) throw new ArgumentException("source and destination length must be the same");
            Array.Copy(array, buffer, length);
        }
        public void CopyTo(T[] array)
        {
            if (array.Length != length) throw new ArgumentException("source and destination length must be the same");
            Array.Copy(buffer, array, length);
        }
        public T[] ToArray() { var a = new T[length]; Array.Copy(buffer, a, length); return a; }
        public static void Copy(NativeArray<T> src, T[] dst, int length) => Array.Copy(src.buffer, dst, length);
        public IEnumerator<T> GetEnumerator() { for (int i = 0; i < length; i++) yield return buffer[i]; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public struct NativeList<T> : IDisposable where T : struct
    {
        sealed class Data { public T[] items; public int length; }
        Data d;
        public NativeList(Allocator allocator) : this(1, allocator) { }
        public NativeList(int initialCapacity, Allocator allocator) { d = new Data { items = new T[Math.Max(1, initialCapacity)] }; }
        public bool IsCreated => d != null;
        public int Length => d.length;
        public T this[int index]
        {
            get { Check(index); return d.items[index]; }
            set { Check(index); d.items[index] = value; }
        }
        void Check(int index) { if ((uint)index >= (uint)d.length) throw new IndexOutOfRangeException($"Index {index} is out of range in NativeList of '{d.length}' Length."); }
        public void Add(in T value)
        {
            if (d.length == d.items.Length) Array.Resize(ref d.items, d.length * 2);
            d.items[d.length++] = value;
        }
        public void RemoveAtSwapBack(int index) { Check(index); d.items[index] = d.items[--d.length]; d.items[d.length] = default; }
        /// <summary>A view of the list's items; it stays valid until the list grows or is disposed.</summary>
        public NativeArray<T> AsArray() => new NativeArray<T>(d.items, d.length);
        public void Dispose() => d = null;
        /// <summary>
        /// Disposes at once and returns a default handle; Unity instead schedules the dispose to
        /// run after inputDeps completes.
        /// </summary>
        public JobHandle Dispose(JobHandle inputDeps) { Dispose(); return default; }
    }

    public static class ListExtensions
    {
        public static void RemoveAtSwapBack<T>(this List<T> list, int index) { list[index] = list[list.Count - 1]; list.RemoveAt(list.Count - 1); }
    }

    /// <summary>The program uses it as a growable list (Add, Count, indexer, RemoveAtSwapBack).</summary>
    public struct NativeStream<T> : IDisposable where T : struct
    {
        /// <summary>
        /// Unity's NativeStream is not generic and is filled and read through writer and reader
        /// structs; this one just forwards to a NativeList.
        /// </summary>
        NativeList<T> list;
        public NativeStream(int initialCapacity, Allocator allocator) { list = new NativeList<T>(initialCapacity, allocator); }
        public bool IsCreated => list.IsCreated;
        public int Count => list.Length;
        public T this[int index] { get => list[index]; set => list[index] = value; }
        public void Add(T value) => list.Add(value);
        public void RemoveAtSwapBack(int index) => list.RemoveAtSwapBack(index);
        public void Dispose() => list.Dispose();
    }

    public struct NativeHashMap<TKey, TValue> : IDisposable where TKey : struct, IEquatable<TKey> where TValue : struct
    {
        Dictionary<TKey, TValue> map;
        public NativeHashMap(int capacity, Allocator allocator) { map = new Dictionary<TKey, TValue>(capacity); }
        public bool IsCreated => map != null;
        public void Add(TKey key, TValue item)
        {
            if (!map.TryAdd(key, item)) throw new ArgumentException($"An item with the same key has already been added: {key}");
        }
        public bool TryGetValue(TKey key, out TValue item) => map.TryGetValue(key, out item);
        public NativeArray<TValue> GetValueArray(Allocator allocator) { var a = new TValue[map.Count]; map.Values.CopyTo(a, 0); return new NativeArray<TValue>(a, a.Length); }
        public void Dispose() => map = null;
    }

    public struct NativeMultiHashMapIterator<TKey> where TKey : struct { internal TKey key; internal int next; }
    public struct NativeMultiHashMap<TKey, TValue> : IDisposable where TKey : struct, IEquatable<TKey> where TValue : struct
    {
        Dictionary<TKey, List<TValue>> map;
        public NativeMultiHashMap(int capacity, Allocator allocator) { map = new Dictionary<TKey, List<TValue>>(capacity); }
        public bool IsCreated => map != null;
        public void Add(TKey key, TValue item)
        {
            lock (map) { if (!map.TryGetValue(key, out var l)) map[key] = l = new List<TValue>(); l.Add(item); }
        }
        public bool TryGetFirstValue(TKey key, out TValue item, out NativeMultiHashMapIterator<TKey> it)
        {
            it = new NativeMultiHashMapIterator<TKey> { key = key };
            return TryGetNextValue(out item, ref it);
        }
        public bool TryGetNextValue(out TValue item, ref NativeMultiHashMapIterator<TKey> it)
        {
            item = default;
            if (!map.TryGetValue(it.key, out var l) || it.next >= l.Count) return false;
            item = l[it.next++];
            return true;
        }
        public ParallelWriter AsParallelWriter() => new ParallelWriter { owner = this };
        public void Dispose() => map = null;
        public struct ParallelWriter
        {
            internal NativeMultiHashMap<TKey, TValue> owner;
            public void Add(TKey key, TValue item) => owner.Add(key, item);
        }
    }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    [AttributeUsage(AttributeTargets.Field)] public sealed class NativeDisableUnsafePtrRestrictionAttribute : Attribute { }
}

namespace Unity.Jobs
{
    public interface IJob { void Execute(); }
    public interface IJobParallelFor { void Execute(int index); }
    /// <summary>Jobs run when scheduled, so a handle is always complete.</summary>
    public struct JobHandle
    {
        public bool IsCompleted => true;
        public void Complete() { }
        public static void ScheduleBatchedJobs() { }
    }
    public static class IJobExtensions
    {
        public static JobHandle Schedule<T>(this T jobData, JobHandle dependsOn = default) where T : struct, IJob { jobData.Execute(); return default; }
    }
    public static class IJobParallelForExtensions
    {
        /// <summary>
        /// Indices run one at a time in ascending order on the caller, with innerloopBatchCount and
        /// dependsOn ignored; Unity splits the range into batches on worker threads in no fixed
        /// order.
        /// </summary>
        public static JobHandle Schedule<T>(this T jobData, int arrayLength, int innerloopBatchCount, JobHandle dependsOn = default) where T : struct, IJobParallelFor
        {
            for (int i = 0; i < arrayLength; i++) jobData.Execute(i);
            return default;
        }
    }
}

namespace UnityEngine.Jobs
{
    using Unity.Collections;
    public struct TransformAccess
    {
        readonly Transform t;
        internal TransformAccess(Transform t) { this.t = t; }
        public Vector3 position { get => t.position; set => t.position = value; }
        public Quaternion rotation { get => t.rotation; set => t.rotation = value; }
        public Vector3 localPosition { get => t.localPosition; set => t.localPosition = value; }
        public Quaternion localRotation { get => t.localRotation; set => t.localRotation = value; }
        public Vector3 localScale { get => t.localScale; set => t.localScale = value; }
    }
    public struct TransformAccessArray : IDisposable
    {
        List<Transform> transforms;
        public TransformAccessArray(Transform[] transforms, int desiredJobCount = -1) { this.transforms = new List<Transform>(transforms); }
        public TransformAccessArray(int capacity, int desiredJobCount = -1) { transforms = new List<Transform>(capacity); }
        public bool isCreated => transforms != null;
        public int length => transforms.Count;
        public Transform this[int index] { get => transforms[index]; set => transforms[index] = value; }
        public void Add(Transform transform) => transforms.Add(transform);
        public void RemoveAtSwapBack(int index) => transforms.RemoveAtSwapBack(index);
        public void Dispose() => transforms = null;
    }
    public interface IJobParallelForTransform { void Execute(int index, TransformAccess transform); }
    public static class IJobParallelForTransformExtensions
    {
        /// <summary>Runs Execute for each transform that still exists (a destroyed one is skipped, as Unity does).</summary>
        public static JobHandle Schedule<T>(this T jobData, TransformAccessArray transforms, JobHandle dependsOn = default) where T : struct, IJobParallelForTransform
        {
            for (int i = 0; i < transforms.length; i++)
                if (transforms[i] != null) jobData.Execute(i, new TransformAccess(transforms[i]));
            return default;
        }
    }
}

namespace Unity.Burst
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method)]
    public class BurstCompileAttribute : Attribute { public bool CompileSynchronously { get; set; } }
}

namespace AOT
{
    [AttributeUsage(AttributeTargets.Method)] public class MonoPInvokeCallbackAttribute : Attribute { public MonoPInvokeCallbackAttribute(Type type) { } }
}
