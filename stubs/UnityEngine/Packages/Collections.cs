// Stand-in for Unity's Collections, Jobs and Burst packages (Unity.Collections, Unity.Jobs, UnityEngine.Jobs, Unity.Burst) and AOT, from this program's calls only.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
    public enum NativeArrayOptions { UninitializedMemory, ClearMemory }
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)] public sealed class ReadOnlyAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)] public sealed class WriteOnlyAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class DeallocateOnJobCompletionAttribute : Attribute { }
    public struct NativeArray<T> where T : struct { }
    public struct NativeList<T> where T : unmanaged { }
    public struct NativeHashMap<TKey, TValue> where TKey : struct, IEquatable<TKey> where TValue : struct { }
    public struct NativeMultiHashMap<TKey, TValue> where TKey : struct, IEquatable<TKey> where TValue : struct { }
    public struct NativeStream<T> where T : struct { }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    [AttributeUsage(AttributeTargets.Field)] public sealed class NativeDisableUnsafePtrRestrictionAttribute : Attribute { }
}

namespace Unity.Jobs
{
    public struct JobHandle { }
    public interface IJob { void Execute(); }
    public interface IJobParallelFor { void Execute(int index); }
}

namespace UnityEngine.Jobs
{
    public struct TransformAccess { }
    public struct TransformAccessArray { }
    public interface IJobParallelForTransform { void Execute(int index, TransformAccess transform); }
}

namespace Unity.Burst
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method)] public class BurstCompileAttribute : Attribute { }
}

namespace AOT
{
    [AttributeUsage(AttributeTargets.Method)] public class MonoPInvokeCallbackAttribute : Attribute { public MonoPInvokeCallbackAttribute(Type type) { } }
}
