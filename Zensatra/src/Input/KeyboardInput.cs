/*
 * Static relay: SendInput hands a string to every KeyboardEvent subscriber and does nothing when
 * there are none.
 */
using System;

namespace Zensatra.Input
{
    public static class KeyboardInput
    {
        public static Action<string> KeyboardEvent;

        public static void SendInput(string input)
        {
            KeyboardEvent?.Invoke(input);
        }
    }
}
