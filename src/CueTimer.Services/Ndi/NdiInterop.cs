/*
 * P/Invoke bindings to the 64-bit NDI runtime for sending video. The calls use the C calling
 * convention. A sender is created from send_create_t and returns a handle. That handle is passed
 * to send_send_video_v2 and send_get_no_connections, and is released with send_destroy.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace CueTimer.Services.Ndi;

[SuppressUnmanagedCodeSecurity]
internal static class NdiInterop
{
    /// <summary>
    /// Every import binds to this 64-bit library name, so the process must run as 64-bit to load
    /// it.
    /// </summary>
    private const string Lib64 = "Processing.NDI.Lib.x64.dll";

    // ---- Types ------------------------------------------------------------

    internal enum FourCC_type_e : uint
    {
        FourCC_type_BGRA = 0x41524742, // 'B','G','R','A'
    }

    internal enum frame_format_type_e : int
    {
        frame_format_type_progressive = 1,
    }

    // Definition order IS the native struct layout order.
    internal struct send_create_t
    {
        /// <summary>
        /// The name is an IntPtr, so the caller marshals the string into unmanaged memory and frees
        /// it.
        /// </summary>
        public IntPtr p_ndi_name;
        public IntPtr p_groups;      // may be null
        /// <summary>
        /// U1 makes each bool one byte, like a C++ bool, rather than the default four-byte Win32
        /// BOOL.
        /// </summary>
        [MarshalAs(UnmanagedType.U1)] public bool clock_video;
        [MarshalAs(UnmanagedType.U1)] public bool clock_audio;
    }

    internal struct video_frame_v2_t
    {
        /// <summary>
        /// Field order and types must match the native frame struct, or every field after a
        /// mismatch is read at the wrong offset.
        /// </summary>
        public int xres, yres;
        public FourCC_type_e FourCC;
        public int frame_rate_N, frame_rate_D;
        public float picture_aspect_ratio;
        public frame_format_type_e frame_format_type;
        public long timecode;
        /// <summary>
        /// Pixel rows start line_stride_in_bytes apart; for example, 1920 BGRA pixels at four bytes
        /// each give a stride of 7680.
        /// </summary>
        public IntPtr p_data;
        public int line_stride_in_bytes;
        public IntPtr p_metadata;
        public long timestamp;
    }

    internal const long send_timecode_synthesize = long.MaxValue;

    // ---- P/Invoke ----------------------------------------------------------

    [DllImport(Lib64, EntryPoint = "NDIlib_initialize", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern bool initialize();

    [DllImport(Lib64, EntryPoint = "NDIlib_destroy", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    internal static extern void destroy();

    [DllImport(Lib64, EntryPoint = "NDIlib_send_create", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    internal static extern IntPtr send_create(ref send_create_t settings);

    [DllImport(Lib64, EntryPoint = "NDIlib_send_destroy", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    internal static extern void send_destroy(IntPtr instance);

    [DllImport(Lib64, EntryPoint = "NDIlib_send_send_video_v2", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    internal static extern void send_send_video_v2(IntPtr instance, ref video_frame_v2_t frame);

    [DllImport(Lib64, EntryPoint = "NDIlib_send_get_no_connections", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    internal static extern int send_get_no_connections(IntPtr instance, uint timeoutMs);
}
