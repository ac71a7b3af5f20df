/*
 * Read and write offsets, reserved capacity and a raw buffer pointer, which can only be used in
 * unsafe code.
 */
using System.Runtime.CompilerServices;


namespace Zensatra.Collections
{
    public struct RWData
    {
        public int ReadOffset;
        public int WriteOffset;
        public int ReservedCapacity;
        public unsafe void* Buffer;
    }
}
