/*
 * Draws a custom canvas panel for a DashboardComponent and handles clicks on it. The panel is a
 * small sign-in card while the user is logged out, and an account panel with plan badge, usage bar
 * and action buttons once logged in. Layout picks the panel size from the component's login state
 * and stores one rectangle per drawable element. Render paints those rectangles, and the mouse
 * handlers hit-test the same ones. The handlers also store a hover index on the component and send
 * clicks to login, logout, dashboard, billing, feedback or a login-code dialog. Login and the
 * dialogs run off the canvas thread and return to the UI thread through RhinoApp.InvokeOnUiThread.
 * Any change of login state calls ExpireLayout, so the panel size and rectangles are recomputed.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Rhino;
using GrasshopperAI.Components;
using GrasshopperAI.Utilities;

namespace GrasshopperAI.UI
{
    /// <summary>
    /// Replaces the default component box with a fixed-size panel, with all geometry held in canvas
    /// coordinates centred on Pivot.
    /// </summary>
    public class DashboardComponentAttributes : GH_ComponentAttributes
    {
        /// <summary>
        /// Logged-in panel size, while the sign-in card uses the smaller LoginPanel pair. Layout
        /// chooses between them, so changing either value moves every rectangle derived from the
        /// panel edges.
        /// </summary>
        private const int PanelWidth = 300;
        private const int PanelHeight = 260;
        private const int LoginPanelWidth = 200;
        private const int LoginPanelHeight = 160;
        /// <summary>
        /// Inset from every panel edge. With PanelWidth 300 it leaves a 272-wide content column,
        /// which LayoutDashboard splits into two 133-wide bottom buttons separated by the 6-unit
        /// ButtonGap.
        /// </summary>
        private const int Padding = 14;
        private const int ButtonGap = 6;
        private const int ButtonHeight = 30;
        private const float CornerRadius = 12f;
        private const float ButtonRadius = 6f;
        private const int HeaderHeight = 30;
        private const int DividerGap = 8;
        private const int SectionGap = 8;
        /// <summary>
        /// Height reserved for the usage block: RenderUsageBar puts the label at its top, the
        /// progress track from 16 to 24 and the reset text at 28.
        /// </summary>
        private const int UsageBarHeight = 44;

        private static readonly Color BgColor = Color.White;                             // bgPrimary
        private static readonly Color BorderColor = Color.FromArgb(30, 30, 30);          // textPrimary
        private static readonly Color TextColor = Color.FromArgb(30, 30, 30);            // textPrimary
        private static readonly Color SubTextColor = Color.FromArgb(100, 100, 100);      // textSecondary
        private static readonly Color AccentColor = Color.FromArgb(30, 30, 30);           // primary
        private static readonly Color DividerColor = Color.FromArgb(230, 230, 230);      // borderLight
        private static readonly Color ProgressBgColor = Color.FromArgb(230, 230, 230);
        private static readonly Color ProgressFillColor = Color.FromArgb(80, 80, 80);
        private static readonly Color FreePlanColor = Color.FromArgb(100, 100, 100);     // Gray
        private static readonly Color MaxPlanColor = Color.FromArgb(75, 75, 75);
        private static readonly Color ProPlanColor = Color.FromArgb(50, 50, 50);
        private static readonly Color EnterprisePlanColor = Color.FromArgb(30, 30, 30);
        private static readonly Color PartnerPlanColor = Color.FromArgb(217, 119, 6);    // Amber (partner badge)

        /// <summary>
        /// Rectangles recomputed by Layout. Render paints them and the mouse handlers test clicks
        /// against the same values, so each button is clicked where it is drawn. Rectangles for the
        /// other login state keep their last values, but they are only tested in the matching
        /// branch.
        /// </summary>
        private RectangleF _panelBounds;
        private RectangleF _headerBounds;
        private RectangleF _loginBtnBounds;
        private RectangleF _troubleLinkBounds;
        private RectangleF _logoutBtnBounds;
        private RectangleF _dashboardBtnBounds;
        private RectangleF _upgradeBtnBounds;
        private RectangleF _feedbackBtnBounds;
        private RectangleF _usageSectionBounds;

        /// <summary>
        /// Null when the owner is not a DashboardComponent, which is why reads go through
        /// null-conditional access and a null owner is treated as logged out.
        /// </summary>
        private DashboardComponent Comp => Owner as DashboardComponent;

        public DashboardComponentAttributes(DashboardComponent owner) : base(owner) { }

        /// <summary>
        /// Sizes the panel from the current login state and centres it on Pivot. ExpireLayout
        /// forces a new pass after sign-in or sign-out changes the required size.
        /// </summary>
        protected override void Layout()
        {
            // Converts the pivot to whole-number coordinates before the panel rectangle is derived
            // from it.
            Pivot = GH_Convert.ToPoint(Pivot);
            bool loggedIn = Comp?.IsLoggedIn ?? false;
            float width = loggedIn ? PanelWidth : LoginPanelWidth;
            float height = loggedIn ? PanelHeight : LoginPanelHeight;

            // Example: a logged-in pivot at (100, 100) gives a 300 by 260 panel from (-50, -30) to
            // (250, 230). Logged out, the same pivot gives 200 by 160 from (0, 20).
            _panelBounds = new RectangleF(
                Pivot.X - (width / 2),
                Pivot.Y - (height / 2),
                width,
                height);
            // Bounds is kept equal to the drawn panel, so the object's extent on the canvas
            // matches what is painted.
            Bounds = _panelBounds;

            if (loggedIn)
                LayoutDashboard();
            else
                LayoutLoginPanel();
        }

        /// <summary>
        /// Anchors the sign-in button and login-code link to the bottom edge. On the 160-tall card
        /// the button spans Bottom-84 to Bottom-44 and the link Bottom-36 to Bottom-20. The top
        /// stays free for the title and subtitle, which are drawn at fixed offsets.
        /// </summary>
        private void LayoutLoginPanel()
        {
            float actionHeight = 40;

            _loginBtnBounds = new RectangleF(
                _panelBounds.X + Padding,
                _panelBounds.Bottom - 70 - Padding,
                _panelBounds.Width - (Padding * 2),
                actionHeight);

            _troubleLinkBounds = new RectangleF(
                _panelBounds.X + Padding,
                _loginBtnBounds.Bottom + 8,
                _panelBounds.Width - (Padding * 2),
                16);
        }

        /// <summary>
        /// Stacks the header, upgrade row and usage block down from the top edge, and anchors the
        /// button rows to the bottom edge. With Y as the top of the 260-tall panel: header Y+14 to
        /// Y+44, upgrade Y+52 to Y+82, usage Y+90 to Y+134, Open Dashboard Y+180 to Y+210, and Sign
        /// Out and Feedback Y+216 to Y+246.
        /// </summary>
        private void LayoutDashboard()
        {
            float x = _panelBounds.X + Padding;
            float width = _panelBounds.Width - (Padding * 2);
            float halfBtnWidth = (width - ButtonGap) / 2;
            float y = _panelBounds.Y + Padding;

            // Header
            _headerBounds = new RectangleF(x, y, width, HeaderHeight);
            y += HeaderHeight + SectionGap;

            // Plan section (upgrade button)
            float planY = y;
            // The upgrade row is reserved even for plans that hide the button, so the usage block
            // sits at the same height for every plan.
            y += ButtonHeight + SectionGap;

            // Usage bars section
            _usageSectionBounds = new RectangleF(x, y, width, UsageBarHeight);

            // Bottom buttons: Logout, Feedback (bottom row), Dashboard (row above)
            float bottomY = _panelBounds.Bottom - Padding - ButtonHeight;
            _logoutBtnBounds = new RectangleF(x, bottomY, halfBtnWidth, ButtonHeight);
            _feedbackBtnBounds = new RectangleF(_logoutBtnBounds.Right + ButtonGap, bottomY, halfBtnWidth, ButtonHeight);
            // The dashboard row sits one button height plus ButtonGap above the bottom row and
            // spans the full content width.
            float row2Y = bottomY - ButtonHeight - ButtonGap;
            _dashboardBtnBounds = new RectangleF(x, row2Y, width, ButtonHeight);
            // Always laid out here. RenderPlanSection empties it for plans without an upgrade
            // button, and the next Layout restores it.
            _upgradeBtnBounds = new RectangleF(x, planY, width, ButtonHeight);
        }

        /// <summary>
        /// Paints only during the Objects channel pass, and draws nothing on any other channel.
        /// </summary>
        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            if (channel != GH_CanvasChannel.Objects) return;

            // The anti-aliasing and ClearType settings are saved here and restored at the end,
            // because the same Graphics object keeps drawing the rest of the canvas.
            var oldSmoothing = graphics.SmoothingMode;
            var oldTextHint = graphics.TextRenderingHint;

            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            // Uses the same login test as Layout, so the painted state matches the rectangles
            // computed for it.
            if (Comp?.IsLoggedIn == true)
                RenderDashboard(graphics);
            else
                RenderLoginPanel(graphics);

            graphics.SmoothingMode = oldSmoothing;
            graphics.TextRenderingHint = oldTextHint;
        }

        /// <summary>
        /// Paints the sign-in card: rounded background and border, centred title and subtitle, the
        /// sign-in button, the login-code link and the version tag.
        /// </summary>
        private void RenderLoginPanel(Graphics g)
        {
            using (var path = UIGraphicsHelper.CreateRoundedRectanglePath(_panelBounds, CornerRadius))
            {
                using (var bgBrush = new SolidBrush(BgColor))
                    g.FillPath(bgBrush, path);
                using (var borderPen = new Pen(BorderColor, 2))
                    g.DrawPath(borderPen, path);
            }

            using (var titleFont = new Font("Segoe UI", 14, FontStyle.Bold))
            using (var textBrush = new SolidBrush(TextColor))
            {
                // Centre alignment with a point origin centres the text horizontally on the
                // panel's middle x.
                var titleFormat = new StringFormat { Alignment = StringAlignment.Center };
                g.DrawString("Planaria", titleFont, textBrush,
                    _panelBounds.X + (_panelBounds.Width / 2),
                    _panelBounds.Y + Padding + 5, titleFormat);
            }

            using (var subFont = new Font("Segoe UI", 9))
            using (var subBrush = new SolidBrush(SubTextColor))
            {
                var subFormat = new StringFormat { Alignment = StringAlignment.Center };
                g.DrawString("Sign in to use Planaria", subFont, subBrush,
                    _panelBounds.X + (_panelBounds.Width / 2),
                    _panelBounds.Y + Padding + 32, subFormat);
            }

            // While a login is running, the button greys out and its label changes.
            // RespondToMouseDown also ignores clicks on it until IsLoggingIn clears.
            bool isLoggingIn = Comp?.IsLoggingIn ?? false;
            Color loginBtnColor = isLoggingIn ? Color.FromArgb(200, 200, 200) : AccentColor;
            Color loginTextColor = Color.White;
            string loginText = isLoggingIn ? "Signing in..." : "Sign in with Google";

            using (var btnPath = UIGraphicsHelper.CreateRoundedRectanglePath(_loginBtnBounds, ButtonRadius))
            using (var btnBrush = new SolidBrush(loginBtnColor))
                g.FillPath(btnBrush, btnPath);
            using (var btnFont = new Font("Segoe UI", 10, FontStyle.Bold))
            using (var btnTextBrush = new SolidBrush(loginTextColor))
            {
                var btnFormat = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                g.DrawString(loginText, btnFont, btnTextBrush, _loginBtnBounds, btnFormat);
            }

            // RespondToMouseMove sets index 6 when the pointer is over the link rectangle. Hover
            // underlines the text and switches its colour.
            bool isTroubleHover = Comp?.HoverButtonIndex == 6;
            using (var troubleFont = new Font("Segoe UI", 8, isTroubleHover ? FontStyle.Underline : FontStyle.Regular))
            using (var troubleBrush = new SolidBrush(isTroubleHover ? Color.FromArgb(59, 130, 246) : Color.FromArgb(100, 100, 100)))
            {
                var troubleFormat = new StringFormat { Alignment = StringAlignment.Center };
                g.DrawString("Use login code",
                    troubleFont, troubleBrush,
                    _troubleLinkBounds.X + (_troubleLinkBounds.Width / 2), _troubleLinkBounds.Y, troubleFormat);
            }

            string versionText = "v" + (Comp?.PluginVersion ?? "?");
            using (var versionFont = new Font("Segoe UI", 7))
            using (var versionBrush = new SolidBrush(Color.FromArgb(150, 150, 150)))
            {
                // Far alignment right-aligns the version text to the panel's inner right edge,
                // with its top at Bottom-Padding.
                var versionFormat = new StringFormat { Alignment = StringAlignment.Far };
                g.DrawString(versionText, versionFont, versionBrush,
                    _panelBounds.Right - Padding, _panelBounds.Bottom - Padding, versionFormat);
            }
        }

        /// <summary>
        /// Paints the logged-in background, then each section in top-to-bottom order, all
        /// positioned from the rectangles LayoutDashboard stored.
        /// </summary>
        private void RenderDashboard(Graphics g)
        {
            // Background
            using (var path = UIGraphicsHelper.CreateRoundedRectanglePath(_panelBounds, CornerRadius))
            {
                using (var bgBrush = new SolidBrush(BgColor))
                    g.FillPath(bgBrush, path);
                using (var borderPen = new Pen(BorderColor, 2))
                    g.DrawPath(borderPen, path);
            }

            RenderHeader(g);
            RenderPlanSection(g);
            RenderUsageBars(g);
            RenderFooterButtons(g);
        }

        private void RenderHeader(Graphics g)
        {
            var userData = Comp?.UserData;
            // The display name falls back to the email, and then to the literal User when both are
            // missing.
            string userName = userData?.Name ?? Comp?.UserEmail ?? "User";
            string plan = userData?.Plan ?? "free";
            // Capitalises only the first character of the plan key for the badge text: pro becomes
            // Pro and enterprise becomes Enterprise.
            string planName = char.ToUpper(plan[0]) + plan.Substring(1);
            bool isPartner = plan == "partner";
            // Any key other than max, pro, enterprise and partner, including free, gets the gray
            // free colour.
            Color planColor = plan == "max" ? MaxPlanColor : plan == "pro" ? ProPlanColor : plan == "enterprise" ? EnterprisePlanColor : isPartner ? PartnerPlanColor : FreePlanColor;

            // Avatar circle placeholder
            float avatarSize = 28;
            var avatarRect = new RectangleF(_headerBounds.X, _headerBounds.Y + 2, avatarSize, avatarSize);
            using (var avatarBrush = new SolidBrush(Color.FromArgb(240, 240, 240)))
                g.FillEllipse(avatarBrush, avatarRect);
            using (var avatarPen = new Pen(Color.FromArgb(200, 200, 200), 1))
                g.DrawEllipse(avatarPen, avatarRect);

            // Avatar initial
            string initial = !string.IsNullOrEmpty(userName) ? userName.Substring(0, 1).ToUpper() : "U";
            using (var initialFont = new Font("Segoe UI", 10, FontStyle.Bold))
            using (var initialBrush = new SolidBrush(Color.FromArgb(100, 100, 100)))
            {
                var initialFormat = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                g.DrawString(initial, initialFont, initialBrush, avatarRect, initialFormat);
            }

            // Username
            using (var nameFont = new Font("Segoe UI", 9.5f, FontStyle.Bold))
            using (var nameBrush = new SolidBrush(TextColor))
            {
                g.DrawString(userName, nameFont, nameBrush,
                    avatarRect.Right + 8, _headerBounds.Y + 7);
            }

            // Plan badge
            float badgeWidth = 50;
            // The 50 by 20 badge is right-aligned inside the header, 5 units below its top.
            var badgeRect = new RectangleF(
                _headerBounds.Right - badgeWidth,
                _headerBounds.Y + 5,
                badgeWidth, 20);
            using (var badgePath = UIGraphicsHelper.CreateRoundedRectanglePath(badgeRect, 4))
            {
                // Partner gets an outlined badge with amber text, and every other plan gets a
                // solid fill with white text.
                if (isPartner)
                {
                    // Partner badge: white background with amber border
                    using (var badgeBrush = new SolidBrush(Color.White))
                        g.FillPath(badgeBrush, badgePath);
                    using (var badgePen = new Pen(PartnerPlanColor, 1.5f))
                        g.DrawPath(badgePen, badgePath);
                }
                else
                {
                    using (var badgeBrush = new SolidBrush(planColor))
                        g.FillPath(badgeBrush, badgePath);
                }
            }
            using (var badgeFont = new Font("Segoe UI", 7.5f, FontStyle.Bold))
            using (var badgeTextBrush = new SolidBrush(isPartner ? PartnerPlanColor : Color.White))
            {
                var badgeFormat = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                g.DrawString(planName, badgeFont, badgeTextBrush, badgeRect, badgeFormat);
            }

            // Divider
            using (var divPen = new Pen(DividerColor, 1))
            {
                // The divider sits 4 units below the header, inside the SectionGap before the
                // upgrade row.
                float divY = _headerBounds.Bottom + 4;
                g.DrawLine(divPen, _headerBounds.X, divY, _headerBounds.Right, divY);
            }
        }

        /// <summary>
        /// Shows the upgrade button only for the free and pro plan keys.
        /// </summary>
        private void RenderPlanSection(Graphics g)
        {
            string plan = Comp?.UserData?.Plan ?? "free";

            if (plan == "free" || plan == "pro")
            {
                // RespondToMouseMove sets index 4 for upgrade hover, and hover darkens the fill
                // slightly.
                bool upgHover = Comp?.HoverButtonIndex == 4;
                using (var upgPath = UIGraphicsHelper.CreateRoundedRectanglePath(_upgradeBtnBounds, ButtonRadius))
                using (var upgBrush = new SolidBrush(upgHover ? Color.FromArgb(50, 50, 50) : AccentColor))
                    g.FillPath(upgBrush, upgPath);
                using (var upgFont = new Font("Segoe UI", 9, FontStyle.Bold))
                using (var upgTextBrush = new SolidBrush(Color.White))
                {
                    var upgFormat = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                    g.DrawString("Upgrade to Pro", upgFont, upgTextBrush, _upgradeBtnBounds, upgFormat);
                }
            }
            else
            {
                // Emptying the rectangle lets the mouse handlers skip the upgrade button through
                // their IsEmpty checks for plans that do not show it.
                _upgradeBtnBounds = RectangleF.Empty;
            }
        }

        /// <summary>
        /// Draws one usage bar across the full content width at the top of the usage section. With
        /// null UsageData, only the label and the empty track are drawn.
        /// </summary>
        private void RenderUsageBars(Graphics g)
        {
            var usage = Comp?.UsageData;

            RenderUsageBar(g, "Usage",
                usage?.Usage, _usageSectionBounds.Y, _usageSectionBounds.Width);
        }

        private void RenderUsageBar(Graphics g, string label, UsageDetails usage, float y, float width)
        {
            float x = _panelBounds.X + Padding;

            // Label
            using (var labelFont = new Font("Segoe UI", 8))
            using (var labelBrush = new SolidBrush(SubTextColor))
                g.DrawString(label, labelFont, labelBrush, x, y);

            // Value text
            if (usage != null)
            {
                string valueText;
                // Limits above one million show as Unlimited, just like the IsUnlimited flag. The
                // fill step below applies the same test, so no fill is drawn for them.
                if (usage.IsUnlimited || usage.Limit > 1000000)
                    valueText = "Unlimited";
                else
                    valueText = $"{usage.Used} / {usage.Limit}";

                using (var valFont = new Font("Segoe UI", 8))
                using (var valBrush = new SolidBrush(SubTextColor))
                {
                    var valFormat = new StringFormat { Alignment = StringAlignment.Far };
                    g.DrawString(valueText, valFont, valBrush, x + width, y, valFormat);
                }
            }

            // Progress bar background
            var barBgRect = new RectangleF(x, y + 16, width, 8);
            using (var barBgPath = UIGraphicsHelper.CreateRoundedRectanglePath(barBgRect, 4))
            using (var barBgBrush = new SolidBrush(ProgressBgColor))
                g.FillPath(barBgBrush, barBgPath);

            // Progress bar fill
            if (usage != null && !usage.IsUnlimited && usage.Limit <= 1000000)
            {
                // Percentage is capped at 100 so the fill never passes the track. For example, 45
                // on a 272-wide track gives a fill 122.4 units wide.
                double pct = Math.Min(usage.Percentage, 100) / 100.0;
                float fillWidth = (float)(barBgRect.Width * pct);
                // A zero or negative fill is skipped, so no empty rounded path is built.
                if (fillWidth > 0)
                {
                    var barFillRect = new RectangleF(barBgRect.X, barBgRect.Y, fillWidth, barBgRect.Height);
                    using (var barFillPath = UIGraphicsHelper.CreateRoundedRectanglePath(barFillRect, 4))
                    using (var barFillBrush = new SolidBrush(ProgressFillColor))
                        g.FillPath(barFillBrush, barFillPath);
                }
            }

            // Reset time
            if (usage != null && usage.ResetsIn > 0)
            {
                string resetText = FormatResetTime(usage.ResetsIn);
                using (var resetFont = new Font("Segoe UI", 7))
                using (var resetBrush = new SolidBrush(Color.FromArgb(150, 150, 150)))
                    g.DrawString("Resets in " + resetText, resetFont, resetBrush, x, y + 28);
            }
        }

        /// <summary>
        /// Uses the largest unit that fits, and integer division truncates the result. For example,
        /// 45 gives 45s, 150 gives 2m, 3599 gives 59m, 7200 gives 2h and 200000 gives 2d.
        /// </summary>
        private string FormatResetTime(int seconds)
        {
            if (seconds < 60) return $"{seconds}s";
            if (seconds < 3600) return $"{seconds / 60}m";
            if (seconds < 86400) return $"{seconds / 3600}h";
            return $"{seconds / 86400}d";
        }

        private void RenderFooterButtons(Graphics g)
        {
            // One centred format is shared by all three button labels.
            var stringFmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };

            // Open Dashboard — dedicated top row
            bool dashHover = Comp?.HoverButtonIndex == 3;
            using (var dashPath = UIGraphicsHelper.CreateRoundedRectanglePath(_dashboardBtnBounds, ButtonRadius))
            using (var dashBrush = new SolidBrush(dashHover ? Color.FromArgb(50, 50, 50) : AccentColor))
                g.FillPath(dashBrush, dashPath);
            using (var dashFont = new Font("Segoe UI", 9, FontStyle.Bold))
            using (var dashText = new SolidBrush(Color.White))
                g.DrawString("Open Dashboard", dashFont, dashText, _dashboardBtnBounds, stringFmt);

            // Logout | Feedback — bottom row
            bool logoutHover = Comp?.HoverButtonIndex == 1;
            using (var logoutPath = UIGraphicsHelper.CreateRoundedRectanglePath(_logoutBtnBounds, ButtonRadius))
            {
                using (var logoutBrush = new SolidBrush(logoutHover ? Color.FromArgb(245, 245, 245) : Color.White))
                    g.FillPath(logoutBrush, logoutPath);
                using (var logoutPen = new Pen(Color.FromArgb(200, 200, 200), 1))
                    g.DrawPath(logoutPen, logoutPath);
            }
            using (var logoutFont = new Font("Segoe UI", 8))
            using (var logoutTextBrush = new SolidBrush(SubTextColor))
                g.DrawString("Sign Out", logoutFont, logoutTextBrush, _logoutBtnBounds, stringFmt);

            // Feedback button
            bool feedbackHover = Comp?.HoverButtonIndex == 5;
            using (var feedbackPath = UIGraphicsHelper.CreateRoundedRectanglePath(_feedbackBtnBounds, ButtonRadius))
            {
                using (var feedbackBrush = new SolidBrush(feedbackHover ? Color.FromArgb(245, 245, 245) : Color.White))
                    g.FillPath(feedbackBrush, feedbackPath);
                using (var feedbackPen = new Pen(Color.FromArgb(200, 200, 200), 1))
                    g.DrawPath(feedbackPen, feedbackPath);
            }
            using (var feedbackFont = new Font("Segoe UI", 8))
            using (var feedbackTextBrush = new SolidBrush(SubTextColor))
                g.DrawString("Feedback", feedbackFont, feedbackTextBrush, _feedbackBtnBounds, stringFmt);

            // Version label at bottom left
            string versionText = "v" + (Comp?.PluginVersion ?? "?");
            // Drawn near the bottom-left corner with its top at Bottom-Padding.
            using (var versionFont = new Font("Segoe UI", 7))
            using (var versionBrush = new SolidBrush(Color.FromArgb(150, 150, 150)))
                g.DrawString(versionText, versionFont, versionBrush, _panelBounds.X + Padding, _panelBounds.Bottom - Padding);
        }

        /// <summary>
        /// Handles only left clicks. Other buttons, and left clicks outside every active rectangle,
        /// fall through to the base handler.
        /// </summary>
        public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            if (e.Button != MouseButtons.Left) return base.RespondToMouseDown(sender, e);

            // When Comp is null, !Comp?.IsLoggedIn yields null and ?? true turns that into the
            // logged-out branch. The else branch therefore always has a non-null Comp.
            if (!Comp?.IsLoggedIn ?? true)
            {
                // Clicks on the sign-in button are ignored while a login is already running, so
                // repeated clicks do not start parallel logins.
                if (_loginBtnBounds.Contains(e.CanvasLocation) && Comp != null && !Comp.IsLoggingIn)
                {
                    StartLogin();
                    sender.Refresh();
                    return GH_ObjectResponse.Handled;
                }
                if (_troubleLinkBounds.Contains(e.CanvasLocation))
                {
                    OpenPluginCodeDialog();
                    sender.Refresh();
                    return GH_ObjectResponse.Handled;
                }
            }
            else
            {
                if (_logoutBtnBounds.Contains(e.CanvasLocation))
                {
                    // Logout changes the panel size, so the layout is expired before the refresh
                    // to shrink back to the sign-in card.
                    Comp.Logout();
                    ExpireLayout();
                    sender.Refresh();
                    return GH_ObjectResponse.Handled;
                }
                if (_dashboardBtnBounds.Contains(e.CanvasLocation))
                {
                    // Dashboard, billing and feedback clicks return without a refresh because they
                    // do not change what the panel draws.
                    Comp.OpenDashboard();
                    return GH_ObjectResponse.Handled;
                }
                // The IsEmpty test matters because RenderPlanSection empties this rectangle for
                // plans with no upgrade button.
                if (!_upgradeBtnBounds.IsEmpty && _upgradeBtnBounds.Contains(e.CanvasLocation))
                {
                    Comp.OpenBilling();
                    return GH_ObjectResponse.Handled;
                }
                if (_feedbackBtnBounds.Contains(e.CanvasLocation))
                {
                    OpenFeedbackPopup();
                    return GH_ObjectResponse.Handled;
                }
            }

            return base.RespondToMouseDown(sender, e);
        }

        /// <summary>
        /// Finds the button under the pointer, testing in the same order as the click handler, and
        /// stores its index on the component for the renderers to read. -1 means no button.
        /// </summary>
        public override GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            int oldIndex = Comp?.HoverButtonIndex ?? -1;
            int newIndex = -1;

            if (!Comp?.IsLoggedIn ?? true)
            {
                if (_loginBtnBounds.Contains(e.CanvasLocation)) newIndex = 0;
                else if (_troubleLinkBounds.Contains(e.CanvasLocation)) newIndex = 6;
            }
            else
            {
                if (_logoutBtnBounds.Contains(e.CanvasLocation)) newIndex = 1;
                else if (_dashboardBtnBounds.Contains(e.CanvasLocation)) newIndex = 3;
                else if (!_upgradeBtnBounds.IsEmpty && _upgradeBtnBounds.Contains(e.CanvasLocation)) newIndex = 4;
                else if (_feedbackBtnBounds.Contains(e.CanvasLocation)) newIndex = 5;
            }

            // Repaints only when the hovered button changes and the component allows a refresh, so
            // moving within one button causes no redraw.
            if (Comp != null && newIndex != oldIndex)
            {
                Comp.HoverButtonIndex = newIndex;
                if (Comp.CanRefreshUI())
                    sender.Refresh();
            }
            return base.RespondToMouseMove(sender, e);
        }

        /// <summary>
        /// Swallows double clicks inside the panel, so only double clicks outside it reach the base
        /// handler.
        /// </summary>
        public override GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            if (_panelBounds.Contains(e.CanvasLocation))
                return GH_ObjectResponse.Handled;
            return base.RespondToMouseDoubleClick(sender, e);
        }

        private void StartLogin()
        {
            // Runs the login on the thread pool so the canvas stays responsive.
            // ConfigureAwait(false) keeps the continuation off the UI thread, so every UI effect
            // is sent back through RhinoApp.InvokeOnUiThread.
            System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    bool success = await Comp.StartLoginAsync().ConfigureAwait(false);
                    if (success)
                    {
                        Rhino.RhinoApp.InvokeOnUiThread(new Action(() =>
                        {
                            // A successful login switches the component to logged in, so the
                            // layout is expired to grow the panel to the dashboard size.
                            ExpireLayout();
                            Instances.ActiveCanvas?.Refresh();
                        }));
                    }
                    else
                    {
                        // Shows the auth service's last error when one exists, otherwise a generic
                        // message.
                        string errorMsg = GrasshopperAI.Auth.AuthService.Instance.GetLastAuthError() ?? "Login failed. Please try the Plugin Code option instead.";
                        Rhino.RhinoApp.InvokeOnUiThread(new Action(() =>
                        {
                            MessageBox.Show(errorMsg + "\n\nTip: Click 'Use Plugin Code' for an alternative login method.",
                                "Login Failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }));
                    }
                }
                catch (Exception ex)
                {
                    Rhino.RhinoApp.InvokeOnUiThread(new Action(() =>
                    {
                        MessageBox.Show("An error occurred during login. Please try the Plugin Code option instead.\n\nError: " + ex.Message,
                            "Login Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }));
                }
            });
        }

        /// <summary>
        /// Shows the feedback form on its own single-threaded apartment thread, as Windows Forms
        /// dialogs require, so ShowDialog blocks that thread instead of the canvas. The background
        /// flag lets the process exit while the dialog is open, and an exception ends the thread
        /// without a message.
        /// </summary>
        private void OpenFeedbackPopup()
        {
            var thread = new System.Threading.Thread(() =>
            {
                try
                {
                    using (var form = new FeedbackForm(Comp))
                    {
                        form.ShowDialog();
                    }
                }
                catch (Exception) { }
            });
            thread.SetApartmentState(System.Threading.ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Uses the same threading as the feedback popup. After the login-code dialog closes with a
        /// successful login, the layout is expired on the UI thread so the panel switches to the
        /// dashboard size.
        /// </summary>
        private void OpenPluginCodeDialog()
        {
            var thread = new System.Threading.Thread(() =>
            {
                try
                {
                    using (var form = new PluginCodeForm())
                    {
                        form.ShowDialog();
                        if (form.LoginSuccess)
                        {
                            Rhino.RhinoApp.InvokeOnUiThread(new Action(() =>
                            {
                                ExpireLayout();
                                Instances.ActiveCanvas?.Refresh();
                            }));
                        }
                    }
                }
                catch (Exception) { }
            });
            thread.SetApartmentState(System.Threading.ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
        }
    }
}
