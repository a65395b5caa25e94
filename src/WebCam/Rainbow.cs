/*
 * Paints moving pixels in a single color that steps through a 256-entry hue table once per frame.
 * Still pixels fade toward black from the previous output, which leaves decaying trails behind
 * motion.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace WebCam
{
    class Rainbow
    {

        byte rbyte;

        int[] rainbowColor = new int[256];

        /// <summary>
        /// Holds the previous output frame. It starts sized for 320x240 and is then replaced each
        /// frame by a clone of the output.
        /// </summary>
        int[] blur = new int[320 * 240];

        public Rainbow()
        {
            // The table walks 43-step ramps of 5 per entry: G falls 215 to 0, R rises to 215, B
            // falls to 0, G rises to 215, and R falls to 0. B then rises to 200 over 40 entries,
            // and entry 255 repeats entry 254.
            byte R = 0, G = 215, B = 215;

            for (int i = 0; i < rainbowColor.Length; i++)
            {
                if (i < 43)
                {
                    G -= 5;
                }
                else if (i < 86)
                {
                    R += 5;
                }
                else if (i < 129)
                {
                    B -= 5;
                }
                else if (i < 172)
                {
                    G += 5;
                }
                else if (i < 215)
                {
                    R -= 5;
                }
                else if (i < 255)
                {
                    B += 5;
                }

                rainbowColor[i] = unchecked((int)0xFF000000 | (R << 16 & 0xffffff) | (G << 8 & 0xffff) | (B & 0xff));
            }
        }

        public void update(int[] move, WriteableBitmap wbm)
        {
            for (int i = 0; i < move.Length; i++)
            {
                if (move[i] != 0)
                {
                    // Every moving pixel in a frame gets the same color.
                    wbm.Pixels[i] = rainbowColor[rbyte];
                }
                else
                {
                    // The pixel is set to opaque black and then mixed 10% with itself and 90% with
                    // the previous frame. A channel of 200 therefore becomes 180, then 162, fading
                    // over later frames.
                    wbm.Pixels[i] = unchecked((int)0xFF000000);
                    wbm.Pixels[i] =
                        ((wbm.Pixels[i] >> 24 & 0xFF) << 24) |
                        (byte)((wbm.Pixels[i] >> 16 & 0xFF) * 0.1 + (blur[i] >> 16 & 0xFF) * 0.9) << 16 |
                        (byte)((wbm.Pixels[i] >> 8 & 0xFF) * 0.1 + (blur[i] >> 8 & 0xFF) * 0.9) << 8 |
                        (byte)((wbm.Pixels[i] & 0xFF) * 0.1 + (blur[i] & 0xFF) * 0.9);
                }
            }

            blur = (int[])wbm.Pixels.Clone();

            // rbyte is a byte, so it wraps from 255 to 0 and the color cycle repeats every 256
            // frames.
            rbyte++;
        }
    }
}
