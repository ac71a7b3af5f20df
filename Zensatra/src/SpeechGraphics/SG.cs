/*
 * Declares managed mirrors of native SpeechGraphics types: audio sample formats and rates, logging
 * levels and callback, animation kinds and the animation-node struct. It also adds a helper that
 * converts a sample-rate enum value into hertz.
 */
using System.Runtime.InteropServices;

namespace SpeechGraphics {

	public abstract class SG {
		public enum SG_AudioSampleType
		{
		    /// <summary>
		    /// Enum members are integers counted from 0 in declaration order and reach native code
		    /// as numbers, so inserting or reordering members changes their meaning there.
		    /// </summary>
		    SG_AUDIO_INT_16,
		    SG_AUDIO_INT_32,
		    SG_AUDIO_FLOAT_32
        }

		public enum SG_AudioSampleRate
		{
		    SG_AUDIO_8_KHZ,
		    SG_AUDIO_12_KHZ,
		    SG_AUDIO_16_KHZ,
		    SG_AUDIO_24_KHZ,
		    SG_AUDIO_32_KHZ,
		    SG_AUDIO_44_1_KHZ,
		    SG_AUDIO_48_KHZ
        }

		public static uint get_audio_sample_rate(SG_AudioSampleRate audio_sample_rate) {

			switch(audio_sample_rate)
			{
				case SG_AudioSampleRate.SG_AUDIO_8_KHZ:  return 8000;
				case SG_AudioSampleRate.SG_AUDIO_12_KHZ: return 12000;
				case SG_AudioSampleRate.SG_AUDIO_16_KHZ: return 16000;
				case SG_AudioSampleRate.SG_AUDIO_24_KHZ: return 24000;
				case SG_AudioSampleRate.SG_AUDIO_32_KHZ: return 32000;
				case SG_AudioSampleRate.SG_AUDIO_44_1_KHZ: return 44100;
				case SG_AudioSampleRate.SG_AUDIO_48_KHZ: return 48000;
				// Values outside the enum, such as one cast from an integer, fall back to 16000.
				default: return 16000;
			}
		}

		//SG_LoggingCallBack 
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void SG_LoggingCallback([MarshalAs(UnmanagedType.LPStr)] string message);

		public enum SG_LoggingLevel
		{
		    SG_LOGLEVEL_NONE,
		    SG_LOGLEVEL_ERROR,
		    SG_LOGLEVEL_DEBUG
        }

		public enum SG_AnimationType
		{
		    SG_NORMAL_ANIMATION,
		    SG_BAKED_ANIMATION
        }

		public enum SG_AnimationNodeType
		{
		    SG_JOINT,
		    SG_BLENDSHAPE,
		    SG_OTHER_ANIMATION_NODE
        }

		public struct SG_AnimationNode
		{
		    /// <summary>
		    /// The name and the channel arrays stay as raw native pointers, so the caller has to
		    /// marshal them to read them.
		    /// </summary>
		    public System.IntPtr name;
		    public SG_AnimationNodeType type;
		    //NUM_JOINT_CHANNEL or NUM_BLENDSHAPE_CHANNELS
		    public uint num_channels;

		    public System.IntPtr channel_names;
		    public System.IntPtr channel_values;
        }
	}
}
