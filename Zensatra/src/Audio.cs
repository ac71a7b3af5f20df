/*
 * Components that shape sound at runtime. They include crossfaders that scale AudioSource volumes
 * from fader values through animation curves, modifiers that drive volume or pitch from speed or
 * object size, trigger volumes that fire named audio events or switch mixer snapshots and reverb
 * sends, and a sequencer that plays an intro, a loop and an outro clip in turn. Components that
 * rescale volume record each source's starting volume in Awake and multiply by it every frame, so
 * the volume set in the Inspector acts as the ceiling. Named events are sent through the
 * AudioEventManager instance only when one exists.
 */
using System.Collections.Generic;
using UnityEngine;
using Zensatra.Audio.Events;
using Zensatra.Managers;
using UnityEngine.Audio;
using UnityEngine.Serialization;

/// <summary>
/// Blends four corner sources: each source's volume is its curve at faderX, times its starting
/// volume, times a weight from faderY.
/// </summary>
public class AudioClips2dCrossFader : MonoBehaviour
{

    [Range(0f, 1f)] public float faderX;
    [Range(0f, 1f)] public float faderY;


    public AudioSource soundX0Y0;
    public AnimationCurve FadeCurveX0Y0;

    public AudioSource soundX1Y0;
    public AnimationCurve FadeCurveX1Y0;

    public AudioSource soundX0Y1;
    public AnimationCurve FadeCurveX0Y1;

    public AudioSource soundX1Y1;
    public AnimationCurve FadeCurveX1Y1;

    /// <summary>
    /// Starting volumes recorded in Awake; each frame's volume is scaled from these rather than
    /// from the current volume, so the fade does not compound.
    /// </summary>
    private float sound1v, sound2v, sound3v, sound4v;

    private void Awake()
    {
        sound1v = soundX0Y0.volume;
        sound2v = soundX1Y0.volume;
        sound3v = soundX0Y1.volume;
        sound4v = soundX1Y1.volume;
    }

    void Update()
    {
        // Only playing sources are updated, so a stopped source keeps its last volume until it
        // plays again.
        if (soundX0Y0.isPlaying)
        {
            // The +1 - 1 cancels out, leaving the X0Y0 curve at faderY as the Y weight; for
            // example, curve 0.5 at faderX, starting volume 0.8 and curve 1 at faderY give 0.4.
            soundX0Y0.volume = FadeCurveX0Y0.Evaluate(faderX) * sound1v * (FadeCurveX0Y0.Evaluate(faderY) + 1 - 1);
        }
        
        if (soundX1Y0.isPlaying)
        {
            soundX1Y0.volume = FadeCurveX1Y0.Evaluate(faderX) * sound2v * (FadeCurveX0Y0.Evaluate(faderY) + 1 - 1);
        } 
        
        if (soundX0Y1.isPlaying)
        {
            // The top row uses faderY itself as a linear weight, so at faderY 0 these sources are
            // silent whatever faderX is.
            soundX0Y1.volume = FadeCurveX0Y1.Evaluate(faderX) * sound3v * faderY;
        } 
        
        if (soundX1Y1.isPlaying)
        {
            soundX1Y1.volume = FadeCurveX1Y1.Evaluate(faderX) * sound4v * faderY;
        }
        

    }
}
/// <summary>
/// One-dimensional version: all three sources are rescaled every frame from a single fader, whether
/// they are playing or not.
/// </summary>
public class AudioClipsCrossFader : MonoBehaviour
{

    [Range(0f, 1f)] public float fader;

    public AudioSource sound1;
    public AnimationCurve FadeCurve1;

    public AudioSource sound2;
    public AnimationCurve FadeCurve2;

    public AudioSource sound3;
    public AnimationCurve FadeCurve3;

    private float sound1v, sound2v, sound3v;

    private void Awake()
    {
        sound1v = sound1.volume;
        sound2v = sound2.volume;
        sound3v = sound3.volume;
    }

    void Update()
    {
        sound1.volume = FadeCurve1.Evaluate(fader) * sound1v;
        sound2.volume = FadeCurve2.Evaluate(fader) * sound2v;
        sound3.volume = FadeCurve3.Evaluate(fader) * sound3v;
    }
}

public class AudioSourceStateCheck : MonoBehaviour
{

    public bool isAudioPlaying;

    void Start()
    {

    }

    /// <summary>
    /// Looks up the AudioSource on every physics step and copies its isPlaying into the public
    /// flag.
    /// </summary>
    private void FixedUpdate()
    {
        if (GetComponent<AudioSource>().isPlaying)
        {
            isAudioPlaying = true;
            return;
        }
        isAudioPlaying = false;
    }
}
/// <summary>
/// Fires one named audio event when a listener enters the trigger and another when it leaves,
/// attached to audioParent.
/// </summary>
public class AudioTriggerArea : MonoBehaviour
{

    public string AudioEventEnter;

    public string AudioEventExit;

    public GameObject audioParent;

    private void Awake()
    {
        // Falls back to this object when no parent is assigned, so the events always have a
        // target.
        if (!audioParent) audioParent = gameObject;
    }

    private void OnTriggerEnter(Collider other)
    {
        // Only colliders that carry an AudioListener count, so other bodies entering the volume
        // fire nothing.
        if (other.GetComponent<AudioListener>() != null)
        {
            ZensatraManager<AudioEventManager>.Instance?.TriggerAudio(AudioEventEnter, audioParent);
        }
    }

    private void OnTriggerExit(Collider other)
    {
        if (other.GetComponent<AudioListener>() != null)
        {
            ZensatraManager<AudioEventManager>.Instance?.TriggerAudio(AudioEventExit, audioParent);

        }
    }
}

/// <summary>
/// Drives a source's volume or pitch from how fast this object moves, shaped by a curve and
/// smoothed over time.
/// </summary>
public class AudioVelocityModifier : MonoBehaviour
{

    public enum ListType
    {
        Volume, Pitch = 10
    }

    public ListType Type;

    public AnimationCurve Curve;
    public float VelocityScaler = 1.6f;
    [Range(0f, 10f)]  public float Power = 1f;
    public float Lerp = 15.63f;

    private AudioSource Sound;

    private Vector3 lastFramePosition;

    // Private variables
    private float volume;
    private float pitch;

    private void Awake()
    {
        Sound = GetComponent<AudioSource>();
        lastFramePosition = gameObject.transform.position;
    }

    void LateUpdate()
    {

        //volume
        if (Type == ListType.Volume)
        {

            Vector3 currentPosition = gameObject.transform.position;
            // Speed is the distance moved since the last frame divided by deltaTime, then scaled;
            // moving 0.05 in 0.02 s with scaler 1.6 gives 2.5 × 1.6 = 4, and the curve is sampled
            // at 4.
            float amount = (lastFramePosition - currentPosition).magnitude / Time.deltaTime * VelocityScaler;
            amount = Mathf.Pow(Curve.Evaluate(amount), Power);
            // Mathf.Lerp clamps its factor to 1, so at 60 fps a Lerp of 15.63 moves about 26 % of
            // the way toward the target each frame.
            volume = Mathf.Lerp(volume, amount, Time.deltaTime * Lerp);

            if (Sound)
            {
                Sound.volume = volume;
            }

            lastFramePosition = currentPosition;

        }
        //pitch
        if (Type == ListType.Pitch)
        {

            Vector3 currentPosition = gameObject.transform.position;
            float amount = (lastFramePosition - currentPosition).magnitude / Time.deltaTime * VelocityScaler;
            amount = Mathf.Pow(Curve.Evaluate(amount), Power);
            pitch = Mathf.Lerp(pitch, amount, Time.deltaTime * Lerp);

            if (Sound)
            {
                Sound.pitch = pitch;
            }

            lastFramePosition = currentPosition;

        }
    }
}

public class DbToUvol : MonoBehaviour
{
    public float dB;

    void Start()
    {
        // Converts decibels to linear amplitude as 10^(dB/20) and prints it once; -6 dB gives
        // about 0.501.
        print(Mathf.Pow(10f, dB / 20f));
    }
}

/// <summary>
/// Swaps the DearVR source's reverb send set when any collider enters or leaves the trigger, and
/// plays a test clip when E is pressed.
/// </summary>
public class DearVRControl : MonoBehaviour
{
    public DearVR.DearVRSource myDearVRSource;
    public float transitionTime;
    public AudioClip audioForDearVRTest;

    [FormerlySerializedAs("reverbSendListIn")] public DearVR.DearVRSerializedReverb[] ReverbSendListIn;
    [FormerlySerializedAs("reverbSendListOut")] public DearVR.DearVRSerializedReverb[] ReverbSendListOut;

    void Start()
    {
        // Replaces any source assigned in the Inspector with the DearVRSource on this object.
        myDearVRSource = GetComponent<DearVR.DearVRSource>();
    }

    void Update()
    {
        if (audioForDearVRTest != null)
        {
            if (Input.GetKeyDown(KeyCode.E))
            {
                myDearVRSource.DearVRPlayOneShot(audioForDearVRTest);
            }
        }
    }

    void OnTriggerEnter(Collider other)
    {
        myDearVRSource.SetReverbSends(ReverbSendListIn);
    }

    void OnTriggerExit(Collider other)
    {
        myDearVRSource.SetReverbSends(ReverbSendListOut);
    }
}

/// <summary>
/// Plays Clips[0] once, then loops Clips[1] until stopEvent, then plays Clips[2] once; Clips must
/// hold at least three entries.
/// </summary>
public class IntroLoopOutroClip : MonoBehaviour
{

    public bool loop = true;
    public List<AudioClip> Clips = new List<AudioClip>();
    public bool startEvent;
    public bool stopEvent;
    private AudioSource sound;
    private void Awake()
    {
        sound = GetComponent<AudioSource>();
    }

    [Range(0, 2)] public int i;

    void Update()
    {
        if (stopEvent)
        {
            // A stop only takes effect once the loop clip is playing, which is when i has reached
            // 2.
            if (i == 2)
            {
                sound.Stop();
            }
        }

        if (sound.isPlaying == false)
        {
            if (startEvent)
            {
                if (i < 3)
                {
                    // Trace: startEvent plays Clips[0] and sets i to 1. When it ends, Clips[1]
                    // loops and i becomes 2. stopEvent stops it, Clips[2] plays the next frame,
                    // and i reaches 3, which resets the state.
                    PlayIntroLoopOutro(Clips[i]);
                }
            }
        }




    }

    void PlayIntroLoopOutro(AudioClip clip)
    {
        print("clip");

        sound.loop = false;
        // Only the middle clip loops; the intro and outro end on their own, which lets the
        // isPlaying check advance the sequence.
        if (i == 1)
        {
            sound.loop = true;
        }

        sound.clip = clip;
        sound.Play();
        print("Play" + i);
        i++;
        // The sequence is complete after the outro starts, so both flags clear and it can be
        // started again from the intro.
        if (i == 3)
        {
            startEvent = false;
            stopEvent = false;
            i = 0;
        }
    }
}

public class RoomOcclusionArea : MonoBehaviour
{
    public float transitionTime;
    public AudioMixerSnapshot inSpaceSnap;
    public AudioMixerSnapshot offSpaceSnap;

    void OnTriggerEnter(Collider other)
    {
        // Any collider entering moves the mixer to the inside snapshot over transitionTime
        // seconds; leaving moves it to the outside one.
        inSpaceSnap.TransitionTo(transitionTime);
    }

    void OnTriggerExit(Collider other)
    {
        offSpaceSnap.TransitionTo(transitionTime);
    }
}

public class SetDvrToLoudspeakers : MonoBehaviour
{
    void Start()
    {
    }

    void Update()
    {
        Input.GetKeyDown(KeyCode.R);
    }
}
/// <summary>
/// Lowers pitch as the target object grows, clamped between minPitch and maxPitch.
/// </summary>
public class SizePitchAudioModifier : MonoBehaviour
{
    public float sizescaler = 0.5f;
    public GameObject obj;
    private AudioSource sound;
    public float minPitch;
    public float maxPitch;


    private void Awake()
    {
        sound = GetComponent<AudioSource>();
    }

    void FixedUpdate()
    {
        // Size is the mean of the three world-scale axes.
        var tempsizefactor = (obj.transform.lossyScale.x + obj.transform.lossyScale.y + obj.transform.lossyScale.z) / (3);

        // Pitch is sizescaler/size + sizescaler; with 0.5, scale 1 gives 1.0, scale 2 gives 0.75
        // and scale 0.5 gives 1.5.
        var temppitch = sizescaler / tempsizefactor + sizescaler;

        // A value exactly equal to minPitch or maxPitch matches none of the branches and leaves
        // the pitch unchanged.
        if (temppitch < maxPitch && temppitch > minPitch)
        {
            sound.pitch = temppitch;
        }
        else if (temppitch > maxPitch)
        {
            sound.pitch = maxPitch;
        }
        else if (temppitch < minPitch)
        {
            sound.pitch = minPitch;
        }

    }
}


public class TriggerAudioBySpace : MonoBehaviour
{

    public string AudioEvent;
    public string AudioEvent2;

    public GameObject Target;
    public GameObject Target2;

    void Update()
    {
        if (Input.GetKeyDown(KeyCode.O))
        {
            // The O and P keys fire two events, each on its own target or on this object when none
            // is set.
            ZensatraManager<AudioEventManager>.Instance?.TriggerAudio(AudioEvent, Target ? Target : gameObject);
        }
        if (Input.GetKeyDown(KeyCode.P))
        {
            ZensatraManager<AudioEventManager>.Instance?.TriggerAudio(AudioEvent2,  Target2 ? Target2 : gameObject);
        }


    }
}
/// <summary>
/// Holds fade-in and fade-out settings only; it has no behaviour of its own.
/// </summary>
public class VolumeFade : MonoBehaviour
{

    public bool FadeIn = true;
    public AnimationCurve FadeInCurve;
    public float FadeInTime;

    public bool FadeOut = true;
    public AnimationCurve FadeOutCurve;
    public float FadeOutTime;
}
