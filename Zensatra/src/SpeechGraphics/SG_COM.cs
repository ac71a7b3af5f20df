/*
 * Declares P/Invoke bindings, all using the Cdecl convention, for the native SG_Com library, along
 * with the structs, callback delegates and enums those calls exchange. SG_COM_Initialize and
 * SG_COM_Shutdown cover library-wide setup and teardown. SG_COM_CreateEngine and
 * SG_COM_CreatePlayer return opaque handles, which the other per-object calls take as their first
 * argument until the matching Destroy call. Engines take audio and auxiliary input and emit
 * packets through a broadcast callback, while players take received packets and expose animation
 * nodes and timing. Most calls return SG_COM_Error.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace SpeechGraphics {

    public abstract class SG_COM {

        /// <summary>
        /// Every import below names this library, so the native binary must be resolvable under
        /// this name on each target platform.
        /// </summary>
        private const string dllName = "SG_Com";

        /// <summary>
        /// The text comes back as a raw pointer, so callers convert it themselves, for example with
        /// Marshal.PtrToStringAnsi.
        /// </summary>
        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        public extern static System.IntPtr SG_COM_GetExceptionText();

        /// <summary>
        /// The logging callback is marshalled as a native function pointer. The delegate must stay
        /// referenced from managed code for as long as native code may call it, or the garbage
        /// collector can reclaim it.
        /// </summary>
        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        public extern static SG_COM_Error  SG_COM_Initialize(SG.SG_LoggingLevel logging_level, SG.SG_LoggingCallback logging_callback, [MarshalAs(UnmanagedType.LPStr)] string license_data);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        public extern static SG_COM_Error SG_COM_Shutdown();

		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public extern static System.IntPtr SG_COM_GetVersionString();

		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public extern static uint SG_COM_GetVersionNumber();

        //SG_COM_EngineType
		public enum SG_COM_EngineRole
		{
		    /// <summary>
		    /// SG_COM_SetRole and SG_COM_GetRole exchange these members as integers in declaration
		    /// order.
		    /// </summary>
		    SG_COM_ROLE_SPEAK,
		    SG_COM_ROLE_LISTEN
        }

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void SG_COM_EngineBroadcastCallback(System.IntPtr engine_handle, System.IntPtr packet, uint packet_bytes, System.IntPtr custom_engine_data);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void SG_COM_EngineStatusCallback(System.IntPtr engine_handle, SG_COM_Status status, [MarshalAs(UnmanagedType.LPStr)] string message, System.IntPtr custom_engine_data);

		//SG_COM_EngineBuilder
		public struct SG_COM_EngineConfig {
			/// <summary>
			/// This struct is passed to SG_COM_CreateEngine as a pointer, so it must first be
			/// copied to unmanaged memory, for instance with Marshal.StructureToPtr, and the field
			/// order sets the native layout. Its two delegate fields become function pointers and
			/// need the same lifetime care as the logging callback.
			/// </summary>
			public System.IntPtr character_file_in_memory;
			public uint character_file_bytes;
			public SG.SG_AudioSampleType audio_sample_type;
			public SG.SG_AudioSampleRate audio_sample_rate;
			public System.IntPtr local_player;
			
			public SG_COM_EngineBroadcastCallback engine_broadcast_callback;
			public SG_COM_EngineStatusCallback engine_status_callback;

			public float buffer_sec;
			public SG_COM_EngineConfigFlag flag;

			public System.IntPtr custom_engine_data;
		}

		public enum SG_COM_EngineConfigFlag
		{
		    SG_COM_ENGINE_CONFIG_NONE          = 0,
		    /// <summary>
		    /// These are bit flags meant to be combined: ENABLE_IDLE | FIXED_RANDOM_SEED gives 3,
		    /// and NONE is 0.
		    /// </summary>
		    SG_COM_ENGINE_CONFIG_ENABLE_IDLE   = 1 << 0,
		    SG_COM_ENGINE_CONFIG_FIXED_RANDOM_SEED  = 1 << 1,
        }

		//End of SG_COM_EngineBuilder

        //SG_COM_Engine
        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        public extern static SG_COM_Error SG_COM_CreateEngine(System.IntPtr engine_config, out System.IntPtr engine_handle);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        public extern static SG_COM_Error SG_COM_DestroyEngine(System.IntPtr engine_handle);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        public extern static SG_COM_Error SG_COM_InputAudio(System.IntPtr engine_handle, System.IntPtr data, uint data_bytes);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        public extern static SG_COM_Error SG_COM_InputAuxData(System.IntPtr engine_handle, System.IntPtr data, uint data_bytes);

        /// <summary>
        /// The processed and remaining frame counts come back through the two out parameters.
        /// </summary>
        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        public extern static SG_COM_Error SG_COM_ProcessTick(System.IntPtr engine_handle, out int processed_frames, out int remaining_frames);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        public extern static SG_COM_Error SG_COM_Reset(System.IntPtr engine_handle);



        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        public extern static SG_COM_Error SG_COM_SetMood(System.IntPtr engine_handle, [MarshalAs(UnmanagedType.LPStr)] string mood);
            
        /// <summary>
        /// The out string is copied from a caller buffer of buffersize characters; buffersize bounds
        /// what the library writes.
        /// </summary>
        public static SG_COM_Error SG_COM_GetMood(System.IntPtr engine_handle, out string mood, uint buffersize)
        {
            // The capacity is buffersize characters. A value above int.MaxValue becomes negative
            // in the unchecked cast, and the constructor then throws.
            StringBuilder buffer = new StringBuilder((int)buffersize);
            SG_COM_Error error = SG_COM_GetMoodNative(engine_handle, buffer, buffersize);
            // mood is assigned even when the call fails, so check the returned error before using
            // it.
            mood = buffer.ToString();
            return error;
        }

        /// <summary>
        /// Bound under the native entry-point name, so the public wrapper above can keep that name.
        /// </summary>
        [DllImport(dllName, EntryPoint = "SG_COM_GetMood", CallingConvention = CallingConvention.Cdecl)]
        private extern static SG_COM_Error SG_COM_GetMoodNative(System.IntPtr engine_handle, [MarshalAs(UnmanagedType.LPStr)] StringBuilder mood, uint buffersize);

        public static SG_COM_Error SG_COM_GetMoodList(System.IntPtr engine_handle, out string mood_list, uint buffersize)
        {
            // Uses the same caller-sized buffer pattern as SG_COM_GetMood, here for the list of
            // moods.
            StringBuilder buffer = new StringBuilder((int)buffersize);
            SG_COM_Error error = SG_COM_GetMoodListNative(engine_handle, buffer, buffersize);
            mood_list = buffer.ToString();
            return error;
        }

        [DllImport(dllName, EntryPoint = "SG_COM_GetMoodList", CallingConvention = CallingConvention.Cdecl)]
        private extern static SG_COM_Error SG_COM_GetMoodListNative(System.IntPtr engine_handle, [MarshalAs(UnmanagedType.LPStr)] StringBuilder mood_list, uint buffersize);


		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public extern static SG_COM_Error SG_COM_SetRole(System.IntPtr engine_handle, SG_COM_EngineRole role);

		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public extern static SG_COM_Error SG_COM_GetRole(System.IntPtr engine_handle, out SG_COM_EngineRole role);

		public enum SG_COM_EngineControl
		{
		    /// <summary>
		    /// One control is chosen per call to SG_COM_GetEngineControl or
		    /// SG_COM_SetEngineControl, and each holds a single float.
		    /// </summary>
		    SG_COM_CTRL_SCALE,
		    SG_COM_CTRL_SPEED,
		    SG_COM_CTRL_EXPRESSION_FREQ
        }
        
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public extern static SG_COM_Error SG_COM_GetEngineControl(System.IntPtr engine_handle, SG_COM_EngineControl engine_control, out float value);
		
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public extern static SG_COM_Error SG_COM_SetEngineControl(System.IntPtr engine_handle, SG_COM_EngineControl engine_control, float value);
		//End of SG_COM_Engine

        //SG_COM_Player
		//SG_COM_PlayerBuilder
		public struct SG_COM_PlayerConfig {
			/// <summary>
			/// Like the engine config, this struct reaches SG_COM_CreatePlayer only as a pointer to
			/// an unmanaged copy, with field order setting the layout.
			/// </summary>
			public System.IntPtr character_file_in_memory;
			public uint character_file_bytes;
			public SG.SG_AnimationType animation_type;
			public float buffer_sec;
		}
		//End of SG_COM_PlayerBuilder

		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        public extern static SG_COM_Error SG_COM_CreatePlayer(System.IntPtr player_config, out System.IntPtr player_handle);

		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        public extern static SG_COM_Error SG_COM_DestroyPlayer(System.IntPtr player_handle);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        public extern static SG_COM_Error SG_COM_ReceivePacket(System.IntPtr player_handle, System.IntPtr packet, uint packet_bytes);

		/// <summary>
		/// The nodes come back as a raw pointer plus a count, so reading them means marshalling
		/// num_animation_nodes entries from that address.
		/// </summary>
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public extern static SG_COM_Error SG_COM_GetAnimationNodes(System.IntPtr player_handle, out System.IntPtr animation_nodes, out uint num_animation_nodes);

		/// <summary>
		/// Times are in milliseconds, and the time the player reached is returned through
		/// current_time_ms.
		/// </summary>
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        public extern static SG_COM_Error SG_COM_UpdateAnimation(System.IntPtr player_handle, double time_ms, out double current_time_ms);

		/// <summary>
		/// Reports the playable span, in milliseconds, through the two out parameters.
		/// </summary>
		[DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
		public extern static SG_COM_Error SG_COM_GetPlayableRange(System.IntPtr player_handle, out double min_time_ms, out double max_time_ms);
        //End of SG_COM_Player

		//SG_COM_Status
		public enum SG_COM_Status
		{
		    /// <summary>
		    /// These values reach SG_COM_EngineStatusCallback along with a message string.
		    /// </summary>
		    SG_COM_STATUS_LICENSE_LOST,
		    SG_COM_STATUS_MOOD_CHANGED
        }
		//End of SG_COM_Status

        //SG_COM_Error
        public enum SG_COM_Error
        {
            /// <summary>
            /// Native results are matched to these members by position, with SG_COM_ERROR_OK at 0,
            /// so the members must stay in this order.
            /// </summary>
            SG_COM_ERROR_OK,
            SG_COM_ERROR_LOW_MEMORY,
            SG_COM_ERROR_LICENSE_INIT,
            SG_COM_ERROR_INVALID_LICENSE,
            SG_COM_ERROR_NO_LICENSE_AVAILABLE,
            SG_COM_ERROR_INVALID_HANDLE,
            SG_COM_ERROR_INVALID_PACKET,
            SG_COM_ERROR_INVALID_PARAM,
            SG_COM_ERROR_TICK_IN_PROGRESS,
            SG_COM_ERROR_OUT_OF_ORDER_PACKET_DISCARDED,
            SG_COM_ERROR_INPUT_OVERRUN,
            SG_COM_ERROR_INPUT_UNDERRUN,
            SG_COM_ERROR_EXCEPTION,
            SG_COM_ERROR_NOT_IMPLEMENTED,
            SG_COM_ERROR_UNDEFINED
        }
        //End of SG_COM_Error

    }
}
