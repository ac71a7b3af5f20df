using UnityEngine;

namespace CrazyMinnow.SALSA
{
    /// <summary>
    /// Static helpers for blending weights, clamping, scaling ranges and converting colors.
    /// </summary>
    public class SalsaUtility
    {
        // convenience utility for custom inspector backdrop
        // ex. Texture2D backdrop = (Texture2D)SalsaUtility.LoadResource("Salsa/Inspector/Resources/Bg_Editor_Account_V2");
        public static Texture2D LoadResource(string resourceName)
        {
            return (Texture2D)Resources.Load(resourceName);
        }

        // blendspeed should be set to a value between 1 (slow) and 100 (fast)
        // based on the speed you want to blend the mouthshape
        // a value of 24fps and blendspeed of 10 seems to work well, but your mileage will vary
        // 1 feels very slow
        // XPS exports max weight of a shape at 100 - so 100 scales the motion to the max range value for xps models
        // for fbx export models - a shape weight can go to 999, so you may need to play with this value
        // to max out the motion - 100 should be sufficient for most cases
        // This, and the SetRangeOfMotion and SetBlendSpeed methods in the Salsa3D.cs file make it easy for you
        // to control the range of motion and blend speed on the fly
        public enum BlendDirection { Increment, Decrement };
        public BlendDirection blendType;
        /// <summary>
        /// Steps a weight by blendSpeed toward rangeOfMotion or toward 0. E.g. at 95 with speed 10
        /// and range 100, Increment gives 105 and is clamped to 100.
        /// </summary>
        public static float LerpRangeOfMotion(float currentVal, float blendSpeed, float rangeOfMotion,
            BlendDirection blendDirection)
        {
            float currentValue = currentVal;
            float speed = blendSpeed;
            float rbsLevel = rangeOfMotion;
            BlendDirection blendType = blendDirection;

            currentValue = ClampValue(currentValue, 100f); // realclamp to ensure we don't get too out of reach

            // The first clip is 0 to 100 and does not depend on the range, so values above the
            // range are handled here.
            if (currentValue > rbsLevel) // if we are blending above the range of motion -- quickly pull back
            {
                // Above the range the step is not clamped, so it may take several frames to get
                // back under the range.
                currentValue -= speed;
            }
            else // blending normally
            {
                if (blendType == BlendDirection.Increment)
                    currentValue += speed; // blend up by the speed amount
                else currentValue -= speed; // blend down by the speed amount

                currentValue = ClampValue(currentValue, rbsLevel);  // clamp the values to keep from overblending
            }

            return currentValue;
        } // LerpRangeOfMotion(...)

        /// <summary>
        /// Steps toward the target and clamps to 0 to target, so nothing overshoots it; a current
        /// value above the target drops straight to the target.
        /// </summary>
        public static float Lerp3DEyeTracking(float currentVal, float targetVal, float blendSpeed)
        {
            float currentValue = currentVal;
            float speed = blendSpeed;
            float target = targetVal;

            currentValue = ClampValue(currentValue, 100f); // realclamp to ensure we don't get too out of reach

            if (targetVal > currentValue) currentValue += speed;
            else if (targetVal < currentValue) currentValue = target;
            currentValue = ClampValue(currentValue, target);  // clamp the values to keep from overblending

            return currentValue;
        } // Lerp3DEyeTracking(...)

        public static Vector3 Lerp2DEyeTracking(Vector3 currentPosition, Vector3 newPosition, float blendSpeed)
        {
            // blendSpeed / 20 is the fraction moved per call, e.g. 10 moves halfway; values of 20
            // and above clamp to 1 and jump straight to the target.
            return Vector3.Lerp(currentPosition, newPosition, blendSpeed / 20f);
        }

        public static float ClampValue(float currentVal, float rangeOfMotion)
        {
            float curVal = currentVal;
            float rbs = rangeOfMotion;

            curVal = Mathf.Clamp(curVal, 0f, rbs);

            return curVal;
        }

        public static float ClampValueMinMax(float currentVal, float min, float max)
        {
            float curVal = currentVal;
            float mn = min;
            float mx = max;

            curVal = Mathf.Clamp(curVal, mn, mx);
            return curVal;
        }

        // can bring back a value that is otherwise out of outMin/outMax range once inside the inMin/inMax range
        // ex. inMin/Max = 0,10  outMin/Max = 0,5  :: inVal = -3 - goes beyond inMin, normally it should go to 0 as in input < inMin
        // however the formula can continue past it's extremes, so -3 actually becomes 1.5 - even though that is not inside our range
        // so we employ a clamp to keep everything within it's bounds so our input extremes are re-spectful
        // ex. inMin/Max = 0,10  outMin/Max = 5,10  :: inVal = 5 - inVal is clamped to inMin so our formula gives us 2.5 instead of our
        // our expected return of 5 - so a clamp on the output can come in handy, although, not always neccesary.
        public static float ScaleRange(float val, float inMin, float inMax, float outMin, float outMax)
        {
            // inMin equal to inMax divides by zero. E.g. 0..10 mapped to 0..5 turns 4 into 2.
            val = Mathf.Clamp(val, inMin, inMax);  // clamp the input only once - else we would never be able to reach our intended output
            float temp = (((val - inMin) * (outMax - outMin)) / (inMax - inMin)) + outMin;
            // The clamp keeps the result within outMin and outMax.
            return Mathf.Clamp(temp, outMin, outMax);
        }

        // simple color conversion for values coming in as 255,255,255,255 - used by textui files
        // to convert to unity 0f-1f based colors
        public static Color ConvertColor(int r, int g, int b, int a)
        {
            // Divides each channel by 255, e.g. 128 becomes about 0.502; inputs above 255 give
            // values over 1.
            return new Color((float)r / (float)255, (float)g / (float)255, (float)b / (float)255, (float)a / (float)255);
        }
    }
}
