using System;
using System.Runtime.InteropServices;

namespace valrevan.WebCam
{
    /// <summary>
    /// Bindings to the native libyuvfm library; each call returns 0 on success, and every pointer
    /// must cover stride times rows for its plane.
    /// </summary>
    public class LibYuv
    {
        /// <summary>
        /// NV21 holds a full Y plane then interleaved VU at half height; for 640x480 that is 307200
        /// Y bytes and 153600 VU bytes, while I420 takes U and V planes of 320x240 each.
        /// </summary>
        [DllImport("libyuvfm", ExactSpelling = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int NV21ToI420(IntPtr src_y, int src_stride_y, IntPtr src_vu, int src_stride_vu, IntPtr dst_y, int dst_stride_y, IntPtr dst_u, int dst_stride_u, IntPtr dst_v, int dst_stride_v, int width, int height);
        /// <summary>
        /// ARGB output needs a stride of at least width times 4, which is 2560 bytes for a width of
        /// 640.
        /// </summary>
        [DllImport("libyuvfm", ExactSpelling = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int I420ToARGB(IntPtr src_y, int src_stride_y, IntPtr src_u, int src_stride_u, IntPtr src_v, int src_stride_v, IntPtr dst_argb, int dst_stride_argb, int width, int height);
        /// <summary>
        /// The I420 output planes for U and V take half width and half height, rounded up for odd
        /// sizes.
        /// </summary>
        [DllImport("libyuvfm", ExactSpelling = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int ARGBToI420(IntPtr src_argb, int src_stride_argb, IntPtr dst_y, int dst_stride_y, IntPtr dst_u, int dst_stride_u, IntPtr dst_v, int dst_stride_v, int width, int height);


        // Scale a I420 image.
        [DllImport("libyuvfm", ExactSpelling = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int I420Scale(IntPtr src_y, int src_stride_y,
                                           IntPtr src_u, int src_stride_u,
                                           IntPtr src_v, int src_stride_v,
                                           int src_width, int src_height,
                                           IntPtr dst_y, int dst_stride_y,
                                           IntPtr dst_u, int dst_stride_u,
                                           IntPtr dst_v, int dst_stride_v,
                                           int dst_width, int dst_height,
                                           int filtering);

        // Enum for scaling/rotation mode.
        public enum FilterMode
        {
            // Point filter where upsampling column are built by repeating each column or row as
            // many times as needed and point sampling when downsampling.
            kFilterNone = 0,
            // Bilinear filter where outsize size is not a fraction of input size.
            kFilterLinear = kFilterNone + 1,
            // Bilinear filter.
            kFilterBilinear = kFilterLinear + 1,
            // Box filter where scaling on both axis is a fraction of factor of 1/2, 1/4, etc
            // using an optimized multiplication table.
            kFilterBox = kFilterBilinear + 1,
        }
    }
}
