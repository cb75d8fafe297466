using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Windows.Forms; // For Clipboard

namespace GrasshopperAI.Dev
{
    public static class ImageHelper
    {
        /// <summary>
        /// This limit applies to the encoded JPEG bytes before Base64. Base64 text is about a third
        /// larger, so 2 MB of bytes becomes roughly 2.7 MB of text.
        /// </summary>
        private const int MaxImageSize = 2 * 1024 * 1024; // 2MB limit for API
        private const int MaxDimension = 1920; // Resize if larger than this
        private const int ThumbnailSize = 60;

        /// <summary>
        /// Converts an image to Base64 string and creates a UI thumbnail
        /// </summary>
        public static (string base64, string mimeType, Image thumbnail) ProcessImage(Image original)
        {
            // 1. Resize if too large (to save tokens/bandwidth)
            Image resized = ResizeIfNeeded(original);

            // 2. Convert to Base64
            string base64;
            using (MemoryStream ms = new MemoryStream())
            {
                // For simplicity and size, JPEG is usually better for Vision tasks
                ImageCodecInfo jpgEncoder = GetEncoder(ImageFormat.Jpeg);
                EncoderParameters encoderParameters = new EncoderParameters(1);
                encoderParameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 80L);

                resized.Save(ms, jpgEncoder, encoderParameters);

                // If still too big, retry with lower quality
                if (ms.Length > MaxImageSize)
                {
                    // Empties the stream so the second encoding replaces the first instead of
                    // being appended after it.
                    ms.SetLength(0);
                    // There is only one retry. A result still over the limit at quality 50 is sent
                    // as it is.
                    encoderParameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 50L);
                    resized.Save(ms, jpgEncoder, encoderParameters);
                }

                byte[] imageBytes = ms.ToArray();
                base64 = Convert.ToBase64String(imageBytes);
            }

            // 3. Create Thumbnail for UI
            Image thumbnail = CreateThumbnail(original);

            // Cleanup resized if it's a new object
            if (resized != original)
            {
                // Only the resized copy is disposed here. The caller's original image is left
                // alone because the caller owns it.
                resized.Dispose();
            }

            // The MIME type is fixed because the payload is always JPEG-encoded above.
            return (base64, "image/jpeg", thumbnail);
        }

        public static Image GetImageFromClipboard()
        {
            if (Clipboard.ContainsImage())
            {
                return Clipboard.GetImage();
            }
            return null;
        }

        public static Image LoadImageFromFile(string path)
        {
            try
            {
                // Any load failure, such as a missing file or an unsupported format, returns null
                // instead of throwing. The returned image keeps the file locked until it is
                // disposed.
                return Image.FromFile(path);
            }
            catch
            {
                return null;
            }
        }

        private static Image ResizeIfNeeded(Image original)
        {
            if (original.Width <= MaxDimension && original.Height <= MaxDimension)
                return original;

            // The smaller ratio makes the longer side land exactly on MaxDimension and keeps the
            // aspect ratio. For example, 3840x2160 gives a ratio of 0.5, which becomes 1920x1080.
            float ratio = Math.Min((float)MaxDimension / original.Width, (float)MaxDimension / original.Height);
            int newWidth = (int)(original.Width * ratio);
            int newHeight = (int)(original.Height * ratio);

            Bitmap resized = new Bitmap(newWidth, newHeight);
            using (Graphics g = Graphics.FromImage(resized))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(original, 0, 0, newWidth, newHeight);
            }
            return resized;
        }

        private static Image CreateThumbnail(Image original)
        {
            // Calculate aspect-ratio aware dimensions
            float ratio = Math.Min((float)ThumbnailSize / original.Width, (float)ThumbnailSize / original.Height);
            // Clamps to 1 so very thin images stay drawable. For example, a 6000x10 image gives a
            // ratio of 0.01, so its height of 0.1 would otherwise truncate to 0.
            int w = Math.Max(1, (int)(original.Width * ratio));
            int h = Math.Max(1, (int)(original.Height * ratio));

            // Create 60x60 bitmap with background color (so it's not black in transparent images)
            Bitmap thumb = new Bitmap(ThumbnailSize, ThumbnailSize);
            using (Graphics g = Graphics.FromImage(thumb))
            {
                // Fills the margins left around content that is not square.
                g.Clear(Color.FromArgb(240, 240, 240)); // Light background

                g.InterpolationMode = InterpolationMode.HighQualityBicubic;

                // Center the image
                int x = (ThumbnailSize - w) / 2;
                // Centres the image in the tile. For example, 60x30 content gives x=0 and y=15.
                int y = (ThumbnailSize - h) / 2;

                g.DrawImage(original, x, y, w, h);
            }
            return thumb;
        }

        private static ImageCodecInfo GetEncoder(ImageFormat format)
        {
            ImageCodecInfo[] codecs = ImageCodecInfo.GetImageDecoders();
            foreach (ImageCodecInfo codec in codecs)
            {
                if (codec.FormatID == format.Guid)
                {
                    return codec;
                }
            }
            return null;
        }
    }
}
