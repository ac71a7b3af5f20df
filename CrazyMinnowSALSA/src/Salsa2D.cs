using UnityEngine;
using System.Collections;

namespace CrazyMinnow.SALSA
{
    /// <summary>
    /// Maps the sampled spectrum average to one of four sprites and reports talking state changes
    /// to receivers.
    /// </summary>
    [AddComponentMenu("Crazy Minnow Studio/SALSA/Salsa2D")]
    public class Salsa2D : MonoBehaviour
    {
        public static Salsa2D instance;
        public SpriteRenderer spriteRenderer;
        public bool getSpriteRenderer;
        public AudioSource audioSrc;
        public AudioClip audioClip;
        public Sprite sayRestSprite;
        public Sprite saySmallSprite;
        public Sprite sayMediumSprite;
        public Sprite sayLargeSprite;
        public int mouthLayer = 3;
        public bool isTalking;
        public bool prevIsTalking;
        public bool broadcast = false;
        public bool expandBroadcast = false;
        public GameObject[] broadcastReceivers;
        public bool propagateToChildren = false;
        public float average;
        public string say;
        public int sayIndex;
        /// <summary>
        /// The triggers are compared in ascending order, so they only give four distinct shapes
        /// while small &lt; medium &lt; large; otherwise some shapes are skipped.
        /// </summary>
        [Range(0.0001f, 0.012f)] public float saySmallTrigger = 0.0005f;
        [Range(0.0001f, 0.012f)] public float sayMediumTrigger = 0.003f;
        [Range(0.0001f, 0.012f)] public float sayLargeTrigger = 0.0055f;
        /// <summary>
        /// Seconds between spectrum samples; LateUpdate rebuilds the wait object whenever this
        /// value changes.
        /// </summary>
        [Range(0.1f, 1.0f)] public float audioUpdateDelay = 0.08f;
        public int broadcastReceiversCount = 1;
        /// <summary>
        /// GetSpectrumData needs a power-of-two buffer length, and the average divides by this same
        /// count.
        /// </summary>
        private int sampleSize = 64;
        private WaitForSeconds updateSampleDelay;
        public float prevAudioUpdateDelay;
        private float[] sample;
        private float currentRestValue = 0f;
        private float currentSmallValue = 0f;
        private float currentMediumValue = 0f;
        private float currentBigValue = 0f;
        private bool writeAverage = false;

        void Reset()
        {
            if (spriteRenderer == null)
                spriteRenderer = FindSpriteRenderer();
            if (audioSrc == null)
                audioSrc = FindAudioSource();

            // Reset runs in the editor when the component is added or reset, so the sorting order
            // is applied before play.
            SetOrderInLayer(mouthLayer);
        }

        void Awake()
        {
            instance = this;
            // Seeding the previous state keeps the first LateUpdate from firing a status change.
            prevIsTalking = isTalking;
            if (audioSrc)
            {
                // Whichever of the source clip or the field is set fills the other, so both refer
                // to the same clip afterwards.
                if (audioSrc.clip == null && audioClip != null)
                    audioSrc.clip = audioClip;
                if (audioSrc.clip != null && audioClip == null)
                    audioClip = audioSrc.clip;

                // Awake may run before the AudioSource starts itself, so playback is started here
                // to have the first samples report talking.
                if (audioSrc.playOnAwake)
                    audioSrc.Play();
            }

            // set the sample size, create wait time and start the coroutine for sample polling
            sample = new float[sampleSize];
            // The WaitForSeconds is cached so the coroutine does not allocate on every cycle.
            updateSampleDelay = new WaitForSeconds(audioUpdateDelay);
            StartCoroutine(UpdateSample());
        }

        /// <summary>
        /// Unity stops coroutines when the component is disabled, so sampling is restarted here; on
        /// the first enable this adds a second loop next to the one from Awake.
        /// </summary>
        void OnEnable()
        {
            SetOrderInLayer(mouthLayer);
            StartCoroutine(UpdateSample());
        }

        /// <summary>
        /// Talking state is compared before it is refreshed from the audio source, so a change is
        /// broadcast one frame after it happens.
        /// </summary>
        void LateUpdate()
        {
            // talking status changed
            if (prevIsTalking != isTalking)
            {
                prevIsTalking = isTalking;
                if (broadcast)
                    TalkStatusChanged();
            }

            // With no audio source isTalking is left untouched and can be set from outside.
            if (audioSrc)
                if (audioSrc.isPlaying)
                    isTalking = true;
                else
                    isTalking = false;

            // followable delay update - if changed, update the value on-the-fly
            if (prevAudioUpdateDelay != audioUpdateDelay)
            {
                // A running yield keeps the old wait object; the new delay applies from the next
                // cycle.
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
            // The clip name is empty when there is no audio source or no clip assigned.
            status.clipName = (audioSrc && audioSrc.clip) ? audioSrc.clip.name : "";
            // Receivers that lack Salsa_OnTalkStatusChanged are ignored because of
            // DontRequireReceiver.
            if (broadcastReceivers.Length > 0)
            {
                if (propagateToChildren)
                {
                    // BroadcastMessage also reaches every child of each receiver, while
                    // SendMessage reaches only the receiver object itself.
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

        /// <summary>
        /// Picks the first band the average falls below, e.g. with the defaults an average of 0.004
        /// is at least 0.003 and under 0.0055, giving "Medium" with index 2.
        /// </summary>
        void UpdateShape()
        {
            // reset the say string
            say = "";

            // assign the appropriate shape based on the sampled audio average
            if (average < saySmallTrigger)
            {
                say = "Rest";
                sayIndex = 0;

                if (spriteRenderer)
                    spriteRenderer.sprite = sayRestSprite;
            }
            else if (average < sayMediumTrigger)
            {
                say = "Small";
                sayIndex = 1;
                if (spriteRenderer)
                    spriteRenderer.sprite = saySmallSprite;
            }
            else if (average < sayLargeTrigger)
            {
                say = "Medium";
                sayIndex = 2;
                if (spriteRenderer)
                    spriteRenderer.sprite = sayMediumSprite;
            }
            else
            {
                say = "Large";
                sayIndex = 3;
                if (spriteRenderer)
                    spriteRenderer.sprite = sayLargeSprite;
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
            // Each pass either fills the buffer from the spectrum or zeroes it, so the sum never
            // carries stale values between passes.
            float sum = 0.0f;   // from the SampleSize buffer of sourced audio data, sum the average

            // Runs for the component's life; the shape is updated after each wait, so it trails
            // the sample by one delay.
            while (true)
            {
                // reset sum each gather
                sum = 0f;

                // if the source audio is to play - gather new audio data
                if (audioSrc)
                {
                    // Zeroing when stopped makes the next average 0, which brings the mouth back
                    // to rest.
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
                    // Writing stays on for one more pass after playback stops, so the zeroed
                    // buffer drops the average to 0 before writes turn off.
                    average = 0f;
                    // Mean of 64 bins, e.g. a sum of 0.32 gives 0.005, which is "Medium" with the
                    // default triggers.
                    average = sum / sampleSize;
                }

                // delay followable by the seconds set in audioUpdateDelay - can come from the inspector
                yield return updateSampleDelay;

                // update the shape to represent the updated average level
                UpdateShape();
            }
        }

        // Clamp the current values - don't go higher than 100 or lower than zero
        void ClampValues()
        {
            // Keeps every stored value between 0 and 100.
            currentRestValue = Mathf.Clamp(currentRestValue, 0f, 100f);
            currentSmallValue = Mathf.Clamp(currentSmallValue, 0f, 100f);
            currentMediumValue = Mathf.Clamp(currentMediumValue, 0f, 100f);
            currentBigValue = Mathf.Clamp(currentBigValue, 0f, 100f);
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
            if (audioSrc) audioSrc.clip = audioClip;
        }

        // give the name of an audioclip loaded from the resource folder
        // loads that clip into the audiosource - for public use
        public void LoadAudioClip(string resourceClipName)
        {
            // did they actually pass a name to grab it from the resource folder?
            if (resourceClipName.Length > 0)
            {
                // The 'as' cast yields null for a missing resource or one that is not an
                // AudioClip, so the source is left unchanged in that case.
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
                // An empty name clears the clip on both this component and the audio source; a
                // null name throws on Length.
                audioClip = null;
                if (audioSrc) audioSrc.clip = null;
            }
        }

        /// <summary>
        /// Returns the assigned renderer, else an existing one, else adds a new component, so the
        /// result is never null.
        /// </summary>
        public SpriteRenderer FindSpriteRenderer()
        {
            SpriteRenderer spRend = spriteRenderer;
            if (spRend == null)
            {
                spRend = GetComponent<SpriteRenderer>();
                if (spRend == null)
                    spRend = gameObject.AddComponent<SpriteRenderer>();
            }
            return spRend;
        }

        /// <summary>
        /// Same lookup order as FindSpriteRenderer: the assigned field, then an existing component,
        /// then a newly added AudioSource.
        /// </summary>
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

        /// <summary>
        /// Stores the order even without a renderer, so it is applied later through Reset or
        /// OnEnable.
        /// </summary>
        public void SetOrderInLayer(int order)
        {
            mouthLayer = order;
            if (spriteRenderer != null)
                spriteRenderer.sortingOrder = mouthLayer;
        }
    }
}
