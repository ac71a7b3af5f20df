// Stand-in for AotHelper of Unity's Newtonsoft.Json package (com.unity.nuget.newtonsoft-json);
// the served Newtonsoft.Json does the JSON work. Under .NET nothing is stripped ahead of time,
// so ensuring a type is only constructing it once.
using System.Collections.Generic;

namespace Newtonsoft.Json.Utilities
{
    public static class AotHelper
    {
        public static void EnsureList<T>()
        {
            _ = new List<T>();
        }
    }
}
