// Stand-in for Xamarin.Android's Java bindings (Java.Lang, Java.Nio, Java.IO, Java.Util, Java.Interop, Javax): managed peers, no JVM.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Android.Runtime;

namespace Java.Lang
{
    /// <summary>Base of every Java peer. Its Handle names it in the JNI stand-in (Android.Runtime.JNIEnv); it can box a value as java.lang.Integer etc. do.</summary>
    public partial class Object : IJavaObject, IDisposable
    {
        /// <summary>
        /// Java objects are plain managed objects: a handle is drawn lazily from a process-wide
        /// table and freed on Dispose, values such as java.lang.Integer are boxed in Value, and nio
        /// buffers are byte-array views with no limit or mark.
        /// </summary>
        IntPtr handle;
        internal object Value;
        public Object() { }
        internal Object(object value) { Value = value; }
        public IntPtr Handle { get { if (handle == IntPtr.Zero) handle = Java.Interop.JniPeers.Add(this); return handle; } }
        public Class Class => Class.FromType(GetType());
        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
        protected virtual void Dispose(bool disposing) { if (handle != IntPtr.Zero) Java.Interop.JniPeers.Remove(handle); handle = IntPtr.Zero; }
        public override string ToString() => Value != null ? Value.ToString() : base.ToString();
        public static implicit operator Object(int value) => new Object(value);
        public static implicit operator Object(Object[] value) => value == null ? null : new Object(value);
        public static explicit operator int(Object value) => Convert.ToInt32(value.Value);
        public static explicit operator float(Object value) => Convert.ToSingle(value.Value);
        public static explicit operator Object[](Object value) => value == null ? null : (Object[])value.Value;
    }

    public sealed class String : Object
    {
        public String(string value) : base(value) { }
    }

    public sealed class Class : Object
    {
        static readonly Dictionary<Type, Class> classes = new Dictionary<Type, Class>();
        internal readonly Type Type;
        Class(Type type) { Type = type; }
        public static Class FromType(Type type) { lock (classes) { if (!classes.TryGetValue(type, out var c)) classes[type] = c = new Class(type); return c; } }
    }

    public class Throwable : System.Exception
    {
        public Throwable() { }
        public Throwable(string message) : base(message) { }
    }
    public class Exception : Throwable
    {
        public Exception() { }
        public Exception(string message) : base(message) { }
    }

    public static class Math
    {
        public static int Max(int a, int b) => System.Math.Max(a, b);
        public static int Abs(int a) => System.Math.Abs(a);
        public static float Abs(float a) => System.Math.Abs(a);
    }

    public static class JavaSystem
    {
        /// <summary>Loads lib{name}.so when it can be found; Debian's FFmpeg libraries carry versioned names, so a missing one is left to the dynamic linker.</summary>
        public static void LoadLibrary(string name) { NativeLibrary.TryLoad("lib" + name + ".so", out _); }
        /// <summary>Ends the process; only a test sets OnExit, to see the app end and go on running.</summary>
        public static Action<int> OnExit = System.Environment.Exit;
        public static void Exit(int status) => OnExit(status);
    }

    public sealed class Runtime : Object
    {
        static readonly Runtime runtime = new Runtime();
        public static Runtime GetRuntime() => runtime;
        public void Exit(int status) => System.Environment.Exit(status);
    }
}

namespace Java.Nio
{
    /// <summary>A buffer over managed bytes; direct buffers are pinned so GetDirectBufferAddress gives a stable pointer.</summary>
    public abstract class Buffer : Java.Lang.Object
    {
        internal readonly byte[] Bytes;
        internal readonly int ElementSize;
        int position;
        internal Buffer(byte[] bytes, int elementSize) { Bytes = bytes; ElementSize = elementSize; }
        internal bool IsDirect;
        /// <summary>
        /// Unlike Java, which throws IllegalArgumentException for a position below zero or past the
        /// limit, this accepts any value.
        /// </summary>
        public Buffer Position(int newPosition) { position = newPosition; return this; }
        internal int Pos { get => position; set => position = value; }
        public int Capacity() => Bytes.Length / ElementSize;
        public int Remaining() => Capacity() - position;
        public IntPtr GetDirectBufferAddress() => IsDirect ? Marshal.UnsafeAddrOfPinnedArrayElement(Bytes, 0) : IntPtr.Zero;
    }

    public sealed class ByteOrder : Java.Lang.Object
    {
        static readonly ByteOrder native = new ByteOrder();
        public static ByteOrder NativeOrder() => native;
    }

    public class ByteBuffer : Buffer
    {
        internal ByteBuffer(byte[] bytes, bool direct) : base(bytes, 1) { IsDirect = direct; }
        public static ByteBuffer AllocateDirect(int capacity) => new ByteBuffer(GC.AllocateArray<byte>(capacity, true), true);
        public static ByteBuffer Wrap(byte[] array) => new ByteBuffer(array, false);
        /// <summary>
        /// The order is ignored: views always use this machine's byte order, whereas Java buffers
        /// start big-endian until Order changes them.
        /// </summary>
        public ByteBuffer Order(ByteOrder order) => this;
        /// <summary>
        /// The view spans the whole array from index 0 with its own position at 0, whereas Java
        /// starts it at this buffer's position and sizes it to the remaining bytes.
        /// </summary>
        public FloatBuffer AsFloatBuffer() => new FloatBuffer(Bytes, IsDirect);
        public ShortBuffer AsShortBuffer() => new ShortBuffer(Bytes, IsDirect);
    }

    public class FloatBuffer : Buffer
    {
        internal FloatBuffer(byte[] bytes, bool direct) : base(bytes, 4) { IsDirect = direct; }
        /// <summary>
        /// Overflow throws ArgumentException from BlockCopy rather than Java's
        /// BufferOverflowException.
        /// </summary>
        public FloatBuffer Put(float[] src) { System.Buffer.BlockCopy(src, 0, Bytes, Pos * 4, src.Length * 4); Pos += src.Length; return this; }
    }

    public class ShortBuffer : Buffer
    {
        internal ShortBuffer(byte[] bytes, bool direct) : base(bytes, 2) { IsDirect = direct; }
        public ShortBuffer Put(short[] src) { System.Buffer.BlockCopy(src, 0, Bytes, Pos * 2, src.Length * 2); Pos += src.Length; return this; }
    }

    public class IntBuffer : Buffer
    {
        IntBuffer(int capacity) : base(new byte[capacity * 4], 4) { }
        public static IntBuffer Allocate(int capacity) => new IntBuffer(capacity);
        public int Get(int index) => BitConverter.ToInt32(Bytes, index * 4);
        internal void Set(int index, int value) => BitConverter.TryWriteBytes(new Span<byte>(Bytes, index * 4, 4), value);
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string pathname) { Path = pathname; }
        internal readonly string Path;
        public override string ToString() => Path;
    }
}

namespace Java.Util
{
    public class Date : Java.Lang.Object
    {
        public long Time { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }
}

// Namespaces the app only imports.
namespace Java.Net { internal class Placeholder { } }
namespace Java.Security { internal class Placeholder { } }
namespace Java.Util.Regex { internal class Placeholder { } }

namespace Java.Interop
{
    /// <summary>The handle table of the JNI stand-in: each handle names a managed peer or a Java array.</summary>
    internal static class JniPeers
    {
        static readonly Dictionary<IntPtr, object> peers = new Dictionary<IntPtr, object>();
        static long next;
        internal static IntPtr Add(object peer) { lock (peers) { var h = (IntPtr)(++next); peers[h] = peer; return h; } }
        internal static void Remove(IntPtr handle) { lock (peers) peers.Remove(handle); }
        internal static object Get(IntPtr handle) { lock (peers) return peers.TryGetValue(handle, out var p) ? p : null; }
    }

    public struct JniObjectReference
    {
        public JniObjectReference(IntPtr handle) { Handle = handle; }
        public IntPtr Handle { get; }
    }

    public enum JniReleaseArrayElementsMode { Default = 0, Commit = 1, Abort = 2 }

    public static class JniEnvironment
    {
        /// <summary>Java byte arrays are pinned managed arrays, so their elements are used in place.</summary>
        public static class Arrays
        {
            public static JniObjectReference NewByteArray(int length) => new JniObjectReference(JniPeers.Add(GC.AllocateArray<byte>(length, true)));
            internal static byte[] Get(JniObjectReference array) => (byte[])JniPeers.Get(array.Handle);
            public static int GetArrayLength(JniObjectReference array) => Get(array).Length;
            public static unsafe sbyte* GetByteArrayElements(JniObjectReference array, bool* isCopy)
            {
                if (isCopy != null) *isCopy = false;
                return (sbyte*)Marshal.UnsafeAddrOfPinnedArrayElement(Get(array), 0);
            }
            /// <summary>
            /// Elements are used in place, so the mode has no effect: Abort does not undo writes
            /// already made.
            /// </summary>
            public static unsafe void ReleaseByteArrayElements(JniObjectReference array, sbyte* elements, JniReleaseArrayElementsMode mode) { }
        }
    }

    public static class JavaObjectExtensions
    {
        public static TResult JavaCast<TResult>(IJavaObject instance) where TResult : class, IJavaObject
            => instance == null ? null : instance as TResult ?? throw new InvalidCastException(instance.GetType() + " is no " + typeof(TResult));
    }
}

namespace Javax.Microedition.Khronos.Egl
{
    public interface EGLConfig : IJavaObject { }
}

namespace Javax.Microedition.Khronos.Opengles
{
    public interface IGL10 : IJavaObject { }
}
