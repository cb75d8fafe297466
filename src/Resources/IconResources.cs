/*
 * Supplies component icons at 24 and 64 pixels from PNGs embedded in the assembly. Each property
 * loads its bitmap on first read and caches it in a static field, so every caller shares the same
 * Bitmap object. LoadEmbeddedIcon reads the manifest resource and copies or rescales it to a
 * square of the requested size. It falls back to a drawn placeholder when the resource is absent
 * or loading throws. AreIconsEmbedded and GetDiagnosticInfo inspect the resource names to report
 * which icons are present.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;

namespace GrasshopperAI.Resources
{
    /// <summary>
    /// Resource management for embedded icons.
    /// Loads icons from embedded resources to avoid filesystem paths.
    /// Icons are designed for 24x24 (standard) and 64x64 (high-DPI) displays.
    /// </summary>
    public static class IconResources
    {
        /// <summary>
        /// These caches are filled on first access. A null value, left when placeholder creation
        /// fails, makes the next read try loading again.
        /// </summary>
        private static Bitmap _aiGeneratorIcon;
        private static Bitmap _aiScriptIcon;
        private static Bitmap _dashboardIcon;
        private static Bitmap _aiGeneratorIconHD;
        private static Bitmap _aiScriptIconHD;
        private static Bitmap _dashboardIconHD;
        
        /// <summary>
        /// Side length for the HD variants; the standard properties pass 24 directly.
        /// </summary>
        private const int HD_SIZE = 64;
        
        /// <summary>
        /// Standard 24x24 icon for AI Generator component.
        /// </summary>
        public static Bitmap AIGeneratorIcon
        {
            get
            {
                if (_aiGeneratorIcon == null)
                {
                    _aiGeneratorIcon = LoadEmbeddedIcon("ai-generator-icon.png", 24);
                }
                return _aiGeneratorIcon;
            }
        }
        
        /// <summary>
        /// Standard 24x24 icon for AI Script component.
        /// </summary>
        public static Bitmap AIScriptIcon
        {
            get
            {
                if (_aiScriptIcon == null)
                {
                    _aiScriptIcon = LoadEmbeddedIcon("ai-script-icon.png", 24);
                }
                return _aiScriptIcon;
            }
        }

        /// <summary>
        /// Standard 24x24 icon for Dashboard component.
        /// </summary>
        public static Bitmap DashboardIcon
        {
            get
            {
                if (_dashboardIcon == null)
                {
                    _dashboardIcon = LoadEmbeddedIcon("dashboard-icon.png", 24);
                }
                return _dashboardIcon;
            }
        }
        
        /// <summary>
        /// High-DPI 64x64 icon for AI Generator component.
        /// </summary>
        public static Bitmap AIGeneratorIconHD
        {
            get
            {
                if (_aiGeneratorIconHD == null)
                {
                    // Uses the same source file as the 24-pixel icon, scaled separately, so both
                    // sizes come from one PNG.
                    _aiGeneratorIconHD = LoadEmbeddedIcon("ai-generator-icon.png", HD_SIZE);
                }
                return _aiGeneratorIconHD;
            }
        }
        
        /// <summary>
        /// High-DPI 64x64 icon for AI Script component.
        /// </summary>
        public static Bitmap AIScriptIconHD
        {
            get
            {
                if (_aiScriptIconHD == null)
                {
                    _aiScriptIconHD = LoadEmbeddedIcon("ai-script-icon.png", HD_SIZE);
                }
                return _aiScriptIconHD;
            }
        }

        /// <summary>
        /// High-DPI 64x64 icon for Dashboard component.
        /// </summary>
        public static Bitmap DashboardIconHD
        {
            get
            {
                if (_dashboardIconHD == null)
                {
                    _dashboardIconHD = LoadEmbeddedIcon("dashboard-icon.png", HD_SIZE);
                }
                return _dashboardIconHD;
            }
        }
        
        /// <summary>
        /// Loads an icon from embedded resources.
        /// </summary>
        private static Bitmap LoadEmbeddedIcon(string fileName, int targetSize)
        {
            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                // The lookup needs the exact manifest name, for example
                // GrasshopperAI.Resources.dashboard-icon.png. A different namespace or folder
                // gives a null stream and therefore a placeholder.
                string resourceName = $"GrasshopperAI.Resources.{fileName}";
                
                using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream != null)
                    {
                        using (Bitmap original = new Bitmap(stream))
                        {
                            if (original.Width == targetSize && original.Height == targetSize)
                            {
                                // An image already at the exact size is copied, because original
                                // is disposed when its using block ends.
                                return new Bitmap(original);
                            }
                            
                            // Any other size is drawn stretched into a targetSize square without
                            // keeping the aspect ratio. For example, a 128x64 source becomes
                            // 24x24, with its width scaled by 0.1875 and its height by 0.375.
                            Bitmap resized = new Bitmap(targetSize, targetSize);
                            using (Graphics g = Graphics.FromImage(resized))
                            {
                                // The high-quality bicubic settings matter most when shrinking,
                                // for example from a 256-pixel source down to 24.
                                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                                g.SmoothingMode = SmoothingMode.HighQuality;
                                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                                g.CompositingQuality = CompositingQuality.HighQuality;
                                g.DrawImage(original, 0, 0, targetSize, targetSize);
                            }
                            return resized;
                        }
                    }
                    else
                    {
                        return CreatePlaceholderIcon(targetSize);
                    }
                }
            }
            catch (Exception)
            {
                // Silent failure
                return CreatePlaceholderIcon(targetSize);
            }
        }
        
        /// <summary>
        /// Creates a placeholder icon if the embedded resource is not found.
        /// </summary>
        private static Bitmap CreatePlaceholderIcon(int size)
        {
            try
            {
                // The returned bitmap belongs to the caller, which here is the icon cache.
                Bitmap bitmap = new Bitmap(size, size);
                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    // Blue gradient background
                    using (LinearGradientBrush background = new LinearGradientBrush(
                        new Rectangle(0, 0, size, size),
                        Color.FromArgb(100, 150, 255),
                        Color.FromArgb(50, 100, 200),
                        45f))
                    {
                        g.FillRectangle(background, 0, 0, size, size);
                    }
                    
                    // Draw "AI" text
                    float fontSize = size / 3f;
                    // The font size is a third of the side: 8 for 24 pixels and about 21.3 for 64.
                    // This Font constructor measures in points, so the glyphs come out larger than
                    // that many pixels.
                    using (Font font = new Font("Arial", fontSize, FontStyle.Bold))
                    using (SolidBrush brush = new SolidBrush(Color.White))
                    {
                        string text = "AI";
                        SizeF textSize = g.MeasureString(text, font);
                        // Centring uses the box from MeasureString, which includes padding, so the
                        // visible letters sit near the centre but not exactly on it.
                        float x = (size - textSize.Width) / 2;
                        float y = (size - textSize.Height) / 2;
                        g.DrawString(text, font, brush, x, y);
                    }
                }
                return bitmap;
            }
            catch
            {
                // Any drawing failure yields null. The properties return that null, and the
                // diagnostics report it as Missing.
                return null;
            }
        }
        
        /// <summary>
        /// Checks if icons are properly embedded in the assembly.
        /// </summary>
        public static bool AreIconsEmbedded()
        {
            var assembly = Assembly.GetExecutingAssembly();
            var resourceNames = assembly.GetManifestResourceNames();
            
            bool hasGenerator = false;
            bool hasScript = false;
            bool hasDashboard = false;
            
            // Matches by substring on the name stem, so any resource whose name contains the stem
            // counts, whatever its namespace or extension. All three stems must be found for the
            // method to return true.
            foreach (var name in resourceNames)
            {
                if (name.Contains("ai-generator-icon")) hasGenerator = true;
                if (name.Contains("ai-script-icon")) hasScript = true;
                if (name.Contains("dashboard-icon")) hasDashboard = true;
            }
            
            return hasGenerator && hasScript && hasDashboard;
        }
        
        /// <summary>
        /// Gets diagnostic information about embedded resources.
        /// </summary>
        public static string GetDiagnosticInfo()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            string[] resourceNames = assembly.GetManifestResourceNames();
            
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine("Icon Resources Diagnostic:");
            sb.AppendLine($"Assembly: {assembly.GetName().Name}");
            sb.AppendLine($"Embedded Resources Count: {resourceNames.Length}");
            sb.AppendLine();
            
            sb.AppendLine("Available Resources:");
            foreach (string name in resourceNames)
            {
                sb.AppendLine($"  - {name}");
            }
            
            sb.AppendLine();
            sb.AppendLine("Icon Status:");
            // Reading these properties loads and caches the icons as a side effect. A placeholder
            // is non-null, so these lines show Loaded whenever any bitmap exists; the Using
            // Placeholders line is the one that reflects whether the resources are embedded.
            sb.AppendLine($"  AI Generator Icon: {(AIGeneratorIcon != null ? "✓ Loaded" : "✗ Missing")}");
            sb.AppendLine($"  AI Script Icon: {(AIScriptIcon != null ? "✓ Loaded" : "✗ Missing")}");
            sb.AppendLine($"  Dashboard Icon: {(DashboardIcon != null ? "✓ Loaded" : "✗ Missing")}");
            sb.AppendLine($"  Using Placeholders: {(!AreIconsEmbedded() ? "Yes" : "No")}");
            
            return sb.ToString();
        }
    }
}
