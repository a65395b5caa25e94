// Stand-in for Xamarin.Android's Android.Runtime: JNI calls are dispatched to the managed peers named by their handles.
using System;
using System.Collections.Generic;

namespace Android.Runtime
{
    public interface IJavaObject : IDisposable
    {
        IntPtr Handle { get; }
    }

    public struct JValue
    {
        internal readonly IntPtr Handle;
        public JValue(IntPtr handle) { Handle = handle; }
        public JValue(IJavaObject value) { Handle = value == null ? IntPtr.Zero : value.Handle; }
    }

    public static class JNIEnv
    {
        static readonly List<string> methods = new List<string> { null };
        /// <summary>A method id names a Java method by name and signature.</summary>
        public static IntPtr GetMethodID(IntPtr jclass, string name, string signature)
        {
            lock (methods) { var key = name + signature; var i = methods.IndexOf(key); if (i < 0) { i = methods.Count; methods.Add(key); } return (IntPtr)i; }
        }
        public static void CallVoidMethod(IntPtr jobject, IntPtr jmethod, JValue[] parms)
        {
            string method; lock (methods) method = methods[(int)jmethod];
            if (!(Java.Interop.JniPeers.Get(jobject) is Java.Lang.Object peer) || !peer.CallVoidMethod(method, parms))
                throw new Java.Lang.Exception("java.lang.NoSuchMethodError: " + method);
        }
    }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute { }

    public static class ResourceIdManager
    {
        public static void UpdateIdValues() { }
    }
}

namespace Java.Lang
{
    public partial class Object
    {
        /// <summary>The Java methods a peer answers through JNIEnv.CallVoidMethod; false when it has none by that name.</summary>
        internal virtual bool CallVoidMethod(string nameAndSignature, Android.Runtime.JValue[] args) => false;
    }
}
