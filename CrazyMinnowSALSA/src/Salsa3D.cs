using UnityEngine;
using System.Collections;

namespace CrazyMinnow.SALSA
{
    /// <summary>
    /// Blends three mouth blend shapes toward the band chosen by the spectrum average, stepping
    /// once per frame in LateUpdate.
    /// </summary>
    [AddComponentMenu("Crazy Minnow Studio/SALSA/Salsa3D")]
    public class Salsa3D : MonoBehaviour
    {
        /// <summary>
        /// Holds the most recent instance to run Awake; with several talkers only the last one is
        /// kept.
        /// </summary>
        public static Salsa3D instance;  // you should obviously do this better, but this should do for a demo ;-)
        public SkinnedMeshRenderer skinnedMeshRenderer;
        public SkinnedMeshRenderer prevSkinnedMeshRenderer = null;
        public bool getSkndMshRndr; // if we have moved from a 3d object back to a 2d object - broken link?
        public AudioSource audioSrc;
        public AudioClip audioClip;
        public string[] blendShapes;
        public int saySmallIndex;
        public int sayMediumIndex;
        public int sayLargeIndex;
        public bool isTalking;
        public bool prevIsTalking;
        /// <summary>
        /// Blend weights are only written while this is true; LateUpdate keeps it on until all
        /// three weights have decayed to 0.
        /// </summary>
        public bool lockShapes = false;
        public bool broadcast = false;
        public bool expandBroadcast = false;
        public GameObject[] broadcastReceivers;
        public bool propagateToChildren = false;
        public float average;
        public string say;
        public int sayIndex;
        [Range(0.0001f, 0.012f)] public float saySmallTrigger = 0.0005f;
        [Range(0.0001f, 0.012f)] public float sayMediumTrigger = 0.003f;
        [Range(0.0001f, 0.012f)] public float sayLargeTrigger = 0.0055f;
        /// <summary>
        /// The lower bound here is 0.01, while the 2D component's is 0.1.
        /// </summary>
        [Range(0.01f, 1.0f)] public float audioUpdateDelay = 0.08f;
        /// <summary>
        /// Weight added or removed per frame, so the blend rate depends on frame rate; e.g. at 10 a
        /// shape rises from 0 to 100 in 10 frames.
        /// </summary>
        [Range(0f, 100f)] public float blendSpeed = 10f;
        /// <summary>
        /// Ceiling for each shape weight; weights above it are stepped down by blendSpeed each
        /// frame.
        /// </summary>
        [Range(0f, 100f)] public float rangeOfMotion = 100f;
        public int broadcastReceiversCount = 1;
        public SalsaBlendAmounts sayAmount = new SalsaBlendAmounts();
        private int sampleSize = 64;
        private WaitForSeconds updateSampleDelay;
        public float prevAudioUpdateDelay;
        private float[] sample;
        private float saySmallValue = 0f;
        private float sayMediumValue = 0f;
        private float sayLargeValue = 0f;
        private bool writeAverage = false;

        void Reset()
        {
            if (skinnedMeshRenderer == null)
                skinnedMeshRenderer = GetComponent<SkinnedMeshRenderer>();
            if (audioSrc == null)
                audioSrc = FindAudioSource();
        }

        void Awake()
        {
            instance = this;    // ok - you know better than this
            prevIsTalking = isTalking;
            if (audioSrc)
            {
                if (audioSrc.clip == null && audioClip != null)
                    audioSrc.clip = audioClip;
                if (audioSrc.clip != null && audioClip == null)
                    audioClip = audioSrc.clip;

                // Starts playback here so that the first samples report talking.
                if (audioSrc.playOnAwake)
                    audioSrc.Play();
            }

            // set the sample size, create wait time and start the coroutine for sample polling
            sample = new float[sampleSize];
            updateSampleDelay = new WaitForSeconds(audioUpdateDelay);
            StartCoroutine(UpdateSample());
        }

        void OnEnable()
        {
            // Disabling stops coroutines, so sampling restarts on enable; the first enable adds a
            // loop next to the one from Awake.
            StartCoroutine(UpdateSample());
        }

        void LateUpdate()
        {
            // talking status changed
            if (prevIsTalking != isTalking)
            {
                prevIsTalking = isTalking;
                if (broadcast)
                    TalkStatusChanged();
            }

            // calculate the shape blending
            if (average < saySmallTrigger)
            {
                say = "Rest";
                sayIndex = 0;
                saySmallValue = SalsaUtility.LerpRangeOfMotion(saySmallValue, blendSpeed, rangeOfMotion,
                    SalsaUtility.BlendDirection.Decrement);
                sayMediumValue = SalsaUtility.LerpRangeOfMotion(sayMediumValue, blendSpeed, rangeOfMotion,
                    SalsaUtility.BlendDirection.Decrement);
                sayLargeValue = SalsaUtility.LerpRangeOfMotion(sayLargeValue, blendSpeed, rangeOfMotion,
                    SalsaUtility.BlendDirection.Decrement);
            }
            else if (average < sayMediumTrigger)
            {
                say = "Small";
                sayIndex = 1;
                saySmallValue = SalsaUtility.LerpRangeOfMotion(saySmallValue, blendSpeed, rangeOfMotion,
                    SalsaUtility.BlendDirection.Increment);
                sayMediumValue = SalsaUtility.LerpRangeOfMotion(sayMediumValue, blendSpeed, rangeOfMotion,
                    SalsaUtility.BlendDirection.Decrement);
                sayLargeValue = SalsaUtility.LerpRangeOfMotion(sayLargeValue, blendSpeed, rangeOfMotion,
                    SalsaUtility.BlendDirection.Decrement);
            }
            else if (average < sayLargeTrigger)
            {
                say = "Medium";
                sayIndex = 2;
                saySmallValue = SalsaUtility.LerpRangeOfMotion(saySmallValue, blendSpeed, rangeOfMotion,
                    SalsaUtility.BlendDirection.Decrement);
                sayMediumValue = SalsaUtility.LerpRangeOfMotion(sayMediumValue, blendSpeed, rangeOfMotion,
                    SalsaUtility.BlendDirection.Increment);
                sayLargeValue = SalsaUtility.LerpRangeOfMotion(sayLargeValue, blendSpeed, rangeOfMotion,
                    SalsaUtility.BlendDirection.Decrement);
            }
            else
            {
                say = "Large";
                sayIndex = 3;
                saySmallValue = SalsaUtility.LerpRangeOfMotion(saySmallValue, blendSpeed, rangeOfMotion,
                    SalsaUtility.BlendDirection.Decrement);
                sayMediumValue = SalsaUtility.LerpRangeOfMotion(sayMediumValue, blendSpeed, rangeOfMotion,
                    SalsaUtility.BlendDirection.Decrement);
                sayLargeValue = SalsaUtility.LerpRangeOfMotion(sayLargeValue, blendSpeed, rangeOfMotion,
                    SalsaUtility.BlendDirection.Increment);
            }
            // Copied into a serializable object so the current weights are visible and can be read
            // from outside.
            sayAmount.saySmall = saySmallValue;
            sayAmount.sayMedium = sayMediumValue;
            sayAmount.sayLarge = sayLargeValue;

            // update the blendshapes with the new weights per shape
            if (skinnedMeshRenderer && lockShapes)
            {
                // The indexes come from AutoLinkMouth or the inspector and must be valid indices
                // into this mesh's blend shapes.
                skinnedMeshRenderer.SetBlendShapeWeight(saySmallIndex, sayAmount.saySmall);
                skinnedMeshRenderer.SetBlendShapeWeight(sayMediumIndex, sayAmount.sayMedium);
                skinnedMeshRenderer.SetBlendShapeWeight(sayLargeIndex, sayAmount.sayLarge);
            }

            // if we're playing audio - we're talking (you can change this logic for your specific purpose)
            if (audioSrc)
                if (audioSrc.isPlaying)
                    isTalking = true;
                else
                    isTalking = false;

            // lock the shapes if not playing but shapes not all at 0
            if (isTalking) // if playing, always lock - a new clip might have been assigned
                lockShapes = true;
            else
            {
                lockShapes = false;
                // if not playing but the shapes are at a weight greater than 0, lock the shapes to allow blending down to 0
                if (sayAmount.saySmall > 0f || sayAmount.sayMedium > 0f || sayAmount.sayLarge > 0f)
                    lockShapes = true;
            }

            // followable delay update - if changed, update the value on-the-fly
            if (prevAudioUpdateDelay != audioUpdateDelay)
            {
                updateSampleDelay = new WaitForSeconds(audioUpdateDelay);
                prevAudioUpdateDelay = audioUpdateDelay;
            }
        }

        // prepare the status message and broadcast to receiver(s)
        void TalkStatusChanged()
        {
            SalsaStatus status = new SalsaStatus();
            status.instance = this;
            status.talkerName = gameObject.name;
            status.isTalking = isTalking;
            // Needs an audio source with a clip assigned, as the clip name is read without a
            // check.
            status.clipName = audioSrc.clip.name;
            if (broadcastReceivers.Length > 0)
            {
                // Only raises the stored count to match the array; it never lowers it.
                if (broadcastReceivers.Length > broadcastReceiversCount)
                    broadcastReceiversCount = broadcastReceivers.Length;
                if (propagateToChildren)
                {
                    for (int i = 0; i < broadcastReceivers.Length; i++)
                        broadcastReceivers[i].BroadcastMessage("Salsa_OnTalkStatusChanged", 
                            status, SendMessageOptions.DontRequireReceiver);
                }
                else
                {
                    for (int i = 0; i < broadcastReceivers.Length; i++)
                        broadcastReceivers[i].SendMessage("Salsa_OnTalkStatusChanged", 
                            status, SendMessageOptions.DontRequireReceiver);
                }
            }
        }

        //  updates the sample buffer - can change based on the SampleSize
        //  uses linear interpolation to smooth source data like others if you want to play around with the smooth amount
        //  AudioSource.GetSpectrumData([float[] samples], [enum(window type)..Blackman])
        //  original pieces based on found code, ultimately modified and optimized for our purposes
        //  http://answers.unity3d.com/questions/157940/getoutputdata-and-getspectrumdata-they-represent-t.html
        //  samples: array of floats - must be of length 64, 128, 256, ... 512 -- we'll use 64
        //  window: FFT (fast fourier transform) is a fast method performing a discret fourier transform (frequency onset analysis)
        IEnumerator UpdateSample()
        {
            float sum = 0.0f;   // from the SampleSize buffer of sourced audio data, sum the average

            while (true)
            {
                // reset sum each gather
                sum = 0f;

                // if the source audio is to play - gather new audio data
                if (audioSrc)
                {
                    if (audioSrc.isPlaying)
                        audioSrc.GetSpectrumData(sample, 0, FFTWindow.Blackman);
                    else
                        System.Array.Clear(sample, 0, sample.Length);
                }

                // sum the sample buffer input
                for (int i = 0; i < sample.Length; i++)
                    sum += sample[i];

                // turn on the average writes if the audio is playing or
                // the current average is greater than 0f
                if (audioSrc)
                {
                    // turn write off only if audio is not playing and average is already 0
                    if (!audioSrc.isPlaying && average == 0f)
                        writeAverage = false;
                    // turn write on if the audio playing - reguardless of average
                    if (audioSrc.isPlaying)
                        writeAverage = true;
                }
                else writeAverage = false;

                // write the output to the average if average writes are on
                if (writeAverage)
                {
                    average = 0f;
                    average = sum / sampleSize;
                }

                // delay followable by the seconds set in audioUpdateDelay - can come from the inspector
                yield return updateSampleDelay;
            }
        }

        // does a scrape for all SkinedMeshRenderer blendshapes and loads them into the blendShapes array
        // display them in the custom inspector
        public void GetBlendShapes()
        {
            // was a SkinnedMeshRenderer with blendshapes attached/assigned?
            if (skinnedMeshRenderer)
            {
                // scrape the blendshapes from the source
                blendShapes = new string[skinnedMeshRenderer.sharedMesh.blendShapeCount];
                // Reads from sharedMesh, so the names match the mesh asset used by this renderer.
                for (int i = 0; i < blendShapes.Length; i++)
                    blendShapes[i] = skinnedMeshRenderer.sharedMesh.GetBlendShapeName(i);
            }
        }

        // will link the shapes for presets
        public void AutoLinkMouth()
        {
            // we must have some blendshapes to work with
            if (skinnedMeshRenderer)
            {
                // did you remember to GetBlendShapes() first?
                if (blendShapes == null)
                    GetBlendShapes();

                // When several names share a prefix, the last one in the list wins; indexes with
                // no match keep their earlier values.
                for (int i = 0; i < blendShapes.Length; i++)
                {
                    // Names shorter than four characters are skipped because Substring(0, 4) would
                    // throw on them.
                    if (blendShapes[i].Length >= 4)
                    {
                        if (blendShapes[i].ToLower().Substring(0, 4) == "says")
                            saySmallIndex = i;
                        if (blendShapes[i].ToLower().Substring(0, 4) == "saym")
                            sayMediumIndex = i;
                        if (blendShapes[i].ToLower().Substring(0, 4) == "sayl")
                            sayLargeIndex = i;
                    }
                }
            }
        }

        // start the attached audiosource
        public void Play()
        {
            if (audioSrc)
                audioSrc.Play();
        }

        // pause the attached audiosource -- may not work as intended, just use a stop
        public void Pause()
        {
            if (audioSrc)
                audioSrc.Pause();
        }

        // stop the attached audiosource
        public void Stop()
        {
            if (audioSrc)
                audioSrc.Stop();
        }

        // sets the audio clip used - for public use
        public void SetAudioClip(AudioClip audioClip)
        {
            this.audioClip = audioClip;
            if (audioSrc) audioSrc.clip = this.audioClip;
        }

        // give the name of an audioclip loaded from the resource folder
        // loads that clip into the audiosource - for public use
        public void LoadAudioClip(string resourceClipName)
        {
            // did they actually pass a name to grab it from the resource folder?
            if (resourceClipName.Length > 0)
            {
                // The 'as' cast leaves obj null for a missing or non-audio resource, which leaves
                // the clip unchanged.
                Object obj = Resources.Load(resourceClipName) as AudioClip;
                // was a clip returned?
                if (obj != null)
                {
                    AudioClip clip = (AudioClip)obj;
                    // is it a valid clip?
                    if (clip != null)
                        audioClip = clip; // assign the new clip
                    // if we have an audiosource, assign it the loaded clip
                    if (audioSrc) audioSrc.clip = audioClip;
                }
            }
            else  // if no file name was sent, then just clear the audioclip and audiosource
            {
                // An empty name clears both clips; a null name throws on Length.
                audioClip = null;
                if (audioSrc) audioSrc.clip = null;
            }
        }

        public AudioSource FindAudioSource()
        {
            AudioSource audSrc = audioSrc;
            if (audSrc == null) // if one wasn't set in the inspector
            {
                audSrc = GetComponent<AudioSource>(); // check for existing one on gameobject
                if (audSrc == null) // if the is no audiosource on the object, add one
                    audSrc = gameObject.AddComponent<AudioSource>();
            }
            return audSrc;
        }

        // set the shape(s) range of motion
        public void SetRangeOfMotion(float amount)
        {
            // Values outside 0 to 100 are ignored rather than clamped.
            if (amount >= 0f && amount <= 100f)
                rangeOfMotion = amount;
        }

        // set the shape(s) blending speed
        public void SetBlendSpeed(float blendSpeed)
        {
            if (blendSpeed >= 0f && blendSpeed <= 100f)
                this.blendSpeed = blendSpeed;
        }
    }
}
