namespace valrevan.WebCam
{
    /// <summary>
    /// Holds a width, height and frame rate, and labels the resolution by width alone.
    /// </summary>
    public class Resolution
    {
        public int Width;
        public int Height;
        public int FrameRate;

        public override string ToString()
        {
            // Checks run in order: exactly 640 first, then above 1900 before above 640. So 1280
            // gives "Hight" and 1920 gives "HD 1080p".
            if (Width == 640)
            {
                return "Normal";
            }
            else if (Width > 1900)
            {
                return "HD 1080p";
            }
            else if (Width > 640)
            {
                return "Hight";
            }
            else if (Width < 640)
            {
                return "Low";
            }
            return "undefined" ;
        }
    }
}
