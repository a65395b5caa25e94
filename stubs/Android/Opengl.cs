// Stand-in for Android.Opengl: a GLSurfaceView whose GL thread calls its renderer, and GLES20 calls that draw nothing.
using System.Threading;
using Android.Content;
using Android.OS;
using Java.Nio;
using Javax.Microedition.Khronos.Egl;
using Javax.Microedition.Khronos.Opengles;

namespace Android.Opengl
{
    public enum Rendermode { WhenDirty = 0, Continuously = 1 }

    public class GLSurfaceView : Android.Views.View
    {
        Looper glThread;
        IRenderer renderer;
        int drawPending;

        public GLSurfaceView(Context context) : base(context) { }

        public interface IRenderer : Android.Runtime.IJavaObject
        {
            void OnDrawFrame(IGL10 gl);
            void OnSurfaceChanged(IGL10 gl, int width, int height);
            void OnSurfaceCreated(IGL10 gl, EGLConfig config);
        }

        /// <summary>
        /// Continuously is only stored: OnDrawFrame runs only after RequestRender, whereas Android
        /// redraws repeatedly in that mode.
        /// </summary>
        public Rendermode RenderMode { get; set; } = Rendermode.Continuously;
        /// <summary>
        /// The version is ignored, and no EGL context is made.
        /// </summary>
        public void SetEGLContextClientVersion(int version) { }

        /// <summary>Starts the GL thread, which creates the surface and reports its size, as Android does once the view has a surface.</summary>
        public void SetRenderer(IRenderer renderer)
        {
            this.renderer = renderer;
            glThread = new Looper("GLThread");
            // The renderer gets null for the GL object and the EGL config, where Android passes
            // real ones.
            glThread.Post(() => { renderer.OnSurfaceCreated(null, null); renderer.OnSurfaceChanged(null, Width, Height); });
        }

        internal override void OnLayout() { var r = renderer; int w = Width, h = Height; glThread?.Post(() => r.OnSurfaceChanged(null, w, h)); }

        public void RequestRender()
        {
            if (glThread == null || Interlocked.Exchange(ref drawPending, 1) == 1) return;
            glThread.Post(() => { Interlocked.Exchange(ref drawPending, 0); renderer.OnDrawFrame(null); });
        }
    }

    /// <summary>OpenGL ES 2.0 with no display: names are handed out, shaders compile and programs link, nothing is drawn.</summary>
    public static class GLES20
    {
        public const int GlArrayBuffer = 0x8892, GlClampToEdge = 0x812F, GlColorBufferBit = 0x4000, GlCompileStatus = 0x8B81, GlDynamicDraw = 0x88E8,
            GlElementArrayBuffer = 0x8893, GlFloat = 0x1406, GlFragmentShader = 0x8B30, GlLinear = 0x2601, GlLinkStatus = 0x8B82, GlLuminance = 0x1909,
            GlStaticDraw = 0x88E4, GlTexture0 = 0x84C0, GlTexture1 = 0x84C1, GlTexture2 = 0x84C2, GlTexture2d = 0x0DE1, GlTextureMagFilter = 0x2800,
            GlTextureMinFilter = 0x2801, GlTextureWrapS = 0x2802, GlTextureWrapT = 0x2803, GlTriangleStrip = 0x0005, GlUnpackAlignment = 0x0CF5,
            GlUnsignedByte = 0x1401, GlUnsignedShort = 0x1403, GlVertexShader = 0x8B31;
        static int names;
        static int Name() => Interlocked.Increment(ref names);

        public static void GlActiveTexture(int texture) { }
        public static void GlAttachShader(int program, int shader) { }
        public static void GlBindAttribLocation(int program, int index, string name) { }
        public static void GlBindBuffer(int target, int buffer) { }
        public static void GlBindTexture(int target, int texture) { }
        public static void GlBufferData(int target, int size, Buffer data, int usage) { }
        public static void GlClear(int mask) { }
        public static void GlCompileShader(int shader) { }
        public static int GlCreateProgram() => Name();
        public static int GlCreateShader(int type) => Name();
        public static void GlDeleteBuffers(int n, IntBuffer buffers) { }
        public static void GlDeleteProgram(int program) { }
        public static void GlDeleteShader(int shader) { }
        public static void GlDetachShader(int program, int shader) { }
        public static void GlDrawElements(int mode, int count, int type, int offset) { }
        public static void GlEnable(int cap) { }
        public static void GlEnableVertexAttribArray(int index) { }
        public static void GlGenBuffers(int n, IntBuffer buffers) { for (int i = 0; i < n; i++) buffers.Set(i, Name()); }
        public static void GlGenTextures(int n, int[] textures, int offset) { for (int i = 0; i < n; i++) textures[offset + i] = Name(); }
        /// <summary>
        /// Every parameter reads as 1, so compile and link status report success whatever pname
        /// asks for.
        /// </summary>
        public static void GlGetProgramiv(int program, int pname, IntBuffer @params) => @params.Set(0, 1);
        public static void GlGetShaderiv(int shader, int pname, IntBuffer @params) => @params.Set(0, 1);
        /// <summary>
        /// Each call hands out a new number, even for the same uniform, and never -1, while Android
        /// returns -1 for unknown names.
        /// </summary>
        public static int GlGetUniformLocation(int program, string name) => Name();
        public static void GlLinkProgram(int program) { }
        public static void GlPixelStorei(int pname, int param) { }
        public static void GlShaderSource(int shader, string @string) { }
        public static void GlTexImage2D(int target, int level, int internalformat, int width, int height, int border, int format, int type, Buffer pixels) { }
        public static void GlTexParameterf(int target, int pname, float param) { }
        public static void GlTexParameteri(int target, int pname, int param) { }
        public static void GlUniform1i(int location, int x) { }
        public static void GlUseProgram(int program) { }
        public static void GlVertexAttribPointer(int indx, int size, int type, bool normalized, int stride, int offset) { }
        public static void GlViewport(int x, int y, int width, int height) { }
    }
}
