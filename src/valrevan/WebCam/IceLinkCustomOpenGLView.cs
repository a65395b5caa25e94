/*
 * Draws I420 video as a textured quad in a GLSurfaceView that is its own renderer, converting YUV
 * to RGB in a fragment shader. Render copies a frame into one of two IceLinkCustomOpenGLState
 * objects, under a lock on their array, and requests a redraw. OnDrawFrame runs on the GL thread
 * and takes the same lock. It uploads the state marked DoUse as three luminance textures, draws,
 * and flips DoUse so the next frame is written into the other state. The RenderRequested flag is
 * set by Render and cleared by OnDrawFrame, and it drops incoming frames while a draw is pending.
 * InitializeBuffers rebuilds the quad geometry when the frame size changes or the surface is
 * resized.
 */
using System.Diagnostics;
using Android.Content;
using Android.Opengl;
using Android.Runtime;
using Javax.Microedition.Khronos.Egl;
using FM.IceLink;
using FM.IceLink.Android;
using Javax.Microedition.Khronos.Opengles;


namespace valrevan.WebCam
{
    public class IceLinkCustomOpenGLView : GLSurfaceView, GLSurfaceView.IRenderer
    {
        /// <summary>
        /// Volatile because Render sets it on the calling thread and OnDrawFrame clears it on the
        /// GL thread.
        /// </summary>
        volatile bool renderRequested;

        private bool RenderRequested
        {
            get { return renderRequested; }
            set { renderRequested = value; }
        }

        /// <summary>
        /// Passes each vertex's clip-space position through unchanged and hands its texture
        /// coordinate to the fragment shader.
        /// </summary>
        static string vertShaderCode =
            "attribute vec4 position;\n" +
            "attribute vec2 texCoord;\n" +
            "\n" +
            "varying vec2 texCoordVarying;\n" +
            "\n" +
            "void main()\n" +
            "{\n" +
            "    gl_Position = position;\n" +
            "    texCoordVarying = texCoord;\n" +
            "}";

        /// <summary>
        /// Samples the single channel of each plane texture and centres U and V around zero by
        /// subtracting 0.5. It then multiplies by a column-major matrix to get RGB, so when U and V
        /// sit at 0.5, Y alone sets the grey level.
        /// </summary>
        static string fragShaderCode =
            "uniform sampler2D SamplerY;\n" +
            "uniform sampler2D SamplerU;\n" +
            "uniform sampler2D SamplerV;\n" +
            "\n" +
            "varying highp vec2 texCoordVarying;\n" +
            "\n" +
            "void main()\n" +
            "{\n" +
            "    mediump vec3 yuv;\n" +
            "    lowp vec3 rgb;\n" +
            "\n" +
            "    yuv.x = texture2D(SamplerY, texCoordVarying).r;\n" +
            "    yuv.y = texture2D(SamplerU, texCoordVarying).r - 0.5;\n" +
            "    yuv.z = texture2D(SamplerV, texCoordVarying).r - 0.5;\n" +
            "\n" +
            "    rgb = mat3(      1,       1,      1,\n" +
            "                     0, -.18732, 1.8556,\n" +
                                 "               1.57481, -.46813,      0) * yuv;\n" +
            "\n" +
            "    gl_FragColor = vec4(rgb, 1);\n" +
            "}";
        /// <summary>
        /// The attribute indices are bound to the shader names in LoadShaders before linking, and
        /// InitializeBuffers uses them as vertex array indices. The uniform indices select entries
        /// in uniforms.
        /// </summary>
        enum ATTRIB { VERTEX = 0, TEXCOORD = 1 };
        enum UNIFORM { Y = 0, U = 1, V = 2 };
        private int yTexture, uTexture, vTexture;
        private int program;
        private bool buffersInitialized;
        /// <summary>
        /// Set in OnDrawFrame when the incoming frame size differs from bufferWidth and
        /// bufferHeight, the size the current geometry was built for.
        /// </summary>
        private bool reconfigureBuffers;
        private int bufferWidth, bufferHeight;
        private int[] uniforms = new int[3];
        private LayoutScale scale;
        /// <summary>
        /// Each holds one buffer name, written by GlGenBuffers and read back with Get(0).
        /// </summary>
        private Java.Nio.IntBuffer texcoordVBO = Java.Nio.IntBuffer.Allocate(1);
        private Java.Nio.IntBuffer positionVBO = Java.Nio.IntBuffer.Allocate(1);
        private Java.Nio.IntBuffer indexVBO = Java.Nio.IntBuffer.Allocate(1);
        /// <summary>
        /// Two frame states used as a double buffer. The first Render creates both, and the array
        /// itself is the lock shared by Render and OnDrawFrame.
        /// </summary>
        private IceLinkCustomOpenGLState[] iceLinkCustomOpenGLState = new IceLinkCustomOpenGLState[2];
        public LayoutScale Scale
        {
            get { return scale; }
        }

        #region Constructors

        public IceLinkCustomOpenGLView(Context context) : this(context, LayoutScale.Contain)
        { }

        public IceLinkCustomOpenGLView(Context context, LayoutScale scale)
            : base(context)
        {
            RenderRequested = false;

            this.scale = scale;
            // OpenGL ES 2 is needed for the shaders. With Rendermode.WhenDirty, OnDrawFrame runs
            // only after RequestRender or a surface event, not continuously.
            SetEGLContextClientVersion(2);
            SetRenderer(this);
            RenderMode = Rendermode.WhenDirty;
        }

        #endregion
        #region Methods

        public void OnSurfaceChanged(IGL10 gl, int width, int height)
        {
            GLES20.GlActiveTexture(GLES20.GlTexture0);
            // Zeroing the cached frame size makes the next OnDrawFrame see a mismatch and rebuild
            // the geometry, since the crop and letterbox ratios depend on the view size.
            GLES20.GlViewport(0, 0, width, height);
            bufferWidth = 0;
            bufferHeight = 0;
        }

        public void OnSurfaceCreated(IGL10 gl, Javax.Microedition.Khronos.Egl.EGLConfig config)
        {
            // Shaders load first, so the program and the sampler uniform locations exist before
            // they are used below.
            LoadShaders();
            int[] textures = new int[3];

            GLES20.GlEnable(GLES20.GlTexture2d);
            GLES20.GlGenTextures(3, textures, 0);
            this.yTexture = textures[0];
            this.uTexture = textures[1];
            this.vTexture = textures[2];

            GLES20.GlUseProgram(this.program);

            // Each sampler reads the texture unit with its own index, matching units 0, 1 and 2,
            // which OnDrawFrame binds to the Y, U and V textures.
            GLES20.GlUniform1i(uniforms[(int)UNIFORM.Y], 0);
            GLES20.GlUniform1i(uniforms[(int)UNIFORM.U], 1);
            GLES20.GlUniform1i(uniforms[(int)UNIFORM.V], 2);
        }

        public void OnDrawFrame(IGL10 gl)
        {
            System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
            sw.Start();
            IceLinkCustomOpenGLState finishedState = null;
            // Render copies into the states under the same lock, so a redraw the system asks for
            // meanwhile neither draws nor swaps a half-written frame.
            lock (iceLinkCustomOpenGLState)
            {
                // Before the first Render there are no states, so nothing is cleared or drawn.
                if (iceLinkCustomOpenGLState[0] == null) return;
                // Render and the flip below keep exactly one state marked DoUse, and these two
                // checks select that state: the one Render last filled.
                if (!iceLinkCustomOpenGLState[0].DoUse) finishedState = iceLinkCustomOpenGLState[1];
                if (!iceLinkCustomOpenGLState[1].DoUse) finishedState = iceLinkCustomOpenGLState[0];
                GLES20.GlClear(GLES20.GlColorBufferBit);

                if (finishedState != null)
                {
                    int width = finishedState.Width;
                    int height = finishedState.Height;
                    var lastYDataBuffer = finishedState.yBuffer;

                    var lastUDataBuffer = finishedState.uBuffer;

                    var lastVDataBuffer = finishedState.vBuffer;
                    // A size change after the first build rebuilds the geometry. The first frame
                    // builds it because buffersInitialized is still false.
                    if (buffersInitialized)
                    {
                        if (this.bufferWidth != width || this.bufferHeight != height)
                        {
                            this.reconfigureBuffers = true;
                        }
                    }

                    if (!buffersInitialized || reconfigureBuffers)
                    {
                        this.InitializeBuffers(width, height);
                        this.reconfigureBuffers = false;
                    }

                    GLES20.GlActiveTexture(GLES20.GlTexture0);
                    // Each plane's texture is bound before its image is uploaded, so the image goes
                    // into that texture.
                    GLES20.GlBindTexture(GLES20.GlTexture2d, yTexture);
                    GLES20.GlTexImage2D(GLES20.GlTexture2d, 0, GLES20.GlLuminance, width, height, 0, GLES20.GlLuminance, GLES20.GlUnsignedByte, lastYDataBuffer);
                    GLES20.GlTexParameteri(GLES20.GlTexture2d, GLES20.GlTextureMagFilter, GLES20.GlLinear);
                    GLES20.GlTexParameteri(GLES20.GlTexture2d, GLES20.GlTextureMinFilter, GLES20.GlLinear);
                    GLES20.GlTexParameterf(GLES20.GlTexture2d, GLES20.GlTextureWrapS, (float)GLES20.GlClampToEdge);
                    GLES20.GlTexParameterf(GLES20.GlTexture2d, GLES20.GlTextureWrapT, (float)GLES20.GlClampToEdge);

                    GLES20.GlActiveTexture(GLES20.GlTexture1);
                    GLES20.GlBindTexture(GLES20.GlTexture2d, uTexture);
                    // Chroma planes are half width and half height, matching the packed layout
                    // IceLinkCustomOpenGLState writes. For 640 by 480 they upload as 320 by 240.
                    GLES20.GlTexImage2D(GLES20.GlTexture2d, 0, GLES20.GlLuminance, width / 2, height / 2, 0, GLES20.GlLuminance, GLES20.GlUnsignedByte, lastUDataBuffer);
                    GLES20.GlTexParameteri(GLES20.GlTexture2d, GLES20.GlTextureMagFilter, GLES20.GlLinear);
                    GLES20.GlTexParameteri(GLES20.GlTexture2d, GLES20.GlTextureMinFilter, GLES20.GlLinear);
                    GLES20.GlTexParameterf(GLES20.GlTexture2d, GLES20.GlTextureWrapS, (float)GLES20.GlClampToEdge);
                    GLES20.GlTexParameterf(GLES20.GlTexture2d, GLES20.GlTextureWrapT, (float)GLES20.GlClampToEdge);

                    GLES20.GlActiveTexture(GLES20.GlTexture2);
                    GLES20.GlBindTexture(GLES20.GlTexture2d, vTexture);
                    GLES20.GlTexImage2D(GLES20.GlTexture2d, 0, GLES20.GlLuminance, width / 2, height / 2, 0, GLES20.GlLuminance, GLES20.GlUnsignedByte, lastVDataBuffer);
                    GLES20.GlTexParameteri(GLES20.GlTexture2d, GLES20.GlTextureMagFilter, GLES20.GlLinear);
                    GLES20.GlTexParameteri(GLES20.GlTexture2d, GLES20.GlTextureMinFilter, GLES20.GlLinear);
                    GLES20.GlTexParameterf(GLES20.GlTexture2d, GLES20.GlTextureWrapS, (float)GLES20.GlClampToEdge);
                    GLES20.GlTexParameterf(GLES20.GlTexture2d, GLES20.GlTextureWrapT, (float)GLES20.GlClampToEdge);

                    // Draws from the element buffer bound in InitializeBuffers, starting at offset
                    // 0 in it.
                    GLES20.GlDrawElements(GLES20.GlTriangleStrip, 6, GLES20.GlUnsignedShort, 0);
                    // Flipping DoUse after drawing makes the next Render write into the state that
                    // was not just drawn.
                    if (iceLinkCustomOpenGLState[0].DoUse)
                    {
                        iceLinkCustomOpenGLState[0].DoUse = false;
                        iceLinkCustomOpenGLState[1].DoUse = true;
                    }
                    else
                    {
                        iceLinkCustomOpenGLState[0].DoUse = true;
                        iceLinkCustomOpenGLState[1].DoUse = false;
                    }
                }
                // Cleared even when nothing was drawn, so Render accepts the next frame.
                this.RenderRequested = false;
            }
            sw.Stop();
            long ms1 = sw.ElapsedMilliseconds;
            ServiceFunctions.LogTxtFileWriteLine("OnDrawFrame ms " + ms1.ToString());
        }

        /// <summary>
        /// Rebuilds the quad for a textureWidth by textureHeight frame at the current view size.
        /// Cover crops the texture coordinates, Contain shrinks the vertex rectangle, and any other
        /// scale stretches the full texture over the full view. It runs from OnDrawFrame and leaves
        /// the new buffers bound and the attribute arrays enabled.
        /// </summary>
        private void InitializeBuffers(int textureWidth, int textureHeight)
        {
            this.DestroyBuffers();
            this.buffersInitialized = true;
            this.bufferWidth = textureWidth;
            this.bufferHeight = textureHeight;

            int width = this.Width;
            int height = this.Height;

            float textureCoordWidth, textureCoordX, textureCoordHeight, textureCoordY;
            if (scale == LayoutScale.Cover)
            {
                // Cover crops the axis along which the texture is relatively longer. For a 1080 by
                // 1920 view and a 640 by 480 frame, the else branch gives a width of 480*1080 /
                // (640*1920) = 0.421875 and an X of 0.2890625, so the centre 42 percent of each
                // row is shown.
                if ((float)height / (float)width < (float)textureHeight / (float)textureWidth)
                {
                    textureCoordWidth = 1;
                    textureCoordX = 0;
                    textureCoordHeight = (float)(textureWidth * height) / (float)(textureHeight * width);
                    textureCoordY = (1 - textureCoordHeight) / 2;
                }
                else
                {
                    textureCoordWidth = (float)(textureHeight * width) / (float)(textureWidth * height);
                    textureCoordX = (1 - textureCoordWidth) / 2;
                    textureCoordHeight = 1;
                    textureCoordY = 0;
                }
            }
            else
            {
                textureCoordWidth = 1;
                textureCoordX = 0;
                textureCoordHeight = 1;
                textureCoordY = 0;
            }

            float maxX, maxY;
            float[] vertexCoordsData;
            Java.Nio.FloatBuffer vertexCoords;
            float[] textureCoordsData;
            Java.Nio.FloatBuffer textureCoords;
            short[] indexData;
            Java.Nio.ShortBuffer indices;
            if (scale == LayoutScale.Contain)
            {
                float screenWidthHeightRatio = (float)width / (float)height;
                float textureWidthHeightRatio = (float)textureWidth / (float)textureHeight;

                // Contain keeps the full texture and narrows the quad instead. The same 1080 by
                // 1920 view with a 640 by 480 frame gives ratios 0.5625 and 1.333, so maxX is 1
                // and maxY is 0.421875, a full-width band. When the view already has the frame's
                // aspect, both come out near 1.
                if (screenWidthHeightRatio > textureWidthHeightRatio)
                {
                    maxY = 1;
                    maxX = textureWidthHeightRatio / screenWidthHeightRatio;
                }
                else
                {
                    maxX = 1;
                    maxY = screenWidthHeightRatio / textureWidthHeightRatio;
                }
            }
            else
            {
                maxX = 1;
                maxY = 1;
            }

            // Corners run top-left, top-right, bottom-left, bottom-right in clip space. The
            // texture coordinate pairs follow the same order, so row 0 of the frame lands at the
            // top.
            vertexCoordsData = new float[]
            {
                -maxX,maxY,maxX, maxY,-maxX,-maxY,maxX,-maxY,
            };
            vertexCoords = Java.Nio.ByteBuffer.AllocateDirect(vertexCoordsData.Length * 4).Order(Java.Nio.ByteOrder.NativeOrder()).AsFloatBuffer();
            vertexCoords.Put(vertexCoordsData).Position(0);

            textureCoordsData = new float[]
            {
                textureCoordX,                         textureCoordY,
                textureCoordX + textureCoordWidth,     textureCoordY,
                textureCoordX,                         textureCoordY + textureCoordHeight,
                textureCoordX + textureCoordWidth,     textureCoordY + textureCoordHeight,
            };
            textureCoords = Java.Nio.ByteBuffer.AllocateDirect(textureCoordsData.Length * 4).Order(Java.Nio.ByteOrder.NativeOrder()).AsFloatBuffer();
            textureCoords.Put(textureCoordsData).Position(0);

            // Six indices over the four corners, drawn as a triangle strip, cover the quad.
            indexData = new short[]
            {
                0, 1, 2, 1, 2, 3
            };
            indices = Java.Nio.ByteBuffer.AllocateDirect(indexData.Length * 2).Order(Java.Nio.ByteOrder.NativeOrder()).AsShortBuffer();
            indices.Put(indexData).Position(0);

            // set up indices

            GLES20.GlGenBuffers(1, indexVBO);
            GLES20.GlBindBuffer(GLES20.GlElementArrayBuffer, indexVBO.Get(0));
            GLES20.GlBufferData(GLES20.GlElementArrayBuffer, indices.Capacity() * 2, indices, GLES20.GlStaticDraw);

            // set up position

            GLES20.GlGenBuffers(1, positionVBO);
            GLES20.GlBindBuffer(GLES20.GlArrayBuffer, positionVBO.Get(0));
            GLES20.GlBufferData(GLES20.GlArrayBuffer, vertexCoords.Capacity() * 4, vertexCoords, GLES20.GlStaticDraw);
            GLES20.GlEnableVertexAttribArray(0);
            // Two floats per vertex with an 8 byte stride from the bound buffer; the shader's vec4
            // position gets 0 and 1 for its remaining components.
            GLES20.GlVertexAttribPointer(0, 2, GLES20.GlFloat, false, 8, 0);

            // set up texcoords

            GLES20.GlGenBuffers(1, texcoordVBO);
            GLES20.GlBindBuffer(GLES20.GlArrayBuffer, texcoordVBO.Get(0));
            GLES20.GlBufferData(GLES20.GlArrayBuffer, textureCoords.Capacity() * 4, textureCoords, GLES20.GlDynamicDraw);
            GLES20.GlEnableVertexAttribArray(1);
            GLES20.GlVertexAttribPointer(1, 2, GLES20.GlFloat, false, 8, 0);

            // set up unpack alignment

            if (textureWidth % 16 == 0)
            {
                // The alignment is chosen so that both the Y rows of width bytes and the chroma
                // rows of width / 2 bytes are multiples of it. A width of 640 gives 8, since 320
                // is also a multiple of 8; a width of 360 gives 4, with 180 a multiple of 4.
                GLES20.GlPixelStorei(GLES20.GlUnpackAlignment, 8);
            }
            else if (textureWidth % 8 == 0)
            {
                GLES20.GlPixelStorei(GLES20.GlUnpackAlignment, 4);
            }
            else if (textureWidth % 4 == 0)
            {
                GLES20.GlPixelStorei(GLES20.GlUnpackAlignment, 2);
            }
            else
            {
                GLES20.GlPixelStorei(GLES20.GlUnpackAlignment, 1);
            }
        }

        /// <summary>
        /// Deletes only when buffers exist, so a call before the first build does nothing.
        /// </summary>
        private void DestroyBuffers()
        {
            if (buffersInitialized)
            {
                GLES20.GlDeleteBuffers(1, texcoordVBO);
                GLES20.GlDeleteBuffers(1, positionVBO);
                GLES20.GlDeleteBuffers(1, indexVBO);
                this.buffersInitialized = false;
            }
        }

        /// <summary>
        /// Builds the shader program and reads the sampler uniform locations. Returns false on any
        /// failure, and if linking fails it deletes the shaders and the program it made.
        /// </summary>
        private bool LoadShaders()
        {
            // Create program.

            program = GLES20.GlCreateProgram();

            // Create and compile vertex shader.

            int vertexShader = CompileShader(GLES20.GlVertexShader, vertShaderCode);
            if (vertexShader == 0)
            {
                Log.Error("Could not compile vertex shader.");
                return false;
            }

            // Create and compile fragment shader.

            int fragmentShader = CompileShader(GLES20.GlFragmentShader, fragShaderCode);
            if (fragmentShader == 0)
            {
                Log.Error("Could not compile fragment shader.");
                return false;
            }

            // Attach shaders.

            GLES20.GlAttachShader(program, vertexShader);
            GLES20.GlAttachShader(program, fragmentShader);

            // Bind attribute locations. This needs to be done prior to linking.

            GLES20.GlBindAttribLocation(program, (int)ATTRIB.VERTEX, "position");
            GLES20.GlBindAttribLocation(program, (int)ATTRIB.TEXCOORD, "texCoord");

            // Link program.

            if (!LinkProgram(program))
            {
                Log.Error("Could not link program.");
                if (vertexShader > 0)
                {
                    GLES20.GlDeleteShader(vertexShader);
                    vertexShader = 0;
                }
                if (fragmentShader > 0)
                {
                    GLES20.GlDeleteShader(fragmentShader);
                    fragmentShader = 0;
                }
                if (program > 0)
                {
                    GLES20.GlDeleteProgram(program);
                    program = 0;
                }
                return false;
            }

            // Get uniform locations.

            uniforms[(int)UNIFORM.Y] = GLES20.GlGetUniformLocation(program, "SamplerY");
            uniforms[(int)UNIFORM.U] = GLES20.GlGetUniformLocation(program, "SamplerU");
            uniforms[(int)UNIFORM.V] = GLES20.GlGetUniformLocation(program, "SamplerV");

            // Release vertex and fragment shaders.

            if (vertexShader > 0)
            {
                // A linked program keeps working after its shaders are detached and deleted, so
                // they are freed here.
                GLES20.GlDetachShader(program, vertexShader);
                GLES20.GlDeleteShader(vertexShader);
            }
            if (fragmentShader > 0)
            {
                GLES20.GlDetachShader(program, fragmentShader);
                GLES20.GlDeleteShader(fragmentShader);
            }

            return true;
        }

        /// <summary>
        /// Returns the shader name, or deletes the shader and returns 0 when compilation fails;
        /// LoadShaders treats 0 as failure.
        /// </summary>
        private int CompileShader(int type, string source)
        {
            int shader = GLES20.GlCreateShader(type);
            GLES20.GlShaderSource(shader, source);
            GLES20.GlCompileShader(shader);

            Java.Nio.IntBuffer compiled = Java.Nio.IntBuffer.Allocate(1);
            GLES20.GlGetShaderiv(shader, GLES20.GlCompileStatus, compiled);

            if (compiled.Get(0) == 0)
            {
                GLES20.GlDeleteShader(shader);
                return 0;
            }

            return shader;
        }

        private bool LinkProgram(int prog)
        {
            GLES20.GlLinkProgram(prog);

            Java.Nio.IntBuffer linked = Java.Nio.IntBuffer.Allocate(1);
            GLES20.GlGetProgramiv(prog, GLES20.GlLinkStatus, linked);

            if (linked.Get(0) == 0)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Each state clears on its next frame and then stays black. Both entries are null before
        /// the first Render, so call this only after IsIceLinkCustomOpenGLStateInitialized returns
        /// true.
        /// </summary>
        public void ClearActualBuffers()
        {
            iceLinkCustomOpenGLState[0].clearSurface = true;
            iceLinkCustomOpenGLState[1].clearSurface = true;
        }
        /// <summary>
        /// True only once both states exist and each has received a frame. With DoUse alternating,
        /// that takes at least two Render calls that are not dropped.
        /// </summary>
        public bool IsIceLinkCustomOpenGLStateInitialized()
        {
            if (iceLinkCustomOpenGLState == null) return false;
            else if (iceLinkCustomOpenGLState[0] == null) return false;
            else if (iceLinkCustomOpenGLState[0].yBuffer == null) return false;
            else if (iceLinkCustomOpenGLState[1] == null) return false;
            else if (iceLinkCustomOpenGLState[1].yBuffer == null) return false;
            return true;
        }
        public void Render(VideoBuffer buffer)
        {
                long now = ServiceFunctions.GetSystemClock();
            // A frame still waiting for OnDrawFrame causes this one to be dropped, so at most one
            // frame waits to be drawn.
            if (RenderRequested)
                {
                    Log.Warn("OpenGL cannot keep up. Dropping Frame." + now.ToString());
                    return;
                }
            RenderRequested = true;
            lock (iceLinkCustomOpenGLState)
            {
                // The first call creates both states with the first marked DoUse, so that state
                // receives this frame.
                if (iceLinkCustomOpenGLState[0] == null)
                {
                    iceLinkCustomOpenGLState[0] = new IceLinkCustomOpenGLState(0);
                    iceLinkCustomOpenGLState[0].DoUse = true;
                    iceLinkCustomOpenGLState[1] = new IceLinkCustomOpenGLState(1);
                }
                // Only the state marked DoUse is written, and that is the state OnDrawFrame draws
                // next.
                if(iceLinkCustomOpenGLState[0].DoUse)
                {
                    iceLinkCustomOpenGLState[0].SetCustomOpenGLState(buffer);
                }
                if(iceLinkCustomOpenGLState[1].DoUse)
                {
                    iceLinkCustomOpenGLState[1].SetCustomOpenGLState(buffer);
                }
            }
            RequestRender();

        }
        #endregion

    }
}
