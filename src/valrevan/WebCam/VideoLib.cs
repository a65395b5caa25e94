/*
 * Static helpers that move video frames between IceLink VideoBuffers, which hold planar Y, U and V
 * data in DataBuffers 0 to 2, and buffers with 4 bytes per pixel. Most of them pin managed arrays
 * and hand the pointers to LibYuv or LibVideoLib. Two managed loops convert planar or interleaved
 * YUV to RGBA in fixed point scaled by 1024. ScaleI420Native crops each plane into static scratch
 * buffers before scaling into a destination VideoBuffer. Callers size the arrays for the frame:
 * width*height*4 bytes for colour output and width*height bytes for the Y plane.
 */
using System;
using System.Diagnostics;
using FM.IceLink;

namespace valrevan.WebCam
{
	public static class VideoLib
	{
		/// <summary>
		/// Scratch planes kept between ScaleI420Native calls and reallocated only when the source
		/// plane length changes.
		/// </summary>
		private static byte[] temp_y;
		private static byte[] temp_u;
		private static byte[] temp_v;

		/// <summary>
		/// Pins argb so the native I420 conversion can write into it; argb needs at least
		/// Width*Height*4 bytes.
		/// </summary>
		unsafe public static void YUV420SPToArgbSafe(VideoBuffer vb, byte[] argb)
		{
			fixed (byte* argbBuf = argb)
			{
				I420ToArgbNative(argbBuf, vb);
			}
		}

		unsafe public static void YuvNightVision(VideoBuffer vb, int percent)
		{
			int width = vb.Width;
			int height = vb.Height;
			// Only the Y plane is pinned and passed; the chroma planes are left untouched.
			fixed (byte* ybuffer = vb.DataBuffers[0].Data)
			{
				LibVideoLib.YuvToNightVision(ybuffer, width, height, percent);
			}
		}
		
		/// <summary>
		/// Samples every 10th pixel of every 10th row and averages those samples.
		/// </summary>
		unsafe public static uint CalculateAverageBrightness(byte* y_buffer, uint w, uint h)
		{
			uint average = 0;
			uint steep = 10;
			for (uint j = 0; j < h; j += steep)
			{
				for (uint i = 0; i < w; i += steep)
				{
					// Row j starts at j*w, so only pixels at multiples of 10 in both directions
					// are added.
					average = average + y_buffer[j * w + i];
				}
			}

			// Equals the number of samples taken, e.g. w=25, h=15 gives 3*2=6. Both w and h must
			// be non-zero, or this divides by zero.
			uint count = ((w + steep - 1) / steep) * ((h + steep - 1) / steep);
			return average / count;
		}
		unsafe public static void YuvToArgbNightVisionSafe(VideoBuffer vb, byte[] argb)
		{
			int width = vb.Width;
			int height = vb.Height;

			fixed (byte* argbBuf = argb)
			{
				var st = new Stopwatch();
				st.Start();
				// ms1 is the conversion time. ms2 is cumulative and includes the night-vision pass
				// that runs in place on argb.
				I420ToArgbNative(argbBuf, vb);
				var ms1 = st.ElapsedMilliseconds;
				LibVideoLib.ArgbToNightVision(argbBuf, width, height);
				var ms2 = st.ElapsedMilliseconds;
				ServiceFunctions.LogWriteLine("YuvToArgbNightVisionSafe ms1 ms2 " + ms1.ToString() + " " + ms2.ToString());
			}
		}

		unsafe public static void ArgbToYuvSafe(VideoBuffer vb, byte[] argb)
		{
			fixed (byte* argbBuf = argb)
			{
				ArgbToI420Native(argbBuf, vb);
			}
		}

		unsafe public static void I420ToBw(byte[] bw, byte* yuv, int width, int height)
		{
			// Only the Y plane is copied, giving one grey byte per pixel; bw must hold
			// width*height bytes.
			long bytes = width * height;
			fixed (byte* bw_byte = bw)
			{
				Buffer.MemoryCopy(yuv, bw_byte, bytes, bytes);
			}
		}

		unsafe public static void I420ToArgb(byte* argb, byte* yB, byte* uB, byte* vB, int width, int height)
		{
			ServiceFunctions.LogWriteLine("YUV420SPToArgb");
			int Y;

			// Y = (Y - 16) * 1.164
			// U = U - 128
			// V = V - 128

			int yy, ug, vg, ub, vr;

			const int COEF_Y = 1192;
			const int COEF_UG = 400;
			const int COEF_VG = 833;
			const int COEF_UB = 2066;			
			const int COEF_VR = 1634;

			// Each U/V row serves two Y rows: vup restarts at (j>>1) times the chroma width, which
			// is rounded up, e.g. a width of 641 gives 321.
			for (int j = 0, vup = 0; j < height; j++, vup = (j >> 1) * ((width + 1) / 2))
			{
				int u = 0, v = 0;
				for (int i = 0, yp=j * width; i < width; i++, yp++)
				{
					// Luma below 16 is clamped to 0 rather than going negative.
					Y = (255 & yB[yp]) - 16;
					if (Y < 0) Y = 0;

					// One U/V pair serves two neighbouring pixels, so chroma is read and advanced
					// only on even columns.
					if ((i & 1) == 0)
					{
						v = (255 & vB[vup]) - 128;
						u = (255 & uB[vup++]) - 128;
					}

					yy = COEF_Y * Y;
					ug = COEF_UG * u;
					vg = COEF_VG * v;
					ub = COEF_UB * u;
					vr = COEF_VR * v;

					int r = yy + vr;
					int g = yy - vg - ug;
					int b = yy + ub;

					// The products carry a scale of 1024, so clamping to 262143 keeps each channel
					// within 0..255 after the shift by 10. For example, Y=235 with neutral chroma
					// gives 1192*219=261048, which becomes 254.
					if (r < 0) r = 0;
					else if (r > 262143) r = 262143;
					if (g < 0) g = 0;
					else if (g > 262143) g = 262143;
					if (b < 0) b = 0;
					else if (b > 262143) b = 262143;

					// Four output bytes per pixel, written in the order red, green, blue, then
					// 0xff.
					int yuvp = yp * 4;

					argb[yuvp+3] = 0xff;		//8 bitu Alph, we don't need it

					argb[yuvp] = (byte)((r >> 10) & 0xff);
					argb[yuvp + 1] = (byte)((g >> 10) & 0xff);
					argb[yuvp + 2] = (byte)((b >> 10) & 0xff);
				}
			}
		}
		unsafe public static void YUV420SPToArgb(byte* argb, byte* yuv420sp, int width, int height)
		{
			ServiceFunctions.LogWriteLine("YUV420SPToArgb");
			int frameSize = width * height;

			int Y;
			int y1192, u, v;

			// Y = (Y - 16) * 1.164
			// U = U - 128
			// V = V - 128

			int ug, vg, ub, vr;

			const int COEF_Y =  1192; //(int)(1.164f * 1024);
			const int COEF_UG = 400; //(int)(0.391f * 1024);
			const int COEF_VG = 833; //(int)(0.813f * 1024);
			const int COEF_UB = 2066; //(int)(2.018f * 1024);
			const int COEF_VR = 1634; //(int)(1.596f * 1024);

			// Chroma follows the width*height luma bytes as interleaved pairs, with one row of
			// width bytes for every two luma rows. That is why vup resets to
			// frameSize+(j>>1)*width.
			for (int j = 0, yp = 0, vup = frameSize; j < height; j++, vup = frameSize + (j >> 1) * width)
			{
				u = 0; v = 0;
				for (int i = 0; i < width; i++, yp++)
				{
					Y = (255 & yuv420sp[yp]) - 16;
					if (Y < 0) Y = 0;

					if ((i & 1) == 0)
					{
						// In each pair the V byte comes before the U byte.
						v = (255 & yuv420sp[vup++]) - 128;
						u = (255 & yuv420sp[vup++]) - 128;
					}

					y1192 = COEF_Y * Y;
					ug = COEF_UG * u;
					vg = COEF_VG * v;
					ub = COEF_UB * u;
					vr = COEF_VR * v;

					int r = y1192 + vr;
					int g = y1192 - vg - ug;
					int b = y1192 + ub;

					if (r < 0) r = 0;
					else if (r > 262143) r = 262143;
					if (g < 0) g = 0;
					else if (g > 262143) g = 262143;
					if (b < 0) b = 0;
					else if (b > 262143) b = 262143;

					int yuvp = yp * 4;

					argb[yuvp+3] = 0xff;		//8 bitu Alph, we don't need it 

					//8 bit Red
					argb[yuvp] = (byte)((r >> 10) & 0xff);

					//8 bit Green
					argb[yuvp + 1] = (byte)((g >> 10) & 0xff);

					//8 bit Blue
					argb[yuvp + 2] = (byte)((b >> 10) & 0xff);
				}
			}
		}

		unsafe public static void I420ToArgbNative(byte* argb, VideoBuffer vb)
		{
			int width_v = vb.Width;
			int height_v = vb.Height;

			// For width 641 the strides are 2564 output bytes per row and 321 bytes per chroma
			// row.
			int strideARGB = width_v * 4;
			int strideY = width_v;
			int strideU = (width_v + 1) / 2;
			int strideV = (width_v + 1) / 2;

			fixed (byte* srcYPlane = vb.DataBuffers[0].Data)
			{
				fixed (byte* srcUPlane = vb.DataBuffers[1].Data)
				{
					fixed (byte* srcVPlane = vb.DataBuffers[2].Data)
					{
						var ret = LibYuv.I420ToARGB((IntPtr)srcYPlane, strideY, (IntPtr)srcVPlane, strideV, (IntPtr)srcUPlane, strideU, (IntPtr)argb, strideARGB, width_v, height_v);
						// Only a return of -1 is treated as failure.
						if (ret == -1)
						{
							throw new Exception("I420ToARGB Error");
						}
					}
				}
			}
		}

		/// <summary>
		/// Crops the full-size planes to the given rectangle and scales the result to vbDst's Width
		/// and Height with the given filter. The destination chroma stride is width_v/2, without
		/// rounding up.
		/// </summary>
		unsafe public static void ScaleI420Native(DataBuffer yDataBufferFull, DataBuffer uDataBufferFull, DataBuffer vDataBufferFull, int full_width, int full_height, VideoBuffer vbDst, int crop_x, int crop_width, int crop_y, int crop_heigth, LibYuv.FilterMode filter)
		{
			Stopwatch st = new Stopwatch();
			st.Start();

			fixed (byte* srcYPlaneFull = yDataBufferFull.Data)
			{
				fixed (byte* srcUPlaneFull = uDataBufferFull.Data)
				{
					fixed (byte* srcVPlaneFull = vDataBufferFull.Data)
					{
						// When crop_width is 0 or less, nothing is copied or scaled and vbDst
						// keeps its contents.
						if (crop_width > 0)
						{
							// Clipped to the frame as CropCopy clips it, so the scaler reads the
							// copied planes with the size and stride they are packed at.
							crop_width = Math.Min(crop_width, full_width - crop_x);
							crop_heigth = Math.Min(crop_heigth, full_height - crop_y);
							if (temp_y == null || temp_y.Length != yDataBufferFull.Data.Length)
								temp_y = new byte[yDataBufferFull.Data.Length];
							if (temp_v == null || temp_v.Length != uDataBufferFull.Data.Length)
								temp_v = new byte[uDataBufferFull.Data.Length];
							if (temp_u == null || temp_u.Length != vDataBufferFull.Data.Length)
								temp_u = new byte[vDataBufferFull.Data.Length];

							fixed (byte* temp_y_byte = temp_y)
							{
								fixed (byte* temp_u_byte = temp_u)
								{
									fixed (byte* temp_v_byte = temp_v)
									{
										CropCopy(srcYPlaneFull, full_width, full_height, temp_y_byte, crop_x, crop_width, crop_y, crop_heigth);
										var ms1 = st.ElapsedMilliseconds;
										// Chroma coordinates are halved with truncation, e.g.
										// crop_x 101 and crop_width 40 become 50 and 20.
										CropCopy(srcVPlaneFull, full_width / 2, full_height / 2, temp_u_byte, crop_x / 2, crop_width / 2, crop_y / 2, crop_heigth / 2);
										var ms2 = st.ElapsedMilliseconds;
										CropCopy(srcUPlaneFull, full_width / 2, full_height / 2, temp_v_byte, crop_x / 2, crop_width / 2, crop_y / 2, crop_heigth / 2);
										var ms3 = st.ElapsedMilliseconds;

										int width_v = vbDst.Width;
										int height_v = vbDst.Height;

										fixed (byte* scaleYPlane = vbDst.DataBuffers[0].Data)
										{
											fixed (byte* scaleUPlane = vbDst.DataBuffers[1].Data)
											{
												fixed (byte* scaleVPlane = vbDst.DataBuffers[2].Data)
												{

													// The source strides are the clipped crop_width
													// CropCopy packed the rows at.
													var ret = LibYuv.I420Scale((IntPtr)temp_y_byte, crop_width, (IntPtr)temp_v_byte, crop_width / 2, (IntPtr)temp_u_byte, crop_width / 2, crop_width, crop_heigth, (IntPtr)scaleYPlane, width_v, (IntPtr)scaleUPlane, width_v / 2, (IntPtr)scaleVPlane, width_v / 2, width_v, height_v, (int)filter);
													if (ret == -1)
													{
														throw new Exception("I420Scale Error");
													}
												}
											}
										}

										// ms1 to ms3 are cumulative times since the start; ms4
										// isolates the scaling step.
										var ms4 = st.ElapsedMilliseconds - ms3;
	
										ServiceFunctions.LogWriteLine("CropCopy full_width " + full_width.ToString() + ", full_height " + full_height.ToString() + " dst_width " + width_v.ToString() + " dst_height " + height_v.ToString() + " ms1, ms2, ms3 " + ms1.ToString() + " " + ms2.ToString() + " " + ms3.ToString() + " I420Scale ms " + ms4.ToString());

										st.Stop();
									}
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Copies a crop_width by crop_heigth window of one plane into dst, clipping the window at
		/// the right and bottom edges.
		/// </summary>
		unsafe public static void CropCopy(byte* src_planeBuf, int src_width, int src_height, byte* dst_planeBuf, int crop_x, int crop_width, int crop_y, int crop_heigth)
		{

			// Throws when the crop origin lies outside the plane; width and height overruns are
			// clipped instead.
			if (crop_x >= src_width || crop_y >= src_height)
			{
				throw new Exception("crop_x or crop_y");
			}
			if ((crop_x + crop_width) > src_width)
			{
				// For src_width 640, crop_x 600 and crop_width 100, this gives 100-(700-640)=40.
				crop_width = crop_width - ((crop_x + crop_width) - src_width);
			}
			if ((crop_y + crop_heigth) > src_height)
			{
				crop_heigth = crop_heigth - ((crop_y + crop_heigth) - src_height);
			}

			int index_dest = 0;
			for (int index = crop_y; index < (crop_y + crop_heigth); index++)
			{
				var pos = index * src_width + crop_x;
				// Rows are packed back to back with stride crop_width, so dst needs
				// crop_width*crop_heigth bytes.
				Buffer.MemoryCopy(src_planeBuf + pos, dst_planeBuf + index_dest, crop_width, crop_width);
				index_dest = index_dest + crop_width;
			}

		}

		/// <summary>
		/// Reads argb with a stride of Width*4 and fills the three planes of vb in place.
		/// </summary>
		unsafe public static void ArgbToI420Native(byte* argb, VideoBuffer vb)
		{
			fixed (byte* dstYPlane = vb.DataBuffers[0].Data)
			{
				fixed (byte* dstUPlane = vb.DataBuffers[1].Data)
				{
					fixed (byte* dstVPlane = vb.DataBuffers[2].Data)
					{
						// The chroma stride is Width/2 rounded up, as in I420ToArgbNative.
						var ret = LibYuv.ARGBToI420((IntPtr)argb, vb.Width * 4, (IntPtr)dstYPlane, vb.Width, (IntPtr)dstVPlane, (vb.Width + 1) / 2, (IntPtr)dstUPlane, (vb.Width + 1) / 2, vb.Width, vb.Height);
						if (ret == -1)
						{
							throw new Exception("ARGBToI420 Error");
						}
					}
				}
			}
		}

	}
}
