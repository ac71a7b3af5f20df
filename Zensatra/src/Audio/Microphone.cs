using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using POpusCodec;
using POpusCodec.Enums;
using Zensatra.Managers;
using UnityEngine;
using UnityEngine.Events;
using System.Collections;
using System.Linq;
using System;
using System.Collections.Generic;
using Debug = UnityEngine.Debug;

namespace Zensatra.Audio
{
    /// <summary>
    /// A single persistent instance that captures the microphone, decides when the user is
    /// speaking, and hands frames to a background thread for resampling, DSP and Opus encoding.
    /// </summary>
    [AllowImplicitInstantiation]
    [InstantiateOnStart]
    [RequireComponent(typeof(AudioSource))]
    public class Microphone : ZensatraManager<Microphone>
    {
        /// <summary>
        /// PlayerPrefs key for the user's chosen input device. When it names a connected device,
        /// SetupMicrophone prefers it over the device passed in.
        /// </summary>
        private const string SELECTED_MIC = "Selected_Microphone";

        private AudioSource audioSource;
        private ResampleBuffer resampler;

        // VOIP frame processing
        private Windower_echo process_window;
        private EchoAudioListener echo_listener;
        private float[] echo_buffer;
        // number of channels each raw frame has in the opus encoder instance
        private int num_echo_channels;

        // separate thread for processing VOIP frames is necessary to not block the main thread when opus encoding starts
        private Task processTask;
        /// <summary>
        /// Raised once per queued raw frame so the worker thread wakes. Auto-reset means several
        /// Set calls before the worker wakes count as one, which is why the worker drains the whole
        /// queue each time.
        /// </summary>
        private AutoResetEvent signal;
        private CancellationTokenSource cts;

        private bool recording;

        /// <summary>
        /// When false, speaking frames still drive lipsync but go straight back to the pool instead
        /// of being encoded.
        /// </summary>
        private bool processFrames;

        // mic frames are not of interest outside of this manager and are therefore not made public

        private int lastMicBufferEndPosition; // this is the frame-aligned position at which the most recent mic frame was read.
        /// <summary>
        /// Read only on the worker thread. Both positions are reset to 0 whenever the device is set
        /// up again.
        /// </summary>
        private int lastResampleBufferPosition; // this is the frame-aligned position at which the most recent resampled frame was read.
        // frame sizes are configured when changing the input microphone and recreating the opus encoder
        private int resampleFrameSize; // this is the number of samples a normalized VOIP frame consists of.
        /// <summary>
        /// Example: 48000 Hz * 0.05 s = 2400 samples per mic frame.
        /// </summary>
        private int micFrameSize; // this is the number of samples a frame of the microphone length covers.
        /// <summary>
        /// Samples in Unity's looping mic clip, e.g. 48000 * 1 s. Mic read positions wrap modulo
        /// this value.
        /// </summary>
        private int micBufferSize; // this reflects the maximum steady-state of the microphone input's buffer.
        private int resampleBufferSize; // this reflects  the maximum steady-state of the normalized VOIP buffer.
        // timer value for setting Speaking flag to false
        private float speakingCutoffTimer;

        private float[] resampleFrameData;
        /// <summary>
        /// Only the starting fill. Frames of the wrong length are replaced rather than reused, so
        /// the pool survives a frame-size change.
        /// </summary>
        private readonly int rawFramePoolInitialSize = 5; // must be larger than 1
        private ConcurrentBag<float[]> rawFramePool; // not used while isProcessRunning is true
        private readonly ConcurrentQueue<float[]> rawFrames = new ConcurrentQueue<float[]>();
        private readonly Channels opusChannels = Channels.Mono;
        private readonly ConcurrentQueue<byte[]> encodedFrames = new ConcurrentQueue<byte[]>();

        // Wait (in seconds) from mic input changing to committing to that decision;
        // lets us receive double-input via OnAudioConfigurationChanged,
        // or iron out audio routing errors with some retries...
        [Tooltip("How long we wait until committing to actually change the audio device.")]
        [SerializeField] private float inputChangeDelay = .2f;
        [Tooltip("How long we wait until retrying to open microphone in case it fails during start")]
        [SerializeField] private float retryDelay = 5f;

        // Can be used to override audio loopback, so we only loopback when selected.
        public bool playbackLocally;
        
        public static event Action<bool> Muted;

        #region Opus Configuration

        // Opus parameters
        public SamplingRate opusSamplingRate;
        public Delay opusEncodingDelay;
        public OpusApplicationType opusApplicationType;

        #endregion
        

        #region Capture Configuration

        /// <summary>
        /// The task is created LongRunning and started at once, so in practice Running means the
        /// worker loop has not yet exited.
        /// </summary>
        private bool isProcessRunning => processTask?.Status == TaskStatus.Running;

        [Tooltip("Wait (in seconds) between the last mic frame which crossed the Speaking amplitude threshold and setting the Speaking flag to false.")]
        public float SpeakingDeactivationDuration = 1f;

        [Range(0, 1)]
        public float SpeakingThreshold = .2f;
        /// <summary>
        /// Static and shared by all instances. Changing it only takes effect at the next
        /// SetupMicrophone, which recomputes micFrameSize.
        /// </summary>
        public static float MicFrameLength = .05f; // in seconds
        public int bufferSizeSeconds = 1;

        public static string CurrentDevice { get; private set; }
        public static string[] AvailableDevices => UnityEngine.Microphone.devices;

        #endregion

        public static int MicSampleRate { get; private set; }

        public static int EncodingSampleRate { get; private set; }
        public static event Action<byte[]> AudioPacketAvailable;
        public static event Action<float[]> LipsyncAudioPacketAvailable;
        public static event Action<string> DeviceChange;

        private static bool isMuted = false;
        /// <summary>
        /// Muted fires only on an actual change, so setting the same value twice raises no event.
        /// </summary>
        public static bool IsMuted
        {
            get => isMuted;
            set
            {
                if (isMuted != value)
                {
                    isMuted = value;
                    Muted?.Invoke(value);
                }
            }
        }

        public static bool Speaking { get; private set; }

        private static bool isSpeechRecognition = false;

        public static event Action<bool> SpeechRecognition;

        public static bool IsSpeechRecognition
        {
            get => isSpeechRecognition;
            set
            {
                if (isSpeechRecognition != value)
                {
                    isSpeechRecognition = value;
                    SpeechRecognition?.Invoke(value);
                }
            }
        }

        public static float Amplitude { get; private set; }

        protected override void Awake()
        {
            base.Awake();
            DontDestroyOnLoad(gameObject);
            audioSource = GetComponent<AudioSource>();
        }

        private void Start()
        {
            // Start with default device:
            // If changing devices becomes available, we can remember some user preference here.
            ChangeInputDevice(AvailableDevices.FirstOrDefault());
            
            AudioSettings.OnAudioConfigurationChanged += OnAudioConfigurationChanged;
        }

        // Calculate average amplitude for a frame.
        private unsafe float CalculateAmplitude(float[] frame)
        {
            float amplitude = 0f;
            fixed (float* ptr = frame)
            {
                float* current = ptr;
                float* endPtr = ptr + micFrameSize;
                while (current < endPtr)
                {
                    amplitude += (*current > 0) ? *current : -*current;
                    current++;
                }
            }


            return amplitude;
        }

        private void Update()
        {
            // While muted, capture is not read at all unless speech recognition needs the audio.
            // The read position does not advance while paused.
            if (audioSource.clip == null || IsMuted && !IsSpeechRecognition)
            {
                Amplitude = 0f;
                return;
            }

            // Start audio track once we get first chunk of data.
            if (!recording && UnityEngine.Microphone.GetPosition(CurrentDevice) > 0)
            {
                recording = true;
                audioSource.Play();
                return;
            }

            // One Update can consume several frames if the game fell behind. Each frame is either
            // queued for the worker or returned to the pool, never both.
            while (MicDataAvailable())
            {
                if (!rawFramePool.TryTake(out float[] frameData) || frameData.Length != micFrameSize)
                {
                    frameData = new float[micFrameSize];
                }
                // read frame garbage
                audioSource.clip.GetData(frameData, lastMicBufferEndPosition);
                // Example: buffer 48000, frame 2400, position 45600 becomes 0. This holds only
                // because 48000 is a multiple of 2400, so frames never straddle the wrap.
                lastMicBufferEndPosition = (lastMicBufferEndPosition + micFrameSize) % micBufferSize;

                float amplitude = CalculateAmplitude(frameData);
                Amplitude = (float.IsNaN(amplitude)) ? 0 : amplitude;

                // Example: 2400 samples * 0.2 means a summed magnitude above 480, i.e. a mean
                // absolute level above 0.2.
                if (Amplitude > micFrameSize * SpeakingThreshold)
                {
                    // Every loud frame restarts the hold timer; quiet frames count it down.
                    speakingCutoffTimer = SpeakingDeactivationDuration;
                    Speaking = true;
                }
                else
                {
                    if (speakingCutoffTimer > 0)
                    {
                        // Time.deltaTime is taken off once per quiet frame read, so several frames
                        // in one Update shorten the hold by several deltas.
                        speakingCutoffTimer -= Time.deltaTime;
                    }
                    else if (speakingCutoffTimer <= 0 && Speaking)
                    {
                        Speaking = false;
                    }
                }

                if (Speaking)
                {
                    if (!IsSpeechRecognition)
                    {
                        LipsyncAudioPacketAvailable?.Invoke(frameData);
                    }

                    if (processFrames)
                    {
                        // From here the frame belongs to the worker thread, which puts it back
                        // into rawFramePool when done. The main thread must not touch it again.
                        rawFrames?.Enqueue(frameData);
                        signal?.Set();
                    }
                    else
                    {
                        rawFramePool.Add(frameData);
                    }
                }
                else
                {
                    rawFramePool.Add(frameData);
                }
            }
        }

        /// <summary>
        /// Encoded packets are produced on the worker thread but published here on the main thread,
        /// so subscribers never run off the main thread.
        /// </summary>
        private void LateUpdate()
        {
            while (encodedFrames.TryDequeue(out byte[] frame))
            {
                if (!IsSpeechRecognition)
                {
                    AudioPacketAvailable?.Invoke(frame);
                }
            }
        }

        private void OnDestroy()
        {
            AudioSettings.OnAudioConfigurationChanged -= OnAudioConfigurationChanged;
            if (isProcessRunning)
            {
                StopProcessTask();
            }
        }

        /// <summary>
        /// Reapplies the current device because an audio reset can invalidate the running
        /// Microphone clip. allowSame forces a full restart even though the name is unchanged.
        /// </summary>
        private void OnAudioConfigurationChanged(bool deviceWasChanged)
        {
            // As Unity could messed with our mic settings, we'll quickly make sure:
            ChangeInputDevice(CurrentDevice, allowSame: true, allowRetry: true);
        }

        private Coroutine inputDeviceChangeRoutine;

        private void SetInputDeviceInternal(string device)
        {
            bool deviceIsAvailable = UnityEngine.Microphone.devices.Any(d => d == device);
            if (!deviceIsAvailable)
            {
                Debug.LogError("Microphone::SetInputDeviceInternal: Trying to set unknown input device " + device);
                return;
            }

            PlayerPrefs.SetString(SELECTED_MIC, device);
            ChangeInputDevice(device);
        }
        /// <summary>
        /// Debounce: a new request cancels a pending one, so only the last request within
        /// inputChangeDelay takes effect.
        /// </summary>
        private void ChangeInputDevice(string device, bool allowSame = false, bool allowRetry = false)
        {
            // If a change is already in effect, restart the wait time:
            if (inputDeviceChangeRoutine != null)
            {
                StopCoroutine(inputDeviceChangeRoutine);
            }

            // If the old routine was stopped, it never cleared inputDeviceChangeRoutine, so this
            // assignment is what keeps the field accurate.
            inputDeviceChangeRoutine = StartCoroutine(SetupMicrophone(device, allowSame, allowRetry));
        }

        private IEnumerator SetupMicrophone(string device, bool allowSame, bool allowRetry)
        {
            yield return new WaitForSeconds(inputChangeDelay);

            // Since we allow multiple consecutive changes anyway, it is safe to call this multiple times.
            string primaryMic = PlayerPrefs.HasKey(SELECTED_MIC) ? PlayerPrefs.GetString(SELECTED_MIC) : null;
            // A saved, still-connected preference wins over the requested device, including the
            // first device Start passes in.
            if (string.IsNullOrEmpty(primaryMic) == false && UnityEngine.Microphone.devices.Any(d => d == primaryMic))
            {
                device = PlayerPrefs.GetString(SELECTED_MIC);
            }

            // An unknown or disconnected name falls back to the first device. If there is none,
            // the value is null and the empty-device branch below handles it.
            device = UnityEngine.Microphone.devices.Any(d => d == device) ? device : UnityEngine.Microphone.devices.FirstOrDefault();

            if (device == CurrentDevice && !allowSame)
            {
                Debug.LogWarning("Microphone::SetupMicrophone: " + device + " already active!");
                inputDeviceChangeRoutine = null;
                yield break; // No actual changes required.
            }
            // The AudioSource is detached from the old clip before the device is ended, so
            // playback doesn't keep reading from a stale clip.
            if (audioSource != null && audioSource.clip != null)
            {
                audioSource.Stop();
                audioSource.clip = null;
            }

            if (string.IsNullOrEmpty(device))
            {
                Debug.LogWarning("Microphone::SetupMicrophone: Empty device name!");
                DeviceChange?.Invoke(device); // Communicate that mic is effectively not selected
                inputDeviceChangeRoutine = null;
                yield break;
            }

            // Need to stop this before ending or changing any microphone state
            if (isProcessRunning)
            {
                // The worker reads resampler, echo_listener and process_window. It must be fully
                // stopped before these fields are replaced below.
                StopProcessTask();
            }
            UnityEngine.Microphone.End(CurrentDevice);
            CurrentDevice = device;
            recording = false;

            // Unity propagates some fixed values here, but they are simply functional for old hardware on desktop.
            // For newer HW the values depend on your OS of choice:
            // Adjusting the advanced audio settings under recording device properties to simply use one sample rate leads to the following conditions:
            // - Microphone's max frequency is 16kHz if Device Caps returns bogus values
            // - Microphone's max frequency is 48kHz if Device Caps returns actual device hardware values
            MicSampleRate = 48000;

            // Device Caps reflect the devices' settings.
            // If the microphone sample rate cannot be changed, and Device Caps returned that the device's actual max is lower than 48kHz, we use that as default, because
            // the Microphone.Start function does not internally resample to a given hardcoded 48kHz, but uses minFreq/maxFreq.
            lastMicBufferEndPosition = 0; // may want to change this for smooth transition on device change
            lastResampleBufferPosition = 0; // may want to change this for smooth transition on device change
            resampler = new ResampleBuffer();

            UnityEngine.Microphone.GetDeviceCaps(CurrentDevice, out int minFreq, out int maxFreq);
            // GetDeviceCaps reports 0/0 when the device accepts any rate, so the 48 kHz default
            // stays.
            if (minFreq == 0 && maxFreq == 0)
            {
                // FallThroughOption falls back to hardcoded rate.
                MicSampleRate = MicSampleRate;
            }
            else if (maxFreq < MicSampleRate)
            {
                MicSampleRate = maxFreq;
            }

            Debug.Log($"Microphone::SetupMicrophone: Microphone {CurrentDevice} supports sample rates from {minFreq} to {maxFreq}, using {MicSampleRate}");

            // Unity fills a looping buffer bufferSizeSeconds long. Reads in Update follow
            // GetPosition around it.
            audioSource.clip = UnityEngine.Microphone.Start(CurrentDevice, true, bufferSizeSeconds, MicSampleRate);
            audioSource.Play();

            // hardware device unavailable
            if (audioSource.clip == null)
            {
                Debug.LogWarning($"Microphone::SetupMicrophone: No microphone device available, retrying {allowRetry}!");

                if (allowRetry)
                {
                    Debug.Log($"Microphone::SetupMicrophone: Retrying to open microphone in {retryDelay}s!");

                    // Only one retry: the retried call passes allowRetry false, so a second
                    // failure ends the attempt.
                    yield return new WaitForSeconds(retryDelay);
                    ChangeInputDevice(AvailableDevices.FirstOrDefault(), allowSame: true, allowRetry: false);
                }
                else
                {
                    inputDeviceChangeRoutine = null;
                }


                yield break;
            }

            // Initialize our internal state
            {
                micBufferSize = MicSampleRate * bufferSizeSeconds;
                // The cast truncates. A rate whose product with MicFrameLength is not whole loses
                // the fraction each frame.
                micFrameSize = (int)(MicSampleRate * MicFrameLength);

                rawFramePool = new ConcurrentBag<float[]>();
                for (int i = 0; i < rawFramePoolInitialSize; i++)
                {
                    rawFramePool.Add(new float[micFrameSize]);
                }

                // Must agree with opusSamplingRate. An unlisted value leaves EncodingSampleRate at
                // its previous value.
                switch (opusSamplingRate)
                {
                    case SamplingRate.Sampling08000: EncodingSampleRate = 8000; break;
                    case SamplingRate.Sampling12000: EncodingSampleRate = 12000; break;
                    case SamplingRate.Sampling16000: EncodingSampleRate = 16000; break;
                    case SamplingRate.Sampling24000: EncodingSampleRate = 24000; break;
                    case SamplingRate.Sampling48000: EncodingSampleRate = 48000; break;
                    default:
                        break;
                }

                OpusEncoder encoder = new OpusEncoder(opusSamplingRate, opusChannels, 128000, opusApplicationType, opusEncodingDelay);
                // The worker starts before resampleFrameData and process_window are assigned
                // below. It only uses them once frames arrive.
                StartProcessTask(encoder);

                resampleBufferSize = bufferSizeSeconds * EncodingSampleRate;
                // One frame is the sample count Opus expects per Encode call. With one channel
                // that is FrameSizePerChannel.
                resampleFrameSize = encoder.FrameSizePerChannel * (int)opusChannels;
                resampleFrameData = new float[resampleFrameSize];
                resampler.Init(MicSampleRate, EncodingSampleRate, micFrameSize, bufferSizeSeconds);

                // Initialize concurrent window stuff for frame processing
                int windowResNorm = encoder.FrameSizePerChannel / 2 * 3;
                int windowResOverlap = encoder.FrameSizePerChannel / 2;
                // Rounds up to the next power of two, e.g. windowResNorm 480 gives 512.
                int fftSize = (int)Mathf.Pow(2, Mathf.Ceil(Mathf.Log(windowResNorm) / Mathf.Log(2)));

                // DSP params
                int HoldTime = 15;
                float LowerThreshold = 7f;
                float UpperThreshold = 2f;
                int MuMax = 10;
                int MuAfterSilence = 5;
                int ResetSpeed = 32;
                float ThresholdBackground = 0.7f;

                process_window = new Windower_echo(resampleFrameSize, windowResNorm, windowResOverlap, fftSize, HoldTime, UpperThreshold,
                    LowerThreshold, MuMax, MuAfterSilence, ResetSpeed, ThresholdBackground);

                echo_listener = FindObjectOfType<EchoAudioListener>();
                // Throws if the scene has no EchoAudioListener, which leaves setup incomplete.
                echo_listener.initialize_and_turn_on(EncodingSampleRate, 2 * resampleFrameSize);
                Debug.Log("Microphone::SetupMicrophone: Initialized Echo Listener.");
                echo_buffer = new float[resampleFrameSize];

                // Initialize DSP features to off per default
                process_window.echo_flag = false;
                process_window.norm_flag = false;
                process_window.noise_gate_flag = false;
            }


            // Repeatedly loop microphone for continous stream.
            audioSource.loop = true;

            // If setting is on, we mute AudioSource to disable  loopback of received audio.
            // Toggling this along with network mute is useful to avoid tools like Voicemeeter (similar to Noise-Torch) from interpreting grey noise as valid audio.
            audioSource.volume = playbackLocally ? audioSource.volume : 0f;

            DeviceChange?.Invoke(CurrentDevice); // inform internal systems to (re-)initialize
            inputDeviceChangeRoutine = null;
        }

        /// <summary>
        /// Initializes and starts the separate thread for VOIP frame processing. Call this method after the signal and cts have been initialized.
        /// </summary>
        /// <param name="encoder">Encoder instance that encodes the pre-processed frames and returns the bytes.</param>
        private void StartProcessTask(OpusEncoder encoder)
        {
            if (isProcessRunning)
            {
                StopProcessTask();
            }

            signal = new AutoResetEvent(false);
            cts = new CancellationTokenSource();
            // encoder, signal and cts are captured per task, so a later StartProcessTask can
            // replace the fields without affecting a worker that is still stopping. The worker
            // disposes its own copies.
            processTask = new Task(() => { ProcessFrames(encoder, signal, cts); }, TaskCreationOptions.LongRunning);
            processTask.Start();
        }

        /// <summary>
        /// Stops VOIP processing thread and waits for it to end.
        /// </summary>
        private void StopProcessTask()
        {
            // Cancel first, then Set. Set wakes a worker blocked in WaitOne, which then sees the
            // cancellation. Wait blocks the main thread until the encoder is disposed.
            cts.Cancel();
            signal.Set();
            processTask.Wait();
        }

        /// <summary>
        /// Main method called from a separate thread when processFrames is true and there are frames queued.
        /// The separate thread is necessary to avoid blocking the main thread with execution of the encoder's Encode function.
        /// </summary>
        private void ProcessFrames(OpusEncoder encoder, AutoResetEvent signal, CancellationTokenSource cts)
        {
            // Unity's Debug API is invoked through the dispatcher so it runs on the main thread.
            Dispatcher.RunOnMainThread(() => Debug.Log("Microphone::ProcessFrames: Start separate thread for VOIP frames."));

            CancellationToken token = cts.Token;
            while (!token.IsCancellationRequested)
            {
                // the following call either blocks the hread or signals that there is one frame worth of data in rawFrames
                if (signal.WaitOne())
                {
                    if (cts.IsCancellationRequested)
                    {
                        break;
                    }
                    // Drains everything queued, because one signal may stand for several frames.
                    while (rawFrames.TryDequeue(out float[] data))
                    {
                        resampler.Resample(data);
                        while (ResampledDataAvailable())
                        {
                            resampler.GetData(ref resampleFrameData, lastResampleBufferPosition);
                            // Example: encoding at 16000 Hz with 320-sample frames, position 15680
                            // wraps to 0.
                            lastResampleBufferPosition = (lastResampleBufferPosition + resampleFrameSize) % resampleBufferSize;
                            // get echo frame from listener
                            echo_listener.copy_resampled_buffer(ref echo_buffer, resampleFrameSize, EncodingSampleRate);
                            process_window.Process_frame(ref resampleFrameData, echo_buffer);
                            encodedFrames.Enqueue(encoder.Encode(resampleFrameData));
                        }

                        // Hands the raw frame back to the main thread for reuse once its samples
                        // are copied into the resampler.
                        rawFramePool.Add(data);
                    }
                }
            }

            Dispatcher.RunOnMainThread(() => Debug.Log("Microphone::ProcessFrames: Stop separate thread for VOIP frames."));

            encoder.Dispose();
            signal.Dispose();
            cts.Dispose();
        }

        private bool MicDataAvailable()
        {
            return DistanceSamples(lastMicBufferEndPosition, UnityEngine.Microphone.GetPosition(CurrentDevice), micBufferSize) >= micFrameSize;
        }

        private bool ResampledDataAvailable()
        {
            return DistanceSamples(lastResampleBufferPosition, resampler.GetPosition(), resampleBufferSize) >= resampleFrameSize;
        }

        /// <summary>
        /// Forward distance on a ring buffer. Example: size 48000, x1 47000, x2 1000 gives 2000.
        /// Equal positions read as 0, so a completely full lap looks empty.
        /// </summary>
        private int DistanceSamples(int x1, int x2, int bufferSize)
        {
            if (x2 < x1)
            {
                return bufferSize - x1 + x2;
            }
            else
            {
                return x2 - x1;
            }
        }

        public static void SetInputDevice(string device)
        {
            if (Instance)
            {
                Instance.SetInputDeviceInternal(device);
            }
        }

        /// <summary>
        /// Throws if no instance exists yet, unlike SetInputDevice, which checks.
        /// </summary>
        public static void SetProcessFramesActive(bool active)
        {
            Instance.processFrames = active;
        }

        public static void ToggleMute()
        {
            IsMuted = !IsMuted;
        }

        /// <summary>
        /// Toggle the DSP features
        /// </summary>
        public static void ToggleDspFeatures(bool normalization, bool noiseGate, bool echoCancellation)
        {
            if (Instance.process_window != null)
            {
                UnityEngine.Debug.Log($"Microphone::ToggleDspFeatures: DSP features set to: normalization {normalization}, noise gate {noiseGate}, echo cancellation {echoCancellation}");
                Instance.process_window.norm_flag = normalization;
                Instance.process_window.noise_gate_flag = noiseGate;
                Instance.process_window.echo_flag = echoCancellation;
            }
            else
            {
                UnityEngine.Debug.LogWarning("Microphone::ToggleDspFeatures: Tried to toggle DSP features before initialization!");
            }          
        }

        /// <summary>
        /// Stores the DSP parameters once the frame processing has been initialized.
        /// </summary>
        public static void SetDspParameters(
            float lowerThreshold,
            float upperThreshold,
            int holdTime,
            int attack,
            int release,
            float energyThreshold,
            float gainOneThreshold,
            float gainTwoThreshold,
            float muMax,
            float muAfterSilence,
            float thresholdBackground,
            float thresholdForeground,
            float thresholdBackgroundDetectionOff,
            float thresholdForegroundDetectionOff,
            float thresholdSilence,
            int resetSpeed,
            int adaptationTimeAfterSilence)
        {
            if (Instance.process_window != null)
            {
                Microphone.LowerThreshold = lowerThreshold;
                Microphone.UpperThreshold = upperThreshold;
                Microphone.HoldTime = holdTime;
                Microphone.Attack = attack;
                Microphone.Release = release;
                Microphone.EnergyThreshold = energyThreshold;
                Microphone.GainOneThreshold = gainOneThreshold;
                Microphone.GainTwoThreshold = gainTwoThreshold;
                Microphone.MuMax = muMax;
                Microphone.MuAfterSilence = muAfterSilence;
                Microphone.ThresholdBackground = thresholdBackground;
                Microphone.ThresholdForeground = thresholdForeground;
                Microphone.ThresholdBackgroundDetectionOff = thresholdBackgroundDetectionOff;
                Microphone.ThresholdForegroundDetectionOff = thresholdForegroundDetectionOff;
                Microphone.ThresholdSilence = thresholdSilence;
                Microphone.ResetSpeed = resetSpeed;
                Microphone.AdaptationTimeAfterSilence = adaptationTimeAfterSilence;
            }
            else
            {
                UnityEngine.Debug.LogWarning("Tried to set DSP parameters before initialization!");
            }
        }

        /// <summary>
        /// Reports false until a device has been set up.
        /// </summary>
        public static bool Normalization { get { return Instance.process_window?.norm_flag ?? false; } }

        public static bool NoiseGate { get { return Instance.process_window?.noise_gate_flag ?? false; } }

        public static bool EchoCancellation { get { return Instance.process_window?.echo_flag ?? false; } }

        public static float LowerThreshold = 2f;
        public static float UpperThreshold = 7f;
        public static int HoldTime = 15;
        public static int Attack = 5;
        public static int Release = 10;
        public static float EnergyThreshold = -26f;
        public static float GainOneThreshold = 10f;
        public static float GainTwoThreshold = 30f;
        public static float MuMax = 1f;
        public static float MuAfterSilence = 1f;
        public static float ThresholdBackground = 0.4f;
        public static float ThresholdForeground = 0.2f;
        public static float ThresholdBackgroundDetectionOff = 0.35f;
        public static float ThresholdForegroundDetectionOff = 0.15f;
        public static float ThresholdSilence = 0.05f;
        public static int ResetSpeed = 4;
        public static int AdaptationTimeAfterSilence = 8;
    }
}
