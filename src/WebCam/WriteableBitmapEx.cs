/*
 * Small pixel containers. Graphic holds a row-major ARGB int array with its width and height, and
 * RectInt is an integer rectangle used to cut regions out of a Graphic.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace WebCam
{
    public class Graphic
    {
        public int[] image;
        public int width;
        public int height;
        /// <summary>
        /// Leaves image null and both sizes 0, so the caller must set all three fields.
        /// </summary>
        public Graphic()
        {

        }

        public Graphic(int width, int height)
        {
            this.width = width;
            this.height = height;
            image = new int[width * height];
        }

        /// <summary>
        /// Keeps the given array itself, so later changes to that array show in this Graphic.
        /// </summary>
        public Graphic(int width, int height, int[] image)
        {
            this.width = width;
            this.height = height;
            this.image = image;
        }
    }

    public struct RectInt
    {
        public int x;
        public int y;
        public int width;
        public int height;

        public RectInt(int x, int y, int width, int height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }
}
