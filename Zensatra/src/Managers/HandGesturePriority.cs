/*
 * Hand gesture priorities, with values running from None at 0 up to Gesture at 3.
 */
using Zensatra.Managers;

namespace Zensatra.Managers
{
    public enum HandGesturePriority
    {
        None = 0,
        Tool,
        Navigation,
        Gesture
    }
}
