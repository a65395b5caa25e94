/*
 * Produces a false-color heat view at half resolution. update samples the frame and the motion map
 * into a half-size grid and converts each cell to gray. Cells are brightened where the motion
 * sample is set, darkened elsewhere, and mapped through a blue-to-red palette. The grid is then
 * scaled back up, and every even row is halved for a scanline look. The palette and grid sizes are
 * set once in the constructor from the first bitmap.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace WebCam
{
    class Thermography
    {
        int[] ther;
        int ther_width;
        int ther_height;
        int interval;
        int[] mask;

        double scale = 0.50;

        int black = unchecked((int)0xFF000000);

        int[] thermoColor = new int[256];

        public Thermography(WriteableBitmap wbm)
        {
            byte R = 0, G = 0, B = 0;

            // Five 51-step ramps of 5: B rises to 255, G rises to 255, B falls to 0, R rises to
            // 255, then G falls to 0. Entry 0 is dark blue, passing through cyan, green and yellow
            // to red at 254, and entry 255 repeats entry 254.
            for (int i = 0; i < thermoColor.Length; i++)
            {
                if (i < 51)
                {
                    B += 5;
                }
                else if (i < 102)
                {
                    G += 5;
                }
                else if (i < 153)
                {
                    B -= 5;
                }
                else if (i < 204)
                {
                    R += 5;
                }
                else if (i < 255)
                {
                    G -= 5;
                }

                thermoColor[i] = unchecked(black | (R << 16 & 0xffffff) | (G << 8 & 0xffff) | (B & 0xff));
            }

            ther_width = (int)(wbm.PixelWidth * scale);
            ther_height = (int)(wbm.PixelHeight * scale);

            ther = new int[ther_width * ther_height];

            // With scale 0.5 for an even width, interval is 2, so each cell is one pixel sampled
            // from a 2x2 block.
            interval = wbm.PixelWidth / ther_width;

            mask = new int[ther_width * ther_height];

        }

        public void update(int[] move, WriteableBitmap wbm)
        {
            create_mosaic(ther, wbm.Pixels, wbm.PixelWidth);
            create_mosaic(mask, move, wbm.PixelWidth);

            for (int i = 0; i < ther.Length; i++)
            {
                // The gray weights sum to 1024, so >>10 keeps the level within 0..255 and a valid
                // palette index.
                int bw = (306 * ((ther[i] >> 16) & 0xFF) + 601 * ((ther[i] >> 8) & 0xFF) + 117 * ((ther[i]) & 0xFF)) >> 10;
                if (mask[i] != 0)
                {
                    // Moving cells double and are capped at 255 (gray 100 becomes 200), while
                    // still cells halve (100 becomes 50). This pushes motion toward the red end of
                    // the palette.
                    bw *= 2;
                    if (bw > 255)
                    {
                        bw = 255;
                    }

                }
                else
                {
                    bw = (int)(bw * 0.5);
                }

                ther[i] = thermoColor[bw];
            }

            for (int y = 0; y < wbm.PixelHeight; y++)
            {
                int sy = (int)(y * scale);
                for (int x = 0; x < wbm.PixelWidth; x++)
                {
                    // Halving x and y maps each grid cell onto a 2x2 block of the output.
                    int sx = (int)(x * scale);

                    wbm.Pixels[x + wbm.PixelWidth * y] = ther[sx + ther_width * sy];

                    //scanline
                    if (y % 2 == 0)
                    {
                        int index = x + wbm.PixelWidth * y;

                        // Black's color channels are 0, so this blend halves each channel, e.g.
                        // 200 becomes 100, while alpha is kept.
                        wbm.Pixels[index] =
                            ((wbm.Pixels[index] >> 24 & 0xFF) << 24) |
                            (byte)((wbm.Pixels[index] >> 16 & 0xFF) * 0.5 + (black >> 16 & 0xFF) * 0.5) << 16 |
                            (byte)((wbm.Pixels[index] >> 8 & 0xFF) * 0.5 + (black >> 8 & 0xFF) * 0.5) << 8 |
                            (byte)((wbm.Pixels[index] & 0xFF) * 0.5 + (black & 0xFF) * 0.5);
                    }

                }
            }
        }

        /// <summary>
        /// Fills mosaic in place from the top-left pixel of each block; update ignores the returned
        /// reference.
        /// </summary>
        private int[] create_mosaic(int[] mosaic, int[] pixels, int width)
        {

            for (int y = 0; y < ther_height; y++)
            {
                for (int x = 0; x < ther_width; x++)
                {
                    mosaic[x + ther_width * y] = pixels[x * interval + width * (y * interval)];
                }
            }

            return mosaic;
        }
    }
}
