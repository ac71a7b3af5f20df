// Stand-in for the Blake2Fast package (SauceControl.Blake2Fast): Blake2b.ComputeHash, handed on to Konscious.Security.Cryptography.Blake2.
using Konscious.Security.Cryptography;

namespace Blake2Fast
{
    public static class Blake2b
    {
        public static byte[] ComputeHash(int digestLength, byte[] data)
        {
            using var h = new HMACBlake2B(digestLength * 8);
            return h.ComputeHash(data);
        }
    }
}
