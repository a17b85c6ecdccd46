using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace BRIRONIX.Img.Util
{
    public static class ImgConvert
    {
        /// <summary>
        /// The number of pages of a TIFF (or frames of another image) held in bytes.
        /// </summary>
        public static int GetFrameCount(byte[] bytes)
        {
            using (Image image = Image.FromStream(new MemoryStream(bytes)))
            {
                return image.GetFrameCount(new FrameDimension(image.FrameDimensionsList[0]));
            }
        }
    }
}
