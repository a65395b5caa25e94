/*
 * Pairs a numeric ID with text that ToString returns.
 */
namespace valrevan.WebCam
{
   public  class Compression
    {
        public int ID;
        public string Text;

        public override string ToString()
        {
            return Text;
        }
    }
}
