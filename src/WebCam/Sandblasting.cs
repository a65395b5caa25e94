/*
 * Fills the frame with gray static. Two byte tables of one entry per pixel are filled once from
 * xorshift generators. Each update adds the first table to the second, read from a random starting
 * offset that wraps around, so the pattern shifts every frame without drawing new random numbers
 * per pixel.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace WebCam
{
    class Sandblasting
    {
        byte[] sands;
        byte[] random;
        int width;
        int hight;
        int length;

        Random rnd = new Random();

        public Sandblasting(WriteableBitmap wbm)
        {
            width = wbm.PixelWidth;
            hight = wbm.PixelHeight;


            length = width * hight;
            sands = new byte[length];
            random = new byte[length];

            Xorshift xor = new Xorshift();

            for (int i = 0; i < sands.Length; i++)
            {
                sands[i] = xor.xorByte();
            }

            // Seeding from TickCount + 10 keeps this table from repeating sands when both
            // generators start in the same tick.
            Xorshift xor2 = new Xorshift((uint)(Environment.TickCount + 10));

            for (int i = 0; i < random.Length; i++)
            {
                random[i] = xor2.xorByte();
            }
        }

        public void update(WriteableBitmap wbm)
        {
            int rndInterval = rnd.Next(length);

            for (int i = 0; i < wbm.Pixels.Length; i++)
            {
                // The byte sum wraps, e.g. 200 + 100 gives 44, and the result is written as an
                // equal-channel gray.
                byte bw = (byte)(sands[i] + random[rndInterval]);

                wbm.Pixels[i] = unchecked((int)0xFF000000 | (bw << 16 & 0xffffff) | (bw << 8 & 0xffff) | (bw & 0xff));
                rndInterval++;
                if (rndInterval >= length)
                {
                    rndInterval = 0;
                }
            }
        }
    }
}
