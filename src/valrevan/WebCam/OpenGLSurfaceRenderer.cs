/*
 * Sets up a CodecInputSurface and a camera SurfaceTexture. startGLLoop makes the surface current,
 * then creates the texture manager and returns its SurfaceTexture through the ref argument.
 */
using Android.Graphics;
using Android.Views;
using FM.IceLink;
using System;

namespace valrevan.WebCam
{
    public class OpenGLSurfaceRenderer
    {
        public CodecInputSurface mInputSurface;
        SurfaceTextureManager mStManager;

        public void startGLLoop(ref Android.Graphics.SurfaceTexture cameraTexture ,Android.Views.Surface inputSurface, int width, int height,FM.IceLink.DataBuffer buffer,Action frameAvailable)
        {
            mInputSurface = new CodecInputSurface(inputSurface, width, height,buffer,frameAvailable);
            mInputSurface.makeCurrent();
            prepareSurfaceTexture(ref cameraTexture);
        }
        /// <summary>
        /// Links mInputSurface into the manager, so a call made before startGLLoop passes null.
        /// </summary>
        public void prepareSurfaceTexture(ref Android.Graphics.SurfaceTexture st)
        {
            mStManager = new SurfaceTextureManager();
            st = mStManager.mSurfaceTexture;
            mStManager.mInputSurface = mInputSurface;
        }
        private void releaseSurfaceTexture()
        {
            if (mStManager != null)
            {
                mStManager.release();
                mStManager = null;
            }
        }
    }
}
