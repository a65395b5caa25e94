/*
 * Adds a JavaCast extension on IJavaObject that forwards to Java.Interop's JavaCast, converting a
 * Java-backed object to another binding type.
 */
using FM.IceLink.Android;
using Java.Net;
using FM.IceLink;
using Android.Widget;
using Log = FM.IceLink.Log;

namespace valrevan.WebCam
{
	public static class Extensions2
	{
		public static TResult JavaCast<TResult>(this Android.Runtime.IJavaObject instance) where TResult : class, Android.Runtime.IJavaObject
		{
			return Java.Interop.JavaObjectExtensions.JavaCast<TResult>(instance);
		}
	}
}
