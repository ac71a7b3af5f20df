using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace CrazyMinnow.SALSA
{
	// ADDONS - SCRIPT
	[AddComponentMenu("Crazy Minnow Studio/SALSA/RandomEyes3D")]
	public class RandomEyes3D : MonoBehaviour
	{
		#region Properties
		public static RandomEyes3D instance;
		
		public string[] blendShapes = new string[0];
		public SkinnedMeshRenderer skinnedMeshRenderer;
		public SkinnedMeshRenderer prevSkinnedMeshRenderer;
		public bool getSkndMshRndr = false;
		public int lookUpIndex, lookDownIndex, lookLeftIndex, lookRightIndex, blinkIndex;

		public GameObject eyePosition;
		public GameObject eyePosVerify;
		public GameObject lookTarget;
		public GameObject lookTargetTracking;
		private Vector3 lookDirection = new Vector3(0f, 0f, 0f);
		public Vector3 lookRandPosition = new Vector3(0f, 0f, 0f);
		private float randomLookRange = 0.3f;
		public RandomEyesBlendAmounts lookAmount = new RandomEyesBlendAmounts();
		private float currentUpVal, currentRightVal, currentLeftVal, currentDownVal;
		
		// random
		public bool randomEyes = true;
		public float maxRandomInterval = 3f;
		private float randomTimer;
		private int randomShapeIndex;
		
		// look at target
		public bool targetAffinity = false;
		private Vector2 targetAffinityTimerRange = new Vector2(1f, 5f);
		private float targetAffinityTimer;
		[Range(0f, 1f)]
		public float targetAffinityPercentage = 0.5f;
		private bool hasAffinity;

		// tracking and blending
		public bool invertTracking = false;
		[Range(0f, 100f)]
		public float blendSpeed = 15f;
		[Range(0f, 100f)]
		public float rangeOfMotion = 50f;
		public bool trackBehind = true;
		
		// blinking
		private float blinkTimer;
		private bool isBlinking;
		public float blinkDuration = 0.05f;
		public bool randomBlink = true;
		public float maxBlinkInterval = 5f;
		private bool inBlinkSequence;
		[Range(0f, 100f)]
		public float blinkSpeed = 50f;
		public float openMax = 5f, closeMax = 100f;
		private float currentCloseAmount;
		
		// broadcast
		public bool broadcastNeeded = new bool();
		public bool broadcastCS = new bool();
		public int broadcastCSReceiversCount = 0;
		public int prevBroadcastCSReceiversCount = 0;
		public bool expandBroadcastCS = false;
		public GameObject[] broadcastCSReceivers;
		public bool propagateToChildrenCS;

		// custom shapes
		private RandomEyesCustomShapeStatus customShape;

		public int selectedCustomShape = 0;
		public int noneShapeIndex = 0;
		public int customShapeCount = 0;
		public bool expandCustomShapes = false;
		public string[] dynamicCustomShapes = new string[0];
		public RandomEyesCustomShape[] customShapes;
		public bool excludeEyeShapes = true;
		public bool randomCustomShapes = true;
		public bool csNotRandomToggle = new bool();
		public bool useCustomShapesOnly = new bool();
		private float customShapeTimer;
		public float maxCustomShapeInterval = 3f;
		public float randomCSBlendSpeedMin = 0.75f;
		public float randomCSBlendSpeedMax = 2f;
		public float randomCSRangeOfMotionMin = 10f;
		public float randomCSRangeOfMotionMax = 40f;
		public float randomCSDurationMin = 0.25f;
		public float randomCSDurationMax = 2.5f;
		private bool prevRandomCustomShapes;
		
		// special properties
		public Salsa3D salsa3D;

		// groups
		public bool expandShapeGroups = false;
		public List<Group> groups = new List<Group>();
		public int shapeGroupCount = new int();
		
		// gizmo toggles
		public bool showEyeShapes = true;
		public bool showTracking = true;
		public bool showEyeProps = true;
		public bool showCustom = true;
		public bool showBroadcast = true;
		public bool showBroadcastCS = true;
		private string randomShape = "";

		// change state checks
		private int prevCustomShapeCount;
		private bool[] prevIsOn;
		#endregion

		#region Unity Callbacks
		// AddComponent context menu. Reset is also called when the script is attached in 
		// the editor and when the Reset command is used.
		private void Reset()
		{
			if (!skinnedMeshRenderer) 
				skinnedMeshRenderer = gameObject.GetComponent<SkinnedMeshRenderer>() as SkinnedMeshRenderer;
		}

		/// <summary>
		/// Use this for initialization.
		/// </summary>
		private void Start()
		{
            // Only the most recently started instance is kept in the static field; several
            // components in one scene overwrite each other.
            instance = this;
            
			// start target affinity checks
			targetAffinityTimer = Random.Range(targetAffinityTimerRange.x, targetAffinityTimerRange.y);
			// OnEnable also starts this coroutine. Unity calls OnEnable before Start, so on the
			// first enable two affinity loops run at once.
			StartCoroutine(TargetAffinityUpdate());
			
			// start blink time
            blinkTimer = Time.time + Random.Range(1.5f, maxBlinkInterval);
            randomTimer = Time.time + Random.Range(0.25f, maxRandomInterval);
            customShapeTimer = Time.time + Random.Range(0.25f, maxCustomShapeInterval);
			
			prevCustomShapeCount = customShapeCount;
			prevRandomCustomShapes = randomCustomShapes;

			// prevIsOn is sized to whichever is larger, customShapeCount or customShapes, so the
			// per-index read in LateUpdate stays in bounds at start.
			prevIsOn = new bool[customShapeCount]; 
			if (customShapes != null)
			{
				if (customShapes.Length > prevIsOn.Length)
					prevIsOn = new bool[customShapes.Length];

				for (int i = 0; i < customShapes.Length; i++)
				{
					prevIsOn[i] = customShapes[i].isOn; 
				}
			}

			// manage alwaysLook target SetActives
			if (!lookTarget && lookTarget != lookTargetTracking)
				lookTargetTracking = null;
			if (lookTarget && lookTarget != lookTargetTracking)
				lookTargetTracking = lookTarget;

			// The closed amount begins from the mesh's current blink weight, which overwrites the
			// openMax that OnEnable set.
			if (skinnedMeshRenderer)
				currentCloseAmount = skinnedMeshRenderer.GetBlendShapeWeight(blinkIndex);
		}

		/// <summary>
		/// This function is called after the behaviour becomes enabled.
		/// </summary>
		private void OnEnable()
		{
			// start target affinity checks
			targetAffinityTimer = Random.Range(targetAffinityTimerRange.x, targetAffinityTimerRange.y);
			StartCoroutine(TargetAffinityUpdate());
			
			// start blink time
            blinkTimer = Time.time + Random.Range(1.5f, maxBlinkInterval);
            randomTimer = Time.time + Random.Range(0.25f, maxRandomInterval);
            customShapeTimer = Time.time + Random.Range(0.25f, maxCustomShapeInterval);

			prevCustomShapeCount = customShapeCount;
			prevRandomCustomShapes = randomCustomShapes;
			// A blink coroutine is stopped when the object is disabled, so the flag is cleared
			// here or Blink would stay blocked for good.
			inBlinkSequence = false;
			
            currentCloseAmount = openMax;
            lookAmount.blink = currentCloseAmount;
		}
		
		/// <summary>
		/// LateUpdate is called once per frame.
		/// </summary>
		private void LateUpdate()
		{
            // Reset to -1 every frame so a stale random pick from an earlier frame is never
            // reused.
            randomShapeIndex = -1;

            if (!useCustomShapesOnly)
            {
                // blink
                if (randomBlink && Time.time > blinkTimer)
                {
                    blinkTimer = Time.time + Random.Range(1.5f, maxBlinkInterval);
                    Blink(blinkDuration);
                }

                // look at target; grabbing the eyePosition.transform.position.x since the 
                // lookTarget could be only an X offset from scene start, i.e., the component 
                // is on the lookTarget
                if (!lookTarget && lookTarget != lookTargetTracking)
                    lookTargetTracking = null;
                // When affinity is on, the tracked target is not assigned here; only the affinity
                // coroutine may set it, through SetLookTargetTracking.
                if (lookTarget && lookTarget != lookTargetTracking && !targetAffinity)
                    lookTargetTracking = lookTarget;

                // eyePosition must be assigned whenever a target is tracked; the direction is
                // worked out in its local space and normalized, so only the sign of z and the x/y
                // proportions count.
                if (lookTargetTracking)
                    lookDirection = eyePosition.transform.InverseTransformPoint(lookTargetTracking.transform.position).normalized;


                // The target is followed when tracking without affinity and either trackBehind is
                // set or the target lies on the facing side (z > 0, or z < 0 when inverted); with
                // affinity it is followed only while hasAffinity holds. Otherwise the eyes fall
                // back to random looks or centre.
                if ((lookTargetTracking && !targetAffinity && trackBehind) || (lookTargetTracking && !targetAffinity && !trackBehind && invertTracking && lookDirection.z < 0) || (lookTargetTracking && !targetAffinity && !trackBehind && !invertTracking && lookDirection.z > 0) || (lookTargetTracking && targetAffinity && hasAffinity))
                {
                    LookTracking(lookDirection);
                }
                else
                {
                    // With random eyes off and no target being tracked, the eyes ease back toward
                    // centre.
                    if (!randomEyes) LookTracking(new Vector3(0f, 0f, 0f));

                    // random eyes
                    if (randomEyes && !isBlinking)
                    {
                        if (Time.time > randomTimer)
                        {
                            randomTimer = Time.time + Random.Range(0.25f, maxRandomInterval);
                            
                            lookRandPosition = new Vector3(0f, 0f, 0f);

                            // With rangeOfMotion at 0 the earlier range stays in use (0.3 at
                            // start), so random looks continue and the clamp in LookTracking then
                            // caps every weight at 0.
                            if (rangeOfMotion > 0f)
                                randomLookRange = (rangeOfMotion / 100f);

                            // Offsets are drawn in ±range on x and y; rangeOfMotion 50 gives ±0.5.
                            // The fixed z of 0.2 keeps the point in front of the eyes, but
                            // LookTracking reads only x and y.
                            lookRandPosition += new Vector3(Random.Range(-randomLookRange, randomLookRange), Random.Range(-randomLookRange, randomLookRange), 0.2f);
                        }

                        LookTracking(lookRandPosition);
                    }
                }
            }

            // set a new prevCustomShapes array and assign current isOn states
            if (prevCustomShapeCount != customShapeCount)
            {
                prevIsOn = new bool[customShapeCount];
                if (customShapes != null)
                {
                    for (int i = 0; i < customShapes.Length; i++)
                        prevIsOn[i] = customShapes[i].isOn;
                }
            }
            
            // check for state change
            if (customShapes != null)
            {
                for (int i = 0; i < customShapes.Length; i++)
                {
                    // prevIsOn is read at the same index as customShapes, so it must be at least
                    // as long. Only broadcastCS makes the comparison; when it is off, prevIsOn is
                    // not updated, so turning it on later reports the built-up difference.
                    if (broadcastCS && prevIsOn[i] != customShapes[i].isOn)
                    {
                        customShape = new RandomEyesCustomShapeStatus();
                        customShape.instance = this;
                        customShape.shapeIndex = customShapes[i].shapeIndex;
                        customShape.shapeName = customShapes[i].shapeName;
                        customShape.overrideOn = customShapes[i].overrideOn;
                        customShape.isOn = customShapes[i].isOn;
                        customShape.blendSpeed = customShapes[i].blendSpeed;
                        customShape.rangeOfMotion = customShapes[i].rangeOfMotion;

                        CustomShapeChanged(customShape);

                        prevIsOn[i] = customShapes[i].isOn;
                    }
                }

                // custom expressions
                if (customShapes.Length > 0)
                {
                    // customShapeCount only grows here to follow the array; it never shrinks to
                    // match a shorter array.
                    if (customShapes.Length > customShapeCount)
                        customShapeCount = customShapes.Length;

                    // selectedCustomShape must index dynamicCustomShapes; an out-of-range
                    // selection skips all manual blending for this frame.
                    if (dynamicCustomShapes != null && dynamicCustomShapes.Length > 0 && selectedCustomShape < dynamicCustomShapes.Length)
                    {
                        // selected none; don't override
                        if (dynamicCustomShapes[selectedCustomShape] == "None")
                        {
                            for (int i = 0; i < customShapes.Length; i++)
                            {
                                // With "None" selected, every shape without an override fades out
                                // by its blendSpeed per frame, and an override shape blends up to
                                // its own rangeOfMotion.
                                if (!customShapes[i].overrideOn)
                                {
                                    if (customShapes[i].shapeValue > 0f)
                                    {
                                        // The fade step is per frame, not time-scaled, so fade
                                        // length depends on frame rate; for example a value of 40
                                        // with blendSpeed 2 takes 20 frames.
                                        customShapes[i].shapeValue -= customShapes[i].blendSpeed;
                                        if (customShapes[i].shapeValue < 0f)
                                        {
                                            // isOn becomes false only when the fade passes below
                                            // zero. A value that lands exactly on zero stops the
                                            // loop through the > 0 test without clearing isOn.
                                            customShapes[i].shapeValue = 0f;
                                            customShapes[i].isOn = false;
                                        }

                                        if (skinnedMeshRenderer)
                                            skinnedMeshRenderer.SetBlendShapeWeight(customShapes[i].shapeIndex, customShapes[i].shapeValue);
                                    }
                                }
                                else
                                {
                                    customShapes[i].shapeValue = SalsaUtility.LerpRangeOfMotion(customShapes[i].shapeValue, customShapes[i].blendSpeed, customShapes[i].rangeOfMotion, SalsaUtility.BlendDirection.Increment);
                                    if (skinnedMeshRenderer)
                                        skinnedMeshRenderer.SetBlendShapeWeight(customShapes[i].shapeIndex, customShapes[i].shapeValue);

                                    // isOn is set only on an exact match with rangeOfMotion, which
                                    // depends on LerpRangeOfMotion settling on that value.
                                    if (customShapes[i].shapeValue == customShapes[i].rangeOfMotion)
                                        customShapes[i].isOn = true;
                                }
                            }
                        }
                        // selected normal
                        else
                        {
                            for (int i = 0; i < customShapes.Length; i++)
                            {
                                // The selected index is skipped here by its position in
                                // dynamicCustomShapes, while the blend-in below matches by name;
                                // these agree only while dynamicCustomShapes mirrors customShapes
                                // in the same order.
                                if (!customShapes[i].overrideOn && i != selectedCustomShape)
                                {
                                    // reset the other custom shapes to 0 if overrideOn is false
                                    if (customShapes[i].shapeValue > 0f)
                                    {
                                        customShapes[i].shapeValue -= customShapes[i].blendSpeed;
                                        if (customShapes[i].shapeValue < 0f)
                                        {
                                            customShapes[i].shapeValue = 0f;
                                            customShapes[i].isOn = false;
                                        }

                                        // Unlike the other branches there is no renderer check
                                        // here, so this path needs skinnedMeshRenderer to be set.
                                        skinnedMeshRenderer.SetBlendShapeWeight(customShapes[i].shapeIndex, customShapes[i].shapeValue);
                                    }
                                }

                                // fade the shape if overrideOn or the selected custom shape is the current one
                                if (customShapes[i].overrideOn || dynamicCustomShapes[selectedCustomShape] == customShapes[i].shapeName)
                                {
                                    customShapes[i].shapeValue = SalsaUtility.LerpRangeOfMotion(customShapes[i].shapeValue, customShapes[i].blendSpeed, customShapes[i].rangeOfMotion, SalsaUtility.BlendDirection.Increment);
                                    if (skinnedMeshRenderer)
                                        skinnedMeshRenderer.SetBlendShapeWeight(customShapes[i].shapeIndex, customShapes[i].shapeValue);

                                    if (customShapes[i].shapeValue == customShapes[i].rangeOfMotion)
                                        customShapes[i].isOn = true;
                                }
                            }
                        }
                    }
                }

                // random shapes
                if (randomCustomShapes & customShapes.Length > 0)
                {
                    // When random shapes are turned back on, the timer is reset so the next pick
                    // happens on the next frame instead of waiting out an old deadline.
                    if (prevRandomCustomShapes != randomCustomShapes)
                    {
                        customShapeTimer = Time.time;
                        prevRandomCustomShapes = randomCustomShapes;
                    }

                    if (Time.time > customShapeTimer)
                    {
                        randomShapeIndex = Random.Range(0, customShapes.Length);
                        randomShape = customShapes[randomShapeIndex].shapeName;
                        
                        // A pick that is blank, already overridden or marked notRandom leaves the
                        // timer unchanged, so a new pick is tried every frame until a usable shape
                        // comes up.
                        if (randomShape != "" && !customShapes[randomShapeIndex].overrideOn && !customShapes[randomShapeIndex].notRandom)
                        {
                            SetCustomShapeBlendSpeed(randomShape, Random.Range(randomCSBlendSpeedMin, randomCSBlendSpeedMax));
                            SetCustomShapeRangeOfMotion(randomShape, Random.Range(randomCSRangeOfMotionMin, randomCSRangeOfMotionMax));
                            SetCustomShapeOverride(randomShape, Random.Range(randomCSDurationMin, randomCSDurationMax));
                            // The interval is added to the old deadline, not to the current time,
                            // so after a long pause several picks can fire on following frames
                            // until the timer catches up.
                            customShapeTimer += Random.Range(0.25f, maxCustomShapeInterval);
                        }
                    }
                }
            }

            // Stored last so that the count and toggle checks above compare against the previous
            // frame.
            prevCustomShapeCount = customShapeCount;
            prevRandomCustomShapes = randomCustomShapes;
		}
		#endregion

		#region Private Helpers
		/// <summary>
		/// Look tracking values setter; called from the LateUpdate().
		/// </summary>
		/// <param name="lookDir">The look direction.</param>
		private void LookTracking(Vector3 lookDir)
		{
			currentUpVal = currentDownVal = currentLeftVal = currentRightVal = 0f; 
			
			// up vs down
			if (lookDir.y > 0f)
			{
				// Maps the normalized y component to a 0..100 weight; for example y = 0.3 gives
				// 30. The subtract-zero and divide-by-one terms leave the value unchanged.
				currentUpVal = (Mathf.Abs(Mathf.Abs((-100f * (lookDir.y - 0f)) / (1f - 0f) + 0f)));
				lookAmount.lookUp = Mathf.Lerp(lookAmount.lookUp, currentUpVal, Time.deltaTime * blendSpeed);
				// The opposite shape is reduced by a fixed blendSpeed per call rather than lerped,
				// so it drops faster than the active one rises; the clamp below stops it at 0.
				lookAmount.lookDown -= blendSpeed;
			}
			if (lookDir.y < 0f)
			{
				currentDownVal = (Mathf.Abs(Mathf.Abs((-100f * (lookDir.y - 0f)) / (1f - 0f) + 0f)));
				lookAmount.lookDown = Mathf.Lerp(lookAmount.lookDown, currentDownVal, Time.deltaTime * blendSpeed);
				lookAmount.lookUp -= blendSpeed;
			}
			
			// left vs right
			if (invertTracking)
			{
				if (lookDir.x < 0f)
				{
					// Inverted tracking swaps the sides: a negative x drives the right shape. Here
					// lookAmount takes the raw target and currentRightVal holds the smoothed
					// value, the reverse of the non-inverted branch, so with inversion the applied
					// weights are the unsmoothed targets.
					lookAmount.lookRight = (Mathf.Abs((-100f * (lookDir.x - 0f)) / (1f - 0f) + 0f));
					currentRightVal = SalsaUtility.Lerp3DEyeTracking(currentRightVal, lookAmount.lookRight, blendSpeed);
					lookAmount.lookLeft -= blendSpeed;
				}
				if (lookDir.x > 0f)
				{
					lookAmount.lookLeft = (Mathf.Abs((-100f * (lookDir.x - 0f)) / (1f - 0f) + 0f));
					currentLeftVal = SalsaUtility.Lerp3DEyeTracking(currentLeftVal, lookAmount.lookLeft, blendSpeed);
					lookAmount.lookRight -= blendSpeed;
				}
			}
			else
			{
				if (lookDir.x > 0f)
				{
					currentRightVal = (Mathf.Abs(Mathf.Abs((-100f * (lookDir.x - 0f)) / (1f - 0f) + 0f)));
					lookAmount.lookRight = Mathf.Lerp(lookAmount.lookRight, currentRightVal, Time.deltaTime*blendSpeed);
					lookAmount.lookLeft -= blendSpeed;
				}
				if (lookDir.x < 0f)
				{
					currentLeftVal = (Mathf.Abs(Mathf.Abs((-100f * (lookDir.x - 0f)) / (1f - 0f) + 0f)));
					lookAmount.lookLeft = Mathf.Lerp(lookAmount.lookLeft, currentLeftVal, Time.deltaTime*blendSpeed);
					lookAmount.lookRight -= blendSpeed;
				}
			}

            // positioned at zero; look forward
            if (lookDir.x == 0f && lookDir.y == 0f)
			{
				lookAmount.lookUp = Mathf.Lerp(lookAmount.lookUp, 0f, Time.deltaTime * blendSpeed);
				lookAmount.lookDown = Mathf.Lerp(lookAmount.lookDown, 0f, Time.deltaTime * blendSpeed);
				lookAmount.lookLeft = Mathf.Lerp(lookAmount.lookLeft, 0f, Time.deltaTime * blendSpeed);
				lookAmount.lookRight = Mathf.Lerp(lookAmount.lookRight, 0f, Time.deltaTime * blendSpeed);
			}
			
			// bounding and final values
			lookAmount.lookUp = Mathf.Clamp(lookAmount.lookUp, 0f, rangeOfMotion);
			lookAmount.lookDown = Mathf.Clamp(lookAmount.lookDown, 0f, rangeOfMotion);
			lookAmount.lookRight = Mathf.Clamp(lookAmount.lookRight, 0f, rangeOfMotion);
			lookAmount.lookLeft = Mathf.Clamp(lookAmount.lookLeft, 0f, rangeOfMotion);

			// applying the blend shape weights
			if (skinnedMeshRenderer)
			{
				skinnedMeshRenderer.SetBlendShapeWeight(lookUpIndex, lookAmount.lookUp);
				skinnedMeshRenderer.SetBlendShapeWeight(lookDownIndex, lookAmount.lookDown);
				skinnedMeshRenderer.SetBlendShapeWeight(lookRightIndex, lookAmount.lookRight);
				skinnedMeshRenderer.SetBlendShapeWeight(lookLeftIndex, lookAmount.lookLeft);
			}
		}

		/// <summary>
		/// Target affinity phantom tracking to still image determination; called from the Start().
		/// </summary>
		/// <returns>IEnumerator.</returns>
		private IEnumerator TargetAffinityUpdate()
		{
			// Runs for as long as the component is enabled; each pass waits a random 1 to 5
			// seconds before rolling again.
			while (true)
			{
				if (!targetAffinity)
					hasAffinity = false;

				if (targetAffinity && lookTarget)
				{
					// Random.value falls in 0..1, so a percentage of 0.5 gives about a one-in-two
					// chance to look at the target each period.
					if (Random.value <= targetAffinityPercentage)
					{
						hasAffinity = true;
						SetLookTargetTracking(lookTarget);
					}
					else
					{
						hasAffinity = false;
						SetLookTargetTracking(null);
					}
				}
				
				// Tracking the current target again changes nothing here. When trackBehind is off,
				// tracking is dropped once the target is behind the eyes according to the last
				// lookDirection.
				if (hasAffinity)
				{
					if (trackBehind)
					{
						 SetLookTargetTracking(lookTargetTracking);
					}
					else
					{
						if ((!invertTracking && lookDirection.z > 0) || (invertTracking && lookDirection.z < 0))
						{
							SetLookTargetTracking(lookTargetTracking);
						}
						
						if ((!invertTracking && lookDirection.z < 0) || (invertTracking && lookDirection.z > 0))
						{
							SetLookTargetTracking(null);
						}
					}
				}

				yield return new WaitForSeconds(targetAffinityTimer);

				targetAffinityTimer = Random.Range(targetAffinityTimerRange.x, targetAffinityTimerRange.y);
			}
		}

		/// <summary>
		/// Disables all custom shapes.
		/// </summary>
		private void DisableAllCustomShapes()
		{
			if (customShapes != null)
				for (int i = 0; i < customShapes.Length; i++)
					customShapes[i].overrideOn = false;
		}

		/// <summary>
		/// Play a single blink shape sequence.
		/// </summary>
		/// <param name="duration">
		/// The amount of time the eyes should remain closed during the sequence.
		/// </param>
		/// <returns>IEnumerator.</returns>
		private IEnumerator BlinkEyes(float duration)
		{
			yield return new WaitForSeconds(duration);
			isBlinking = false;
		}

		/// <summary>
		/// Sets all custom shapes to 'notRandom'.
		/// </summary>
		/// <param name="status">If enqabled, disables all custom shapes to be used in a 
		/// random sequence.</param>
		public void SetCustomShapesAllNotRandom(bool status)
		{
			// customShapes must not be null here; unlike DisableAllCustomShapes there is no null
			// check.
			for (int i = 0; i < customShapes.Length; i++) 
				customShapes[i].notRandom = status;

            csNotRandomToggle = status;
		}

		/// <summary>
		/// A single custom shape activator.
		/// </summary>
		/// <param name="shapeName">Name of the custom shape blend shape.</param>
		/// <param name="duration">
		/// Duration of time hold the custom shape. Duration specified should 
		/// take into consideration the amount of time to blend in and back out 
		/// to return to the original expression.
		/// </param>
		/// <returns>IEnumerator.</returns>
		private IEnumerator SetCustomShapeOverrideDuration(string shapeName, float duration)
		{
			// The override is on only for the duration; the shape then fades out in LateUpdate, so
			// the visible time is the duration plus the fade.
			SetCustomShapeOverride(shapeName, true);
			yield return new WaitForSeconds(duration);
			SetCustomShapeOverride(shapeName, false);
		}
		
		/// <summary>
		/// A single custom shape activator.
		/// </summary>
		/// <param name="shapeIndex">Index of the custom shape blend shape.</param>
		/// <param name="duration">
		/// Duration of time hold the custom shape. Duration specified should 
		/// take into consideration the amount of time to blend in and back out to 
		/// return to the original expression.
		/// </param>
		/// <returns>IEnumerator.</returns>
		private IEnumerator SetCustomShapeOverrideDuration(int shapeIndex, float duration)
		{
			SetCustomShapeOverride(shapeIndex, true);
			yield return new WaitForSeconds(duration);
			SetCustomShapeOverride(shapeIndex, false);
		}
		
		/// <summary>
		/// A single custom shape activator. Note: this is an old method and is retained for 
		/// future compatibility in packages using this generation of addon / isOn states.
		/// </summary>
		/// <param name="shapeName">Name of the custom shape blend shape.</param>
		/// <param name="duration">
		/// Duration of time hold the custom shape. Duration specified should 
		/// take into consideration the amount of time to blend in and back out to 
		/// return to the original expression.
		/// </param>
		/// <returns>IEnumerator.</returns>
		private IEnumerator SetCustomShapeDuration(string shapeName, float duration)
		{
			// indirectly using the selected shape index for single custom shape activation
			SetCustomShape(shapeName);
			yield return new WaitForSeconds(duration);
			// Passing null selects the "None" entry, which returns every shape that is not
			// overridden to its fade-out.
			SetCustomShape((string)null);
		}
		
		/// <summary>
		/// A single custom shape activator. Note: this is an old method and is retained for 
		/// future compatibility in packages using this generation of addon / isOn states.
		/// </summary>
		/// <param name="shapeIndex">Index of the custom shape blend shape.</param>
		/// <param name="duration">
		/// Duration of time hold the custom shape. Duration specified should 
		/// take into consideration the amount of time to blend in and back out to 
		/// return to the original expression.
		/// </param>
		/// <returns>IEnumerator.</returns>
		private IEnumerator SetCustomShapeDuration(int shapeIndex, float duration)
		{
			// indirectly using the selected shape index for single custom shape activation
			SetCustomShape(shapeIndex);
			yield return new WaitForSeconds(duration);
			// The reset goes through the name overload, since the int overload has no null case
			// and needs -1 to pick "None".
			SetCustomShape((string)null);
		}

		/// <summary>
		/// Broadcasts a custom message when a custom shape changes ('isOn'). This function 
		/// will broadcast the initial 'isOn' state change and the final 'isOff' state change.
		/// </summary>
		/// <param name="customShape">The custom shape state change data.</param>
		private void CustomShapeChanged(RandomEyesCustomShapeStatus customShape) 
		{
			// broadcastCSReceivers must not be null when broadcasting is on; DontRequireReceiver
			// means receivers without the handler are skipped silently.
			if (broadcastCSReceivers.Length > 0)
			{
				if (propagateToChildrenCS)
				{
					for (int i = 0; i < broadcastCSReceivers.Length; i++)
					{
						broadcastCSReceivers[i].BroadcastMessage("RandomEyes_OnCustomShapeChanged", customShape, SendMessageOptions.DontRequireReceiver);
					}
				}
				else
				{
					for (int i = 0; i < broadcastCSReceivers.Length; i++)
					{
						broadcastCSReceivers[i].SendMessage("RandomEyes_OnCustomShapeChanged", customShape, SendMessageOptions.DontRequireReceiver);
					}
				}
			}
		}

		/// <summary>
		/// Special helper to define a Salsa3D script that RandomEyes3D knows not to override. 
		/// RandomEyes3D and Salsa3D should never operate on the same model because they would 
		/// interfere with each other. This helps alleviate the problem of the combined use.
		/// </summary>
		/// <param name="salsa3D">The Salsa3D script to be excluded from override.</param>
		private void SetCustomShapeExcludeMouth(Salsa3D salsa3D)
		{
			this.salsa3D = salsa3D;
		}

		/// <summary>
		/// Exclude the eye shapes from the overall manip list. For being partnered 
		/// with an outside lip-sync solution.
		/// </summary>
		/// <param name="status"></param>
        private void SetCustomShapeExcludeEyes(bool status) { excludeEyeShapes = status; }
		#endregion

		#region Public Helpers
        /// <summary>
        /// Sets the range of motion.
        /// </summary>
        /// <param name="range">The range value; min: 0, max: 100.</param>
        public void SetRangeOfMotion(float range) { rangeOfMotion = SalsaUtility.ClampValue(range, 100); }

        /// <summary>
        /// Sets the blend speed.
        /// </summary>
        /// <param name="speed">The blend speed value; min: 0, max: 100.</param>
        public void SetBlendSpeed(float speed) { blendSpeed = SalsaUtility.ClampValue(speed, 100); }

		/// <summary>
		/// Trigger a blink of the RandomEyes3D blink blend shape.
		/// </summary>
		/// <param name="duration">The duration of time the eyes should remain closed.</param>
		public void Blink(float duration)
		{
			// A new blink is ignored while another is still running, so overlapping requests never
			// stack.
			if (!inBlinkSequence)
				StartCoroutine(DoBlink(duration));
		}

		/// <summary>
		/// Closes and opens the blink blend shape.
		/// </summary>
		/// <param name="duration">The duration of time the eyes should remain closed.</param>
		/// <returns>IEnumerator.</returns>
		private IEnumerator DoBlink(float duration)
		{
			inBlinkSequence = true;
			
			// The close step is a fixed blinkSpeed per step; with openMax 5, closeMax 100 and
			// speed 50 it reaches closed in two steps (55, then 100 by clamping).
			while (currentCloseAmount < closeMax)
			{
                currentCloseAmount += blinkSpeed;
                
                // Clamping keeps the weight in openMax..closeMax, which ends the loop; if closeMax
                // were below openMax the clamp would give openMax and the loop would never finish.
                currentCloseAmount = Mathf.Clamp(currentCloseAmount, openMax, closeMax);
                
                lookAmount.blink = currentCloseAmount;
                if (skinnedMeshRenderer)
                    skinnedMeshRenderer.SetBlendShapeWeight(blinkIndex, currentCloseAmount);
                
                // Each step waits about one frame's length, so the close speed follows frame time.
                yield return new WaitForSeconds(Time.deltaTime);
            }

			// blinked; wait duration
			yield return new WaitForSeconds(duration);
			
			while (currentCloseAmount > openMax)
			{
				currentCloseAmount -= blinkSpeed;
				
				currentCloseAmount = Mathf.Clamp(currentCloseAmount, openMax, closeMax);
				
				lookAmount.blink = currentCloseAmount;
				if (skinnedMeshRenderer)
					skinnedMeshRenderer.SetBlendShapeWeight(blinkIndex, currentCloseAmount);
				
				yield return new WaitForSeconds(Time.deltaTime);
			}
			
			// unblinked
            inBlinkSequence = false;
        }

		/// <summary>
		/// Set the look at tracking target (limited GameObjects) and handle null returns.
		/// </summary>
		/// <param name="obj">The target GameObject.</param>
		private void SetLookTargetTracking(GameObject obj)
		{
			// manage alwaysLook target change
			if (!obj && obj != lookTargetTracking)
				lookTargetTracking = null;
			// A new tracked object is taken only while a lookTarget exists, and clearing
			// lookTarget always drops tracking too.
			if (obj && obj != lookTargetTracking && lookTarget)
				lookTargetTracking = obj;
			if (!lookTarget && lookTargetTracking)
				lookTargetTracking = null;

		}

		/// <summary>
		/// Set the look at target (unlimited GameObjects) and handle null returns.
		/// </summary>
		/// <param name="obj">The target GameObject.</param>
		public void SetLookTarget(GameObject obj)
		{
			// A null argument clears the target; a non-null one replaces it only if it differs.
			if (!obj && lookTarget)
				lookTarget = null;
			
			if (obj && obj != lookTarget)
				lookTarget = obj;

		}

		// special
		/// <summary>
		/// Special affinity setter for Target Context Module for targets who are receiving.
		/// </summary>
		/// <param name="status">The setting.</param>
		public void SetTargetAffinity(bool status)
		{
			targetAffinity = status;
		}

		/// <summary>
		/// Sets the affinity percentage.
		/// </summary>
		/// <param name="percent">The affinity percentage (limited to .25, .5, .75 and 1); .5 is 50%.</param>
		public void SetAffinityPercentage(float percent)
		{
			targetAffinityPercentage = Mathf.Clamp(percent, 0f, 1f);
		}

		/// <summary>
		/// Enables or disables use of the random eyes.
		/// </summary>
		/// <param name="status">The setting.</param>
		public void SetRandomEyes(bool status)
		{
			randomEyes = status;
			// Both timers expire at once, so the change takes effect on the next frame.
			blinkTimer = Time.time;
			randomTimer = Time.time;
		}

		/// <summary>
		/// Enable or disable random blinking.
		/// </summary>
		/// <param name="status">The setting.</param>
		public void SetBlink(bool status) { randomBlink = status; }

		/// <summary>
		/// Set the duration of the blinks.
		/// </summary>
		/// <param name="duration">The amount of time the eyes will remain closed; 0.05f will be 
		/// read as 50 milliseconds.</param>
		public void SetBlinkDuration(float duration) { blinkDuration = duration; }

		/// <summary>
		/// Set the blink speed (how fast the eyes close).
		/// </summary>
		/// <param name="speed">The speed between open and closed eyes; numbers below 100 will cause a 
		/// slower close (eyes stutter when closing). Higher is better. 100 is the max.</param>
		public void SetBlinkSpeed(float speed) { blinkSpeed = speed; }

		/// <summary>
		/// Set the maximum value the eyelids will reach before they stop opening. Special use.
		/// </summary>
		/// <param name="max">The max value; typically 5-15 (100 is a closed-eye stare).</param>
		public void SetOpenMax(float max) { openMax = max; }

		/// <summary>
		/// Sets the value the eyelids will reach when they blink. Special use.
		/// </summary>
		/// <param name="max">The max value; 100 is the standard setting for closed blink.</param>
		public void SetCloseMax(float max) { closeMax = max; }

		/// <summary>
		/// Sets whether or not custom shapes should be randomized.
		/// </summary>
		/// <param name="status">If true, custom shapes will be randomized.</param>
		public void SetCustomShapeRandom(bool status)
		{
			randomCustomShapes = status;
			customShapeTimer = Time.time;
		}

		/// <summary>
		/// Sets the custom shape override by using a shape name.
		/// </summary>
		/// <param name="shapeName">Name of the shape.</param>
		/// <param name="overrideOn">If true, override the blend shape.</param>
		public void SetCustomShapeOverride(string shapeName, bool overrideOn)
		{
			for (int i = 0; i < customShapes.Length; i++)
				if (customShapes[i].shapeName == shapeName)
					customShapes[i].overrideOn = overrideOn;

		}

		/// <summary>
		/// Sets the custom shape override by using a shape index.
		/// </summary>
		/// <param name="shapeIndex">Index of the shape.</param>
		/// <param name="overrideOn">If true, override the blend shape.</param>
		public void SetCustomShapeOverride(int shapeIndex, bool overrideOn)
		{
			for (int i = 0; i < customShapes.Length; i++)
				if (customShapes[i].shapeIndex == shapeIndex)
					customShapes[i].overrideOn = overrideOn;

		}

		/// <summary>
		/// Sets the custom shape blend speed, range of motion and override state (on/off) by 
		/// using a shape name.
		/// </summary>
		/// <param name="shapeName">Name of the shape.</param>
		/// <param name="blendSpeed">The blend speed value; min: 0, max: 100.</param>
		/// <param name="rangeOfMotion">The range of motion value; min: 0, max: 100.</param>
		/// <param name="overrideOn">If true, override the blend shape.</param>
		public void SetCustomShapeOverride(string shapeName, float blendSpeed, float rangeOfMotion, bool overrideOn)
		{
			for (int i = 0; i < customShapes.Length; i++)
			{
				if (customShapes[i].shapeName == shapeName)
				{
					customShapes[i].blendSpeed = blendSpeed;
					customShapes[i].rangeOfMotion = rangeOfMotion;
					customShapes[i].overrideOn = overrideOn;
				}
			}
		}

		/// <summary>
		/// Sets the custom shape blend speed, range of motion and override state (on/off) by
		/// using a shape index.
		/// </summary>
		/// <param name="shapeIndex">Index of the shape.</param>
		/// <param name="blendSpeed">The blend speed value; min: 0, max: 100.</param>
		/// <param name="rangeOfMotion">The range of motion value; min: 0, max: 100.</param>
		/// <param name="overrideOn">If true, override the blend shape.</param>
		public void SetCustomShapeOverride(int shapeIndex, float blendSpeed, float rangeOfMotion, bool overrideOn)
		{
			for (int i = 0; i < customShapes.Length; i++)
			{
				if (customShapes[i].shapeIndex == shapeIndex)
				{
					customShapes[i].blendSpeed = blendSpeed;
					customShapes[i].rangeOfMotion = rangeOfMotion;
					customShapes[i].overrideOn = overrideOn;
				}
			}
		}

		/// <summary>
		/// Turns a custom shape on for a specified duration by using the shape name.
		/// </summary>
		/// <param name="shapeName">Name of the shape.</param>
		/// <param name="duration">The duration of time RandomEyes3D will hold the custom 
		/// shape on. The duration provided should account for the 'ease-in' and 'ease-out' 
		/// blend amounts set in RandomEyes3D inspector panel. Additionally, long durations will 
		/// override custom shapes selected manually through the inspector panel.</param>
		public void SetCustomShapeOverride(string shapeName, float duration)
		{
			for (int i = 0; i < customShapes.Length; i++)
				if (customShapes[i].shapeName == shapeName)
					StartCoroutine(SetCustomShapeOverrideDuration(shapeName, duration));

		}

		/// <summary>
		/// Turns a custom shape on for a specified duration by using the shape index.
		/// </summary>
		/// <param name="shapeIndex">Index of the shape.</param>
		/// <param name="duration">The duration of time RandomEyes3D will hold the custom 
		/// shape on. The duration provided should account for the 'ease-in' and 'ease-out' 
		/// blend amounts set in RandomEyes3D inspector panel. Additionally, long durations will 
		/// override custom shapes selected manually through the inspector panel.</param>
		public void SetCustomShapeOverride(int shapeIndex, float duration)
		{
			for (int i = 0; i < customShapes.Length; i++)
				if (customShapes[i].shapeIndex == shapeIndex)
					StartCoroutine(SetCustomShapeOverrideDuration(shapeIndex, duration));

		}

		/// <summary>
		/// Turns a custom shape on for a specified duration with a custom blend speed and 
		/// range of motion by using the shape name.
		/// </summary>
		/// <param name="shapeName">Name of the shape.</param>
		/// <param name="blendSpeed">The blend speed value; min: 0, max: 100.</param>
		/// <param name="rangeOfMotion">The range of motion value; min: 0, max: 100.</param>
		/// <param name="duration">The duration of time RandomEyes3D will hold the custom 
		/// shape on. The duration provided should account for the 'ease-in' and 'ease-out' 
		/// blend amounts set in RandomEyes3D inspector panel. Additionally, long durations will 
		/// override custom shapes selected manually through the inspector panel.</param>
		public void SetCustomShapeOverride(string shapeName, float blendSpeed, float rangeOfMotion, float duration)
		{
			for (int i = 0; i < customShapes.Length; i++)
			{
				if (customShapes[i].shapeName == shapeName)
				{
					customShapes[i].blendSpeed = blendSpeed;
					customShapes[i].rangeOfMotion = rangeOfMotion;
                    StartCoroutine(SetCustomShapeOverrideDuration(shapeName, duration));
				}
			}
		}

		/// <summary>
		/// Turns a custom shape on for a specified duration with a custom blend speed and 
		/// range of motion by using the shape index.
		/// </summary>
		/// <param name="shapeIndex">Index of the shape.</param>
		/// <param name="blendSpeed">The blend speed value; min: 0, max: 100.</param>
		/// <param name="rangeOfMotion">The range of motion value; min: 0, max: 100.</param>
		/// <param name="duration">The duration of time RandomEyes3D will hold the custom 
		/// shape on. The duration provided should account for the 'ease-in' and 'ease-out' 
		/// blend amounts set in RandomEyes3D inspector panel. Additionally, long durations will 
		/// override custom shapes selected manually through the inspector panel.</param>
		public void SetCustomShapeOverride(int shapeIndex, float blendSpeed, float rangeOfMotion, float duration)
		{
			for (int i = 0; i < customShapes.Length; i++)
			{
				if (customShapes[i].shapeIndex == shapeIndex)
				{
					customShapes[i].blendSpeed = blendSpeed;
					customShapes[i].rangeOfMotion = rangeOfMotion;
                    StartCoroutine(SetCustomShapeOverrideDuration(shapeIndex, duration));
                }
            }
        }

		/// <summary>
		/// Sets the specified custom shape blend speed.
		/// </summary>
		/// <param name="shapeName">Name of the shape.</param>
		/// <param name="blend">The blend speed; min: 0, max: 100.</param>
		public void SetCustomShapeBlendSpeed(string shapeName, float blend)
		{
			for (int i = 0; i < customShapes.Length; i++)
				if (customShapes[i].shapeName == shapeName)
					customShapes[i].blendSpeed = blend;

		}

		/// <summary>
		/// Sets the specified custom shape blend speed.
		/// </summary>
		/// <param name="shapeIndex">Index of the shape.</param>
		/// <param name="blend">The blend speed; min: 0, max: 100.</param>
		public void SetCustomShapeBlendSpeed(int shapeIndex, float blend)
		{
			for (int i = 0; i < customShapes.Length; i++)
				if (customShapes[i].shapeIndex == shapeIndex)
					customShapes[i].blendSpeed = blend;

		}

		/// <summary>
		/// Sets the specified custom shape range of motion.
		/// </summary>
		/// <param name="shapeName">Name of the shape.</param>
		/// <param name="range">The range of motion value; min: 0, max: 100.</param>
		public void SetCustomShapeRangeOfMotion(string shapeName, float range)
		{
			for (int i = 0; i < customShapes.Length; i++)
				if (customShapes[i].shapeName == shapeName)
					customShapes[i].rangeOfMotion = range;

		}

		/// <summary>
		/// Sets the specified custom shape range of motion.
		/// </summary>
		/// <param name="shapeIndex">Index of the shape.</param>
		/// <param name="range">The range of motion value; min: 0, max: 100.</param>
		public void SetCustomShapeRangeOfMotion(int shapeIndex, float range)
		{
			for (int i = 0; i < customShapes.Length; i++)
				if (customShapes[i].shapeIndex == shapeIndex)
					customShapes[i].rangeOfMotion = range;

		}

		/// <summary>
		/// Selects a specified custom shape. Shape remains on until another custom shape is 
		/// specifically selected using this method or from the inspector panel.
		/// </summary>
		/// <param name="shapeName">Name of the shape.</param>
		public void SetCustomShape(string shapeName)
		{
			for (int i = 0; i < dynamicCustomShapes.Length; i++)
			{
				if (dynamicCustomShapes[i] == shapeName)
					selectedCustomShape = i;

				// A null or empty name selects "None"; a name that is not in the list leaves the
				// selection unchanged.
				if (shapeName == null || shapeName == "")
					if (dynamicCustomShapes[i] == "None")
						selectedCustomShape = i;
			}
		}

		/// <summary>
		/// Selects a specified custom shape. Shape remains on until another custom shape is 
		/// specifically selected using this method or from the inspector panel.
		/// </summary>
		/// <param name="shapeIndex">Index of the shape.</param>
		public void SetCustomShape(int shapeIndex)
		{
			if (skinnedMeshRenderer)
			{
				string shapeName = "";
				// An index of -1 selects "None"; otherwise the name is read from the mesh and
				// matched against the list.
				if (shapeIndex > -1)
					shapeName = skinnedMeshRenderer.sharedMesh.GetBlendShapeName(shapeIndex);

				for (int i = 0; i < dynamicCustomShapes.Length; i++)
				{
					if (dynamicCustomShapes[i] == shapeName)
						selectedCustomShape = i;

					if (shapeIndex == -1 && dynamicCustomShapes[i] == "None")
						selectedCustomShape = i;
				}
			}
		}

		/// <summary>
		/// Turns a custom shape on for a specified duration.
		/// </summary>
		/// <param name="shapeName">Name of the shape.</param>
		/// <param name="duration">The duration of time RandomEyes3D will hold the custom 
		/// shape on. The duration provided should account for the 'ease-in' and 'ease-out' 
		/// blend amounts set in RandomEyes3D inspector panel. Additionally, long durations will 
		/// override custom shapes selected manually through the inspector panel.</param>
		public void SetCustomShape(string shapeName, float duration)
		{
			StartCoroutine(SetCustomShapeDuration(shapeName, duration));
		}

		/// <summary>
		/// Turns a custom shape on for a specified duration.
		/// </summary>
		/// <param name="shapeIndex">Index of the shape.</param>
		/// <param name="duration">The duration of time RandomEyes3D will hold the custom 
		/// shape on. The duration provided should account for the 'ease-in' and 'ease-out' 
		/// blend amounts set in RandomEyes3D inspector panel. Additionally, long durations will 
		/// override custom shapes selected manually through the inspector panel.</param>
		public void SetCustomShape(int shapeIndex, float duration)
		{
			StartCoroutine(SetCustomShapeDuration(shapeIndex, duration));
		}

		/// <summary>
		/// Sets an overrideOn state for all blend shapes contained in the specified group.
		/// </summary>
		/// <param name="groupName">Name of the group to override (name of the profile).</param>
		/// <param name="duration">The duration of time the custom shape should be on.</param>
		public void SetGroup(string groupName, float duration)
		{
			// Every shape in each group with the given name gets its own timed override; shapes
			// not found in customShapes are skipped by the override lookup.
			for (int i = 0; i < groups.Count; i++)
				if (groups[i].name == groupName)
					for (int j = 0; j < groups[i].shapes.Count; j++)
						SetCustomShapeOverride(groups[i].shapes[j].name, groups[i].shapes[j].blendSpeed, groups[i].shapes[j].rangeOfMotion, duration);

		}
		
		/// <summary>
		/// Sets the overrideOn state for all selected custom shapes.
		/// </summary>
		/// <param name="groupName">Name of the group to override (name of the profile).</param>
		/// <param name="status">If true, turn on the wholeShape range of motion; 100.</param>
		public void SetGroup(string groupName, bool status)
		{
			for (int i = 0; i < groups.Count; i++)
				if (groups[i].name == groupName)
					for (int j = 0; j < groups[i].shapes.Count; j++)
						SetCustomShapeOverride(groups[i].shapes[j].name, groups[i].shapes[j].blendSpeed, groups[i].shapes[j].rangeOfMotion, status);

		}

		/// <summary>
		/// Gets the blend shapes from SkinnedMeshRenderer in order to assign them to the 
		/// appropriate look and eye properties.
		/// </summary>
		public void GetBlendShapes()
		{
			if (skinnedMeshRenderer)
			{
				// blendShapes matches the mesh order, so a position here is the same as the blend
				// shape index used by SetBlendShapeWeight.
				blendShapes = new string[skinnedMeshRenderer.sharedMesh.blendShapeCount];
				for (int i = 0; i < blendShapes.Length; i++)
					blendShapes[i] = skinnedMeshRenderer.sharedMesh.GetBlendShapeName(i);
			}
		}

		/// <summary>
		/// Builds the primary eye blend shapes (look up/down, left/right and blink) by polling 
		/// the component for blend shapes and comparing them to common naming conventions.
		/// </summary>
		public void AutoLinkEyes()
		{
			if (skinnedMeshRenderer)
			{
                if (blendShapes == null)
                    GetBlendShapes();
                if (blendShapes != null && blendShapes.Length == 0)
                    GetBlendShapes();

				for (int i = 0; i < blendShapes.Length; i++)
				{
					// Names shorter than five characters are skipped, including any blink shape
					// with a shorter name. Only an exact "blink", ignoring case, matches the blink
					// test.
					if (blendShapes[i].Length >= 5)
					{
						// Matching is by five-letter prefix, ignoring case; if several names
						// match, the last one wins.
						if (blendShapes[i].ToLower().Substring(0, 5) == "looku")
							lookUpIndex = i;
						if (blendShapes[i].ToLower().Substring(0, 5) == "lookd")
							lookDownIndex = i;
						if (blendShapes[i].ToLower().Substring(0, 5) == "lookl")
							lookLeftIndex = i;
						if (blendShapes[i].ToLower().Substring(0, 5) == "lookr")
							lookRightIndex = i;
						if (blendShapes[i].ToLower() == "blink")
							blinkIndex = i;
					}
				}
			}
		}

		/// <summary>
		/// Automatics the commonly shared profiles used with Salsa3D.
		/// </summary>
		/// <param name="excludeEyeShapes">If true, exclude the eye shapes.</param>
		/// <param name="excludeSalsaShapes">If true, exclude the shapes in excludeSalsaShapes.</param>
        public void AutoLinkCustomShapes(bool excludeEyeShapes, Salsa3D excludeSalsaShapes)
        {
            SetCustomShapeExcludeEyes(excludeEyeShapes);
            SetCustomShapeExcludeMouth(excludeSalsaShapes);
            
            var mshLst = new List<int>();

            // builds a list of all shapes available
            if (this.excludeEyeShapes || salsa3D)
            {
                if (skinnedMeshRenderer)
                    for (int i = 0; i < skinnedMeshRenderer.sharedMesh.blendShapeCount; i++)
                        mshLst.Add(i);

                // remove eye shapes
                if (this.excludeEyeShapes && skinnedMeshRenderer && lookUpIndex != lookDownIndex && lookUpIndex != lookLeftIndex && lookUpIndex != lookRightIndex && lookUpIndex != blinkIndex)
                {
                    // Eye shapes are removed only when lookUp differs from the other four indices,
                    // which guards against indices left at their default 0.
                    for (int i = mshLst.Count - 1; i >= 0; i--)
                    {
                        if (i == lookUpIndex)
                            mshLst.RemoveAt(mshLst[i]);
                        if (i == lookDownIndex)
                            mshLst.RemoveAt(mshLst[i]);
                        if (i == lookLeftIndex)
                            mshLst.RemoveAt(mshLst[i]);
                        if (i == lookRightIndex)
                            mshLst.RemoveAt(mshLst[i]);
                        if (i == blinkIndex)
                            mshLst.RemoveAt(mshLst[i]);
                    }
                }

                // remove salsa shapes if they are including on the same model
                if (salsa3D && salsa3D.skinnedMeshRenderer && skinnedMeshRenderer == salsa3D.skinnedMeshRenderer && salsa3D.saySmallIndex != salsa3D.sayMediumIndex && salsa3D.saySmallIndex != salsa3D.sayLargeIndex)
                {
                    for (int i = mshLst.Count - 1; i >= 0; i--)
                    {
                        if (mshLst[i] == salsa3D.saySmallIndex || mshLst[i] == salsa3D.sayMediumIndex || mshLst[i] == salsa3D.sayLargeIndex)
                            mshLst.RemoveAt(i);
                    }
                }

                // init the customShapes arrays
                customShapeCount = mshLst.Count;
                // customShapes and customShapeCount are set from the same filtered list, so their
                // lengths match.
                customShapes = new RandomEyesCustomShape[customShapeCount];
                for (int i = 0; i < mshLst.Count; i++)
                    for (int j = 0; j < mshLst.Count; j++)
                    {
                        // The outer loop repeats the whole fill, which rebuilds the same entries
                        // each time.
                        customShapes[j] = new RandomEyesCustomShape();
                        customShapes[j].shapeIndex = mshLst[j];
                        if (skinnedMeshRenderer)
                            customShapes[j].shapeName = skinnedMeshRenderer.sharedMesh.GetBlendShapeName(mshLst[j]);
                    }

                // build dynamicCustomShapes
                selectedCustomShape = customShapes.Length;
            }

            // include all (other modules running on same skndMshRndr may override)
            if (skinnedMeshRenderer && !this.excludeEyeShapes && !salsa3D)
            {
                // init the customShapes arrays
                customShapeCount = skinnedMeshRenderer.sharedMesh.blendShapeCount;
                customShapes = new RandomEyesCustomShape[customShapeCount];

                for (int i = 0; i < customShapeCount; i++)
                {
                    customShapes[i] = new RandomEyesCustomShape();
                    customShapes[i].shapeIndex = i;
                    customShapes[i].shapeName = skinnedMeshRenderer.sharedMesh.GetBlendShapeName(i);
                }

                // build dynamicCustomShapes
                selectedCustomShape = customShapes.Length;
            }

            // The "None" entry is appended after the last shape, so the selection starts at None;
            // for example 12 shapes give 13 entries with None at index 12.
            noneShapeIndex = RebuildCurrentCustomShapeList();
            selectedCustomShape = noneShapeIndex;
        }

		/// <summary>
		/// Rebuilds the current custom shape list.
		/// </summary>
		/// <returns>System.Int32.</returns>
		public int RebuildCurrentCustomShapeList()
		{
			int noneShapeIndex = 0;
			// One slot more than the shape count, for the "None" entry. If customShapes is longer
			// than customShapeCount, the extra names are left out.
			dynamicCustomShapes = new string[customShapeCount + 1];

			for (int i = 0; i < dynamicCustomShapes.Length; i++)
			{
				if (customShapes != null)
				{
                    // Null shapes leave a null name in that slot. When customShapes is null the
                    // loop writes "None" to slot 0 and returns 0.
                    if (i < customShapes.Length)
                    {
                        if (customShapes[i] != null)
                        {
                            dynamicCustomShapes[i] = customShapes[i].shapeName;
                        }
                    }
                    else
					{
                        dynamicCustomShapes[i] = "None";
						noneShapeIndex = i;
					}
				}
				else
					dynamicCustomShapes[0] = "None";
			}

			return noneShapeIndex;
		}

		/// <summary>
		/// Creates or finds a eye position gizmo.
		/// </summary>
		public void FindOrCreateEyePositionGizmo()
		{
			// default the eyePosition to the parent's position if something cannot be found
			Vector3 head = this.gameObject.transform.position;
			GameObject headObj = null;
			GameObject leftEyeObj = null;
			GameObject rightEyeObj = null;
			
			if (!eyePosition)
			{
				// check for any existing already created by the addon
				Transform[] children = this.gameObject.GetComponentsInChildren<Transform>();
				foreach (Transform child in children)
				{
					// An existing gizmo child is reused; any further ones are removed immediately
					// so only one stays.
					if (child.GetComponent<RandomEyes3DGizmo>() != null)
					{
						if (!eyePosition)
							eyePosition = child.gameObject;
						else
							DestroyImmediate(child.gameObject);
					}
				}
				
				// if the addon didn't create one, check to see if another could be used
				if (!eyePosition)
				{
					foreach (Transform child in children)
					{
						// The head is the first child whose name contains "head" and that has no
						// SkinnedMeshRenderer.
						if (!headObj)
							if (child.GetComponent<SkinnedMeshRenderer>() == null)
								if (child.name.ToLower().Contains("head"))
									headObj = child.gameObject;
						
						if (child.name.ToLower().Contains("eye") && !child.name.ToLower().Contains("lash"))
						{
							// find left eye position data
							if (!leftEyeObj)
								if (child.GetComponent<SkinnedMeshRenderer>() == null)
									if (child.name.ToLower().Contains("left") || child.name.ToLower().Contains("l"))
										leftEyeObj = child.gameObject;
							// A name ending in "l_eye" overrides the looser "left"/"l" match. Any
							// name holding an "l" passes the loose test, so a later exact match
							// can replace it.
							if (child.GetComponent<SkinnedMeshRenderer>() == null)
								if (child.name.ToLower().EndsWith("l_eye"))
									leftEyeObj = child.gameObject;
							
							// find right eye position data
							if (!rightEyeObj)
								if (child.GetComponent<SkinnedMeshRenderer>() == null)
									if (child.name.ToLower().Contains("right") || child.name.ToLower().Contains("r"))
										if (leftEyeObj && leftEyeObj.GetInstanceID() != child.gameObject.GetInstanceID())
											rightEyeObj = child.gameObject;
							// A name ending in "r_eye" wins here too. The looser right match is
							// taken only once a left eye is found and the object differs from it.
							if (child.GetComponent<SkinnedMeshRenderer>() == null)
								if (child.name.ToLower().EndsWith("r_eye"))
									rightEyeObj = child.gameObject;
						}
					}
					
					// assign the position
					if (leftEyeObj && rightEyeObj)
						head = ((leftEyeObj.transform.position - rightEyeObj.transform.position) * 0.5f) + rightEyeObj.transform.position;
					if (!leftEyeObj && !rightEyeObj && headObj)
						head = headObj.transform.position;
					
					// The new gizmo carries the marker component so later calls find and reuse it
					// instead of making another.
					eyePosition = new GameObject("RandomEyes3D_Eye_Position");
					eyePosition.AddComponent<RandomEyes3DGizmo>();
                    eyePosVerify = eyePosition;
					eyePosition.transform.position = head;
					// The position is set first in world space, then the object is parented, so it
					// keeps the world point it was given.
					eyePosition.transform.parent = this.gameObject.transform;
					if (headObj)
						eyePosition.transform.parent = headObj.transform;
				}
			}
		}
		#endregion
	}
}
