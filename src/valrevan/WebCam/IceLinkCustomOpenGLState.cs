/*
 * Holds one video frame copied out of an IceLink I420 buffer into three direct Java byte buffers,
 * one per plane, in the packed layout that the OpenGL view uploads as textures.
 * SetCustomOpenGLState copies the visible bytes of each Y row and of the first half of the U and V
 * rows, dropping stride padding. It reallocates the buffers when the Y size changes. When
 * clearSurface is set, the next copy overwrites the planes with black, and after that the state
 * stops accepting frames. DoUse marks which of the view's two states the next frame goes into.
 */
using System;
using System.Diagnostics;
using FM.IceLink;

namespace valrevan.WebCam
{
    /// <summary>
    /// state of an image in Opengl format
    /// </summary>
    public class IceLinkCustomOpenGLState
    {
        int _width;
        int _height;
        public int nr; // only for debug
        /// <summary>
        /// Set through the view's ClearActualBuffers and read in SetCustomOpenGLState; it is
        /// volatile so a write from another thread is seen.
        /// </summary>
        public volatile bool clearSurface = false;
        volatile bool clearSuraceDone = false;
        public bool DoUse { get; set; }

        // layout of byte array in format [y * width + x] 
        // https://wiki.videolan.org/YUV/
        public Java.Nio.ByteBuffer yBuffer { get; set; }
        public Java.Nio.ByteBuffer uBuffer { get; set; }
        public Java.Nio.ByteBuffer vBuffer { get; set; }
        int lastYLength = 0;

        public IceLinkCustomOpenGLState(int nr)
        {
            this.nr = nr;
        }

        public int Width
        {
            get { return _width; }
        }

        public int Height
        {
            get { return _height; }
        }

        /// <summary>
        /// copy lasts frame from IceLink in an opengl format
        /// </summary>
        /// <param name="buffer"></param>
        public void SetCustomOpenGLState(VideoBuffer buffer)
        {
            // Once a clear has run, every later frame returns here at once. Nothing in this class
            // resets the flag, so the black planes stay.
            if (clearSuraceDone) return;
            Stopwatch sw = new Stopwatch();
            sw.Start();
            _width = buffer.Width;
            _height = buffer.Height;

            // Sizes come from the strides, so the buffers are at least as large as the packed
            // planes written below. For a 640 by 480 frame with a 640 stride, Y is 307200 bytes.
            int yLength = buffer.Strides[0] * _height;
            int uLength = buffer.Strides[1] * _height;
            int vLength = buffer.Strides[2] * _height;
            // Only a change in the Y size reallocates all three planes; otherwise the same direct
            // buffers are reused and overwritten in place.
            if (yBuffer == null || yLength != lastYLength)
            {
                lastYLength = yLength;
                yBuffer = Java.Nio.ByteBuffer.AllocateDirect(yLength);
                uBuffer = Java.Nio.ByteBuffer.AllocateDirect(uLength);
                vBuffer = Java.Nio.ByteBuffer.AllocateDirect(vLength);
            }
            long ms1 = sw.ElapsedMilliseconds;
            unsafe
            {

                try
                {
                    var yStride = buffer.Strides[0];
                    var uStride = buffer.Strides[1];
                    var vStride = buffer.Strides[2];

                    var yDataBuffer = buffer.DataBuffers[0];
                    var uDataBuffer = buffer.DataBuffers[1];
                    var vDataBuffer = buffer.DataBuffers[2];

                    long ms2 = sw.ElapsedMilliseconds;
                    int i = 0;
                    byte* yPtr = (byte*)yBuffer.GetDirectBufferAddress();
                    byte* uPtr = (byte*)uBuffer.GetDirectBufferAddress();
                    byte* vPtr = (byte*)vBuffer.GetDirectBufferAddress();
                    fixed (byte* yPtr0_ = yDataBuffer.Data, uPtr0_ = uDataBuffer.Data, vPtr0_ = vDataBuffer.Data)
                    {
                        // Y rows land at y * width with the stride padding dropped. For each y
                        // below height / 2, one chroma row of width / 2 bytes is appended to U and
                        // to V. For 640 by 480, the chroma planes end as 240 rows of 320 bytes,
                        // with i reaching 76800.
                        for (int y = 0; y < _height; y++)
                        {
                            System.Buffer.MemoryCopy(yPtr0_ + yDataBuffer.Index + y * yStride, yPtr + _width * y, _width,_width);
                            if (y < _height / 2)
                            {
                                System.Buffer.MemoryCopy(uPtr0_ + uDataBuffer.Index + y * uStride, uPtr + i, _width / 2, _width / 2);
                                System.Buffer.MemoryCopy(vPtr0_ + vDataBuffer.Index + y * vStride, vPtr + i, _width / 2, _width / 2);
                                i += _width / 2;
                            }
                        }
                        if (clearSurface)
                        {
                            clearSurface = false;
                            clearSuraceDone = true;
                            // Y at 0 with U and V at 128 comes out of the shader, after it
                            // subtracts 0.5, as chroma near zero and so as near black.
                            for (byte* ptr = yPtr; ptr < yPtr + yLength; ptr++)
                            {
                                *ptr = 0;
                            }
                            for (byte* ptr = uPtr; ptr < uPtr + uLength; ptr++)
                            {
                                *ptr = 128;
                            }
                            for (byte* ptr = vPtr; ptr < vPtr + vLength; ptr++)
                            {
                                *ptr = 128;
                            }
                            
                        }
                    }
                    long ms3 = sw.ElapsedMilliseconds;
                    long ms4 = sw.ElapsedMilliseconds;
                    sw.Stop();
                    ServiceFunctions.LogWriteLine("IceLinkCustomOpenGLState ms " + ms1.ToString() + " " + ms2.ToString() + " " + ms3.ToString() + " " + ms4.ToString());
                    ServiceFunctions.LogTxtFileWriteLine("IceLinkCustomOpenGLState ms " + ms1.ToString() + " " + ms2.ToString() + " " + ms3.ToString() + " " + ms4.ToString());
                }
                catch (Exception ex)
                {
                    FM.IceLink.Log.Error("Unable to load OpenGL buffers.", ex);
                    // The error is logged and then rethrown, so the caller still sees it.
                    throw;
                }
            }
        }
    }
}
