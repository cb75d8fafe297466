/*
 * Holds the shared sizes, fonts and colours used to lay out and paint Planaria components. Numbers
 * and strings are compile-time constants, while colours are static readonly fields because Color
 * cannot be const.
 */
using System.Drawing;

namespace GrasshopperAI.Utilities
{
    /// <summary>
    /// Shared UI constants for Planaria components.
    /// Centralizes styling and layout to ensure consistency and easier maintenance.
    /// </summary>
    public static class UIConstants
    {
        // --- Layout & Dimensions ---
        public const float GeneratorWidth = 200f;
        /// <summary>
        /// The sizes are floats so they feed GDI+ RectangleF maths directly; MaxPromptLength is the
        /// only int in this group.
        /// </summary>
        public const float GeneratorCapsuleHeight = 50f;
        public const float ScriptMinCapsuleHeight = 60f;
        public const float MinPromptHeight = 60f;
        public const int MaxPromptLength = 1000;

        public const float ButtonHeight = 24f;
        public const float StatusBarHeight = 20f;
        public const float ParamRowHeight = 20f;
        public const float ParamTopPadding = 10f;
        
        // Grip & Tree Access
        public const float GripRadius = 4f;
        /// <summary>
        /// A grip radius of 4 gives a circle 8 units across.
        /// </summary>
        public const float GripMargin = 6f;
        public const float TreeIconZoneWidth = 28f;
        
        // Logo
        public const float LogoSize = 32f;

        // Misc
        public const float InnerPadding = 6f;
        public const float VerticalSpacing = 4f;
        public const float CornerRadius = 5f;

        // --- Styling ---
        public const float OuterFrameCornerRadius = 8f;
        /// <summary>
        /// These two values work as a pair: four frames at an interval of 400 make a cycle of 1600.
        /// If the interval is in milliseconds, as WinForms timers use, one cycle takes 1.6 seconds.
        /// </summary>
        public const int AnimationInterval = 400;
        public const int AnimationFrameCount = 4;

        // Fonts
        public const string FontFamily = "Segoe UI";
        /// <summary>
        /// The status bar and the prompt share size 8.5, and buttons and parameter labels share
        /// size 9, all in the Segoe UI family.
        /// </summary>
        public const float FontSizeStatusBar = 8.5f;
        public const float FontSizePrompt = 8.5f;
        public const float FontSizeButton = 9f;
        public const float FontSizeParam = 9f;
        
        // --- Colors ---
        public static readonly Color BorderColorNormal = Color.FromArgb(40, 40, 40);
        public static readonly Color BackgroundColorNormal = Color.FromArgb(250, 250, 250);
        
        // Capsule (section around Set Params button)
        public static readonly Color CapsuleBackground = Color.White;
        public static readonly Color CapsuleBorder = Color.FromArgb(200, 200, 200);
        
        /// <summary>
        /// Each state pairs a dark border with a near-white background tint of the same hue. The
        /// error border uses the same RGB value as TextColorError.
        /// </summary>
        public static readonly Color BorderColorError = Color.FromArgb(180, 50, 50);
        public static readonly Color BackgroundColorError = Color.FromArgb(255, 248, 248);
        
        public static readonly Color BorderColorWarning = Color.FromArgb(180, 150, 50);
        public static readonly Color BackgroundColorWarning = Color.FromArgb(255, 253, 248);
        
        public static readonly Color BorderColorLocked = Color.FromArgb(120, 120, 120);
        public static readonly Color BackgroundColorLocked = Color.FromArgb(248, 248, 248);
        
        public static readonly Color BorderColorSelected = Color.FromArgb(80, 150, 80);

        // Text
        public static readonly Color TextColorPrimary = Color.FromArgb(40, 40, 40);
        public static readonly Color TextColorSecondary = Color.FromArgb(60, 60, 60);
        public static readonly Color TextColorPlaceholder = Color.FromArgb(150, 150, 150);
        public static readonly Color TextColorError = Color.FromArgb(180, 50, 50);

        // Buttons
        public static readonly Color ButtonBackground = Color.FromArgb(50, 50, 50);
        /// <summary>
        /// The loading state uses a lighter grey than the normal button background.
        /// </summary>
        public static readonly Color ButtonBackgroundLoading = Color.FromArgb(100, 100, 100);
        public static readonly Color ButtonTextColor = Color.White;

        // Grip
        public static readonly Color GripColorConnected = Color.FromArgb(80, 80, 80);
        public static readonly Color GripColorDisconnected = Color.FromArgb(180, 180, 180);
        public static readonly Color GripColorRequired = Color.FromArgb(200, 100, 100);
        
        // Locking / Disabling Overlay
        public static readonly Color OverlayColorLocked = Color.FromArgb(180, 140, 140, 140);
        public static readonly Color OverlayColorHidden = Color.FromArgb(120, 60, 60, 60);
    }
}
