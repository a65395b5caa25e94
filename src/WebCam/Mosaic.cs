/*
 * Pixelates moving areas over a stored background. update point-samples both the frame and the
 * motion map into grids one tenth the size, then rebuilds every pixel from its cell. A cell whose
 * motion sample is nonzero gives its sampled color, and any other cell lets the background pixel
 * through. Both grids are sized once from the constructor's bitmap.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace WebCam
{
    class Mosaic
    {
        int[] mask;
        int[] mosaic;

        int mosaic_width;
        int mosaic_height;

        int interval;

        double scale = 0.10;

        public Mosaic(WriteableBitmap wbm)
        {
            mosaic_width = (int)(wbm.PixelWidth * scale);
            mosaic_height = (int)(wbm.PixelHeight * scale);

            mosaic = new int[mosaic_width * mosaic_height];
            mask = new int[mosaic_width * mosaic_height];

            // For a 320x240 frame the grid is 32x24 and interval is 10, so each cell stands for a
            // 10x10 block.
            interval = wbm.PixelWidth / mosaic_width;
        }

        public void update(int[] move, int[] background, WriteableBitmap wbm)
        {
            mosaic = create_mosaic(mosaic, wbm.Pixels, wbm.PixelWidth);
            mask = create_mosaic(mask, move, wbm.PixelWidth);

            for (int y = 0; y < wbm.PixelHeight; y++)
            {
                // Pixels past the last whole cell (a size not a multiple of 10) take the last cell.
                int sy = Math.Min((int)(y * scale), mosaic_height - 1);
                for (int x = 0; x < wbm.PixelWidth; x++)
                {
                    int sx = Math.Min((int)(x * scale), mosaic_width - 1);
                    // Motion is judged only by the block's top-left sample in move, so a whole
                    // block is either mosaic or background.
                    if (mask[sx + mosaic_width * sy] != 0)
                    {
                        wbm.Pixels[x + wbm.PixelWidth * y] = mosaic[sx + mosaic_width * sy];
                    }
                    else
                    {
                        wbm.Pixels[x + wbm.PixelWidth * y] = background[x + wbm.PixelWidth * y];
                    }
                }
            }
        }

        private int[] create_mosaic(int[] mosaic, int[] pixels, int width)
        {

            for (int y = 0; y < mosaic_height; y++)
            {
                for (int x = 0; x < mosaic_width; x++)
                {
                    // Each cell takes the top-left pixel of its block rather than an average of
                    // the block.
                    mosaic[x + mosaic_width * y] = pixels[x * interval + width * (y * interval)];
                }
            }

            return mosaic;
        }
    }
}
