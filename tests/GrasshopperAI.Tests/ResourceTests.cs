/*
 * Checks that a 3840x2160 bitmap comes back as a 1920x1080 base64 JPEG with a square thumbnail,
 * and that embedded icons load at fixed sizes and are listed in the diagnostic text.
 */
using System;
using System.Drawing;
using System.IO;
using GrasshopperAI.Dev;
using GrasshopperAI.Resources;
using Xunit;

namespace GrasshopperAI.Tests
{
    public class ResourceTests
    {
        [Fact]
        public void ProcessImageResizesEncodesJpegAndMakesAThumbnail()
        {
            using (var large = new Bitmap(3840, 2160))
            {
                var (base64, mime, thumbnail) = ImageHelper.ProcessImage(large);
                Assert.Equal("image/jpeg", mime);
                // Decoding the base64 back into an image is the only way to check the encoded
                // size; 3840x2160 halved is 1920x1080.
                using (var decoded = Image.FromStream(new MemoryStream(Convert.FromBase64String(base64))))
                    Assert.Equal(new Size(1920, 1080), decoded.Size);
                // The thumbnail is a padded square tile, not a copy with the same aspect ratio.
                Assert.Equal(new Size(60, 60), thumbnail.Size);
                // 60x34 content centred in the tile leaves the light background above it
                Assert.Equal(Color.FromArgb(240, 240, 240).ToArgb(), ((Bitmap)thumbnail).GetPixel(30, 5).ToArgb());
            }
        }

        [Fact]
        public void IconsAreEmbeddedAndReported()
        {
            Assert.True(IconResources.AreIconsEmbedded());
            Assert.Equal(new Size(24, 24), IconResources.AIScriptIcon.Size);
            Assert.Equal(new Size(64, 64), IconResources.DashboardIconHD.Size);
            // The test expects the diagnostic text to list each embedded resource name on an
            // indented line.
            var info = IconResources.GetDiagnosticInfo();
            Assert.Contains("  - GrasshopperAI.Resources.ai-script-icon.png", info);
            Assert.Contains("Using Placeholders: No", info);
        }
    }
}
