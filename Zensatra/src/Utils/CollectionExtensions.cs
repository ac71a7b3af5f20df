using System;
using System.Collections.Generic;
using Unity.Collections;

namespace Zensatra
{
    public static class CollectionExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (T item in items)
            {
                action(item);
            }
        }

        /// <summary>
        /// Copies a native buffer into a managed array, replacing the array if its length differs.
        /// </summary>
        public static void ToBytes(this NativeArray<byte> source, ref byte[] destination)
        {
            if (destination == null || destination.Length != source.Length)
            {
                destination = new byte[source.Length];
            }
            NativeArray<byte>.Copy(source, destination, source.Length);
        }
    }
}
