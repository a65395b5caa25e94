/*
 * Renders the moving parts of a frame as text-like glyphs. update turns pixels flagged in move to
 * gray and the rest to black, then samples that image every 8 pixels into a 40x30 grid. It then
 * blacks out the frame and stamps an 8x8 glyph from a font strip for each cell bright enough to
 * pick a nonzero glyph. The font strip is loaded once from an embedded resource, and the buffers
 * are sized from the constructor's bitmap, so later frames must keep that size.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Resources;

namespace WebCam
{
    class AsciiArt
    {
        int[] blackwhite;
        int[] smallImage;

        Graphic fontImage;

        /// <summary>
        /// A grid of 40x30 cells at 8 pixels each covers 320x240, so sampling expects a frame at
        /// least that large; any area beyond it stays black.
        /// </summary>
        int smallWidth = 40;
        int smallHeight = 30;

        int fontSize = 8;
        int black = unchecked((int)0xFF000000);

        public AsciiArt(WriteableBitmap wbm)
        {
            fontImage = imageLoader(new Uri("Images/font.png", UriKind.RelativeOrAbsolute));

            blackwhite = new int[wbm.PixelWidth * wbm.PixelHeight];

            smallImage = new int[smallWidth * smallHeight];
        }

        public void update(int[] move, int[] background, WriteableBitmap wbm)
        {

            for (int i = 0; i < move.Length; i++)
            {
                // Gray uses weights 306, 601 and 117, which sum to 1024, so >>10 maps white to
                // 255. The level is copied into all three channels of blackwhite.
                if (move[i] != 0)
                {
                    //grayscale
                    int bw = (306 * ((wbm.Pixels[i] >> 16) & 0xFF) + 601 * ((wbm.Pixels[i] >> 8) & 0xFF) + 117 * ((wbm.Pixels[i]) & 0xFF)) >> 10;
                    blackwhite[i] = unchecked(black | (bw << 16 & 0xffffff) | (bw << 8 & 0xffff) | (bw & 0xff));
                }
                else
                {
                    blackwhite[i] = black;
                }
            }

            smallImage = create_mosaic(smallImage, blackwhite, wbm.PixelWidth);

            //当たり判定めんどうなので背景は黒で一旦つぶします。
            for (int i = 0; i < wbm.Pixels.Length; i++)
            {

                wbm.Pixels[i] = black;


            }

            for (int y = 0; y < smallHeight; y++)
            {
                for (int x = 0; x < smallWidth; x++)
                {
                    // The green channel holds the gray level, and dividing by 32 gives a glyph
                    // index of 0..7, e.g. gray 200 gives 6. Index 0 (gray under 32, which includes
                    // every non-moving cell) draws nothing and leaves black.
                    int bw_num = ((smallImage[x + smallWidth * y] >> 8 & 0xFF)) / 32;

                    if (bw_num != 0)
                    {
                        // Glyph n is the 8x8 square at x = n*8 in the font image's top row.
                        Graphic fontclip = clipPixel(fontImage, new RectInt(bw_num * fontSize, 0, fontSize, fontSize));

                        compositionPixel(wbm, fontclip, x * fontSize, y * fontSize);
                    }
                }
            }
        }

        /// <summary>
        /// Copies rect out of screen into a new Graphic in row order. Any source position outside
        /// screen leaves that pixel at 0.
        /// </summary>
        private Graphic clipPixel(Graphic screen, RectInt rect)
        {
            Graphic r = new Graphic();
            r.image = new int[rect.width * rect.height];
            r.width = rect.width;
            r.height = rect.height;

            int target = 0;

            for (int y = rect.y; y < rect.y + rect.height; y++)
            {
                for (int x = rect.x; x < rect.x + rect.width; x++)
                {
                    if (x < screen.width && x >= 0 && y < screen.height && y >= 0)
                    {
                        r.image[target] = screen.image[x + screen.width * y];
                    }

                    target++;
                }
            }

            return r;
        }

        /// <summary>
        /// Overwrites screen with target at the given position and clips the destination rectangle
        /// to the bitmap. srx and sry keep the unclipped origin so the source offset stays right
        /// after clipping. Whole pixels, alpha included, are copied without blending.
        /// </summary>
        private void compositionPixel(WriteableBitmap screen, Graphic target, int positionX, int positionY)
        {
            int stx, edx, sty, edy;

            int srx, sry;

            stx = positionX;
            edx = positionX + target.width;
            sty = positionY;
            edy = positionY + target.height;

            srx = stx;
            sry = sty;

            if (stx < 0)
            {
                stx = 0;
            }

            if (edx > screen.PixelWidth)
            {
                edx = screen.PixelWidth;
            }

            if (sty < 0)
            {
                sty = 0;
            }

            if (edy > screen.PixelHeight)
            {
                edy = screen.PixelHeight;
            }


            for (int y = sty; y < edy; y++)
            {

                for (int x = stx; x < edx; x++)
                {
                    screen.Pixels[x + y * screen.PixelWidth] = target.image[(x - srx) + ((y - sry) * target.width)];

                }
            }
        }

        /// <summary>
        /// Point-samples the top-left pixel of each 8x8 block: cell (x, y) reads pixels[x*8 +
        /// width*y*8]. No averaging is done.
        /// </summary>
        private int[] create_mosaic(int[] mosaic, int[] pixels, int width)
        {

            for (int y = 0; y < smallHeight; y++)
            {
                for (int x = 0; x < smallWidth; x++)
                {
                    mosaic[x + smallWidth * y] = pixels[x * fontSize + width * (y * fontSize)];
                }
            }

            return mosaic;
        }

        private Graphic imageLoader(Uri uri)
        {
            // Builds "/ShortName;component/Images/font.png" from the assembly's full name up to
            // its first comma.
            string assemblyname = Assembly.GetExecutingAssembly().FullName;
            string partname = assemblyname.Substring(0, assemblyname.IndexOf(','));
            Uri r = new Uri("/" + partname + ";component/" + uri.OriginalString, UriKind.RelativeOrAbsolute);
            StreamResourceInfo imginfo = Application.GetResourceStream(r);
            BitmapImage im = new System.Windows.Media.Imaging.BitmapImage();
            im.SetSource(imginfo.Stream);
            WriteableBitmap img = new WriteableBitmap(im);
            // The pixels are cloned while the bitmap is alive, and only then is the stream
            // disposed.
            Graphic g = new Graphic(img.PixelWidth, img.PixelHeight, (int[])img.Pixels.Clone());
            imginfo.Stream.Dispose();

            return g;
        }
    }
}
