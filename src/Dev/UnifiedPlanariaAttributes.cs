/*
 * Draws and drives a chat-style Grasshopper component on the canvas: a status bar, a capsule
 * carrying the input and output parameters, a collapsible chat history, and an input box with
 * send, mode and image buttons. Layout computes every rectangle from the pivot, the owner's
 * parameter counts and its chat history. Render reads those rectangles, and the mouse handlers
 * hit-test against them and against the message areas recorded during the last render. Typing
 * happens in a WinForms TextBox laid over the canvas, whose text and height feed back into layout.
 * Sending passes text and an attached image to the owner's ProcessChat and animates a status line
 * until its completion callback runs.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper;
using GrasshopperAI.Resources;
using GrasshopperAI.Utilities;

namespace GrasshopperAI.Dev
{
    /// <summary>
    /// 統一版 Planaria 元件 UI
    /// 包含：
    /// - 芥丸與參數組合
    /// - 對話區收合切換列
    /// - 輸入框與聊天歷史
    /// </summary>
    public class UnifiedPlanariaAttributes : GrasshopperAI.UI.BaseComponentAttributes
    {

        // ========================================================================
        // CONSTANTS
        // ========================================================================
        private const float ComponentWidth = 340f;
        /// <summary>
        /// The chat area's height is clamped between these two values; content taller than the
        /// maximum scrolls inside it.
        /// </summary>
        private const float ChatHistoryMinHeight = 300f;
        private const float ChatHistoryMaxHeight = 500f;
        private const float BubblePadding = 8f;          // 左右留白 8px
        private const float BubbleMargin = 8f;           // 上下留白 8px
        private const float BubbleRadius = 12f;          // 12px 圓角
        /// <summary>
        /// Used as the height of the status bar, the collapse bar and each parameter row, and as
        /// the margin used when culling messages outside the chat area.
        /// </summary>
        private const float ChatToggleHeight = 20f;
        /// <summary>
        /// Counted in the text width of every message, so changing it rewraps every message and
        /// changes their measured heights.
        /// </summary>
        private const float ScrollbarWidth = 8f;
        private const float ScrollbarPadding = 4f;
        private const float SendButtonSize = 26f;        // 發送按鈕尺寸
        private const float ThinkModeButtonWidth = 42f;  // 圖片/Think 模式按鈕寬度
        private const float ThinkModeButtonHeight = 22f; // 圖片/Think 模式按鈕高度
        private const float AddImageButtonSize = 26f;    // 新增圖片按鈕尺寸
        private const float ThumbnailSize = 60f;         // 縮略圖尺寸
        /// <summary>
        /// Minimum height of the input box; typed text can grow it up to 120 units.
        /// </summary>
        private const float InputBoxHeight = 36f;        // 輸入框基礎高度
        private const float InputBoxPadding = 6f;
        /// <summary>
        /// Used both for drawing message text and for every measurement of it; the two must agree,
        /// or scrolling and hit areas drift away from what is drawn.
        /// </summary>
        private const float MessageFontSize = 9f;
        private const float RoleLabelFontSize = 7.5f;
        // Color constants based on UI mockup
        private static readonly Color UserBubbleColor = Color.FromArgb(55, 55, 60);      // Dark gray/black
        private static readonly Color UserTextColor = Color.White;                       // White text
        private static readonly Color AssistantTextColor = Color.FromArgb(45, 45, 50);   // Dark text
        private static readonly Color AccentColor = Color.FromArgb(55, 55, 60);          // Dark accent
        private static readonly Color RoleLabelUserColor = Color.FromArgb(120, 120, 130);
        private static readonly Color RoleLabelAssistantColor = Color.FromArgb(100, 100, 110);
        
        // ========================================================================
        // UI BOUNDS
        // ========================================================================
        private RectangleF _statusBarBounds;
        private RectangleF _componentCapsuleBounds;
        private RectangleF _chatHistoryBounds;
        private RectangleF _chatToggleBounds;
        private RectangleF _inputBoxBounds;
        private RectangleF _inputTextBounds;
        private RectangleF _sendButtonBounds;
        private RectangleF _thinkModeButtonBounds;
        private RectangleF _addImageButtonBounds;
        /// <summary>
        /// Empty when no image is attached or when the chat is collapsed.
        /// </summary>
        private RectangleF _imageThumbnailBounds;
        /// <summary>
        /// Set only by RenderImageThumbnail and reset when the image is cleared, so the remove
        /// button can be hit only after a render has drawn it.
        /// </summary>
        private RectangleF _thumbnailRemoveBounds;

        // ========================================================================
        // STATE
        // ========================================================================
        private string _inputText = "";
        /// <summary>
        /// True from a submit until ProcessChat's completion callback or a cancel. It turns the
        /// send button into a stop button and blocks further submits.
        /// </summary>
        private bool _isProcessing;
        private bool _useThinkMode;  // Think/Flash 模式
        /// <summary>
        /// Also set on Enter, so a click on the send button (by then a stop button) within
        /// CancelSafetyDelayMs after either kind of submit is ignored.
        /// </summary>
        private DateTime _lastSubmitTime = DateTime.MinValue;  // 防止雙重提交
        private const int CancelSafetyDelayMs = 1000;  // 取消操作安全延遲（毫秒）
        /// <summary>
        /// True while the overlay TextBox exists; RenderInputBox then skips painting the text so it
        /// does not show under the control.
        /// </summary>
        private bool _isInputBoxActive;
        private bool _isChatCollapsed;
        /// <summary>
        /// Zero or negative. At 0 the chat shows the newest message; at -(content height - visible
        /// height) it shows the top. Example: 800 of content in a 484 visible area gives a range of
        /// -316 to 0.
        /// </summary>
        private float _chatScrollOffset;
        /// <summary>
        /// Measured height of all messages plus padding. CalculateChatHeight writes it during
        /// layout and RecalculateTotalChatHeight during rendering; the wheel and scrollbar handlers
        /// read it.
        /// </summary>
        private float _totalChatHeight;
        /// <summary>
        /// Single word shown with animated dots while processing, derived from the status strings
        /// in SubmitMessage.
        /// </summary>
        private string _processingStatus = "Thinking";
        /// <summary>
        /// Frame counter advanced by the timer; the status line draws one more dot than its value.
        /// </summary>
        private int _thinkingDots;
        private System.Windows.Forms.Timer _thinkingTimer;
        /// <summary>
        /// Input box height in canvas units. It is set from the TextBox text and reset to
        /// InputBoxHeight on submit.
        /// </summary>
        private float _dynamicInputHeight = InputBoxHeight;  // 動態輸入框高度
        private bool _isDraggingScrollbar;
        /// <summary>
        /// Mouse Y and scroll offset captured when a scrollbar drag starts; each move is applied
        /// relative to these rather than accumulated.
        /// </summary>
        private float _scrollbarDragStartY;
        private float _scrollOffsetAtDragStart;
        /// <summary>
        /// Thumb rectangle from the last render. It is empty when the content fits, which turns off
        /// dragging.
        /// </summary>
        private RectangleF _scrollbarBounds;
        /// <summary>
        /// The overlay control while editing, null otherwise. It is added to the canvas's Controls
        /// and is removed and disposed by RemoveInputTextBox.
        /// </summary>
        private TextBox _activeInputBox;
        /// <summary>
        /// Canvas whose MouseWheel event currently has OnCanvasMouseWheel attached; paired with
        /// _isMouseWheelSubscribed.
        /// </summary>
        private GH_Canvas _subscribedCanvas;
        
        // Pending image attachment
        private Image _pendingImageThumbnail;      // 縮略圖
        private string _pendingImageBase64;        // Base64 編碼
        private string _pendingImageMimeType;      // MIME 類型
        
        // 文字選取狀態
        private bool _isSelectingText;                    // 是否正在選取文字
        /// <summary>
        /// Index into _messageBounds, which lists only the messages drawn in the last render, in
        /// drawing order. It therefore counts visible messages, not history entries.
        /// </summary>
        private int _selectionMessageIndex = -1;          // 正在選取的訊息索引
        /// <summary>
        /// Character offsets into the message content. They may come in either order and are sorted
        /// whenever the selection is read or drawn.
        /// </summary>
        private int _selectionStartChar = -1;             // 選取起始字符索引
        private int _selectionEndChar = -1;               // 選取結束字符索引
        private PointF _selectionStartPoint;              // 選取起始點（螢幕座標）
        private string _selectedText = "";                // 目前選取的文字
        /// <summary>
        /// Rebuilt on every chat render. Each entry holds a message's content with the rectangle
        /// used for hit-testing, copying and selection: the bubble for a user message, the text
        /// rectangle for an assistant message.
        /// </summary>
        private List<(RectangleF bounds, string content)> _messageBounds = new List<(RectangleF, string)>();  // 訊息氣泡區域
        
        // 複製成功標記
        private int _copiedMessageIndex = -1;             // 剛複製的訊息索引（用於顯示成功狀態）
        private DateTime _copiedMessageTime;              // 複製成功的時間
        /// <summary>
        /// Guards SubscribeToMouseWheel, which runs on every render, against attaching the handler
        /// twice.
        /// </summary>
        private bool _isMouseWheelSubscribed;
        
        /// <summary>
        /// 外部讀取的思考模式 ("medium" 或 "high")
        /// </summary>
        public string ThinkingMode => _useThinkMode ? "high" : "medium";


        /// <summary>
        /// 建立思考動畫計時器。
        /// </summary>

        public UnifiedPlanariaAttributes(UnifiedPlanariaComponent owner) : base(owner)
        {
            // The timer only advances the dot counter and repaints; SubmitMessage starts it and
            // the completion callback stops it.
            _thinkingTimer = new System.Windows.Forms.Timer();
            _thinkingTimer.Interval = UIConstants.AnimationInterval; // 動畫速度
            _thinkingTimer.Tick += (s, e) => 
            {
                // Wraps to zero after UIConstants.AnimationFrameCount ticks, so the status line
                // cycles from one dot up to that many.
                _thinkingDots = (_thinkingDots + 1) % UIConstants.AnimationFrameCount;
                // Repaints whichever canvas is active, which need not be the one holding this
                // component.
                var canvas = Instances.ActiveCanvas;
                canvas?.Refresh();
            };
        }
        
        /// <summary>
        /// Null when the owner is another type; every method that needs the component returns early
        /// in that case.
        /// </summary>
        private UnifiedPlanariaComponent OwnerComponent => Owner as UnifiedPlanariaComponent;
        
        // ========================================================================
        // LAYOUT
        // ========================================================================
        protected override void Layout()
        {
            // Stacks the parts top to bottom from the pivot: the status bar, the capsule 4 below
            // it, and the collapse bar 4 below that. When expanded, the chat history follows
            // directly, then an optional thumbnail strip and the input box. The outer frame adds 6
            // on every side.
            var component = OwnerComponent;
            if (component == null) return;

            float width = ComponentWidth;
            
            // Counts are at least 1 here so that a component with no parameters still gets a
            // capsule; the parameter layout methods use the raw counts.
            int inputCount = Math.Max(component.Params.Input.Count, 1);
            int outputCount = Math.Max(component.Params.Output.Count, 1);
            int rowCount = Math.Max(inputCount, outputCount);
            // One 20-unit row per parameter plus one extra row, never under 50. Example: 3 inputs
            // and 2 outputs give max(50, 3 * 20 + 20) = 80; one of each gives max(50, 40) = 50.
            float capsuleHeight = Math.Max(50f, rowCount * ChatToggleHeight + ChatToggleHeight);
            // The pivot is the top centre of the component; the 340-wide body is centred on it.
            float x = Pivot.X - width / 2f;
            float y = Pivot.Y;
            
            // 1. 狀態列
            _statusBarBounds = new RectangleF(x, y, width, ChatToggleHeight);
            
            // 2. 芥丸膠囊
            _componentCapsuleBounds = new RectangleF(x, _statusBarBounds.Bottom + 4, width, capsuleHeight);
            
            // 3. 對話區收合切換列
            _chatToggleBounds = new RectangleF(x, _componentCapsuleBounds.Bottom + 4, width, ChatToggleHeight);

            // When collapsed, every chat and input rectangle is emptied, so hit tests on them fail
            // and the thumbnail is not drawn; the frame then ends 6 below the collapse bar.
            if (_isChatCollapsed)
            {
                _chatHistoryBounds = RectangleF.Empty;
                _imageThumbnailBounds = RectangleF.Empty;
                _inputBoxBounds = RectangleF.Empty;
                _inputTextBounds = RectangleF.Empty;
                _sendButtonBounds = RectangleF.Empty;
                _thinkModeButtonBounds = RectangleF.Empty;
                _addImageButtonBounds = RectangleF.Empty;
                OuterFrameBounds = new RectangleF(x - 6, y - 6, width + 12, _chatToggleBounds.Bottom - y + 12);
            }
            else
            {
                // 4. 對話視窗
                float chatHeight = CalculateChatHeight();
                // CalculateChatHeight also stores the full content height in _totalChatHeight,
                // which the scroll handlers read before the next render.
                _chatHistoryBounds = new RectangleF(x, _chatToggleBounds.Bottom, width, chatHeight);

                // 5. 圖片縮略圖（如有附加圖片，放在對話視窗底部、輸入框上方）
                float thumbnailAreaHeight = 0f;
                float inputY = _chatHistoryBounds.Bottom + 4;
                
                // An attached image inserts a 72-unit strip (a 60 thumbnail plus 12 padding)
                // between the chat and the input box, pushing the box down.
                if (_pendingImageThumbnail != null)
                {
                    thumbnailAreaHeight = ThumbnailSize + 12; // 縮圖 + Padding
                    _imageThumbnailBounds = new RectangleF(x + 6, inputY + 6, ThumbnailSize, ThumbnailSize);
                }
                else
                {
                    _imageThumbnailBounds = RectangleF.Empty;
                }

                // 輸入框使用動態高度
                float currentInputHeight = Math.Max(InputBoxHeight, _dynamicInputHeight);
                float inputBoxY = inputY + thumbnailAreaHeight;
                // The box is never shorter than InputBoxHeight, even if _dynamicInputHeight is
                // lower.
                _inputBoxBounds = new RectangleF(x, inputBoxY, width, currentInputHeight);

                // 發送按鈕 (右下角)
                _sendButtonBounds = new RectangleF(
                    _inputBoxBounds.Right - SendButtonSize - 6,
                    _inputBoxBounds.Bottom - SendButtonSize - 6,
                    SendButtonSize,
                    SendButtonSize
                );

                // 模式切換按鈕
                _thinkModeButtonBounds = new RectangleF(
                    _sendButtonBounds.Left - ThinkModeButtonWidth - 4,
                    _inputBoxBounds.Bottom - ThinkModeButtonHeight - 6 - 2,
                    ThinkModeButtonWidth,
                    ThinkModeButtonHeight
                );
                
                // 新增圖片按鈕 (Left of Think Toggle)
                _addImageButtonBounds = new RectangleF(
                    _thinkModeButtonBounds.Left - AddImageButtonSize - 4,
                    _inputBoxBounds.Bottom - AddImageButtonSize - 6,
                    AddImageButtonSize,
                    AddImageButtonSize
                );

                // 輸入文字區域
                float rightArea = 118;
                // The buttons are placed from the right edge inward: send sits 6 from the edge,
                // the mode button 4 left of it, and the image button 4 left of that, taking 6 + 26
                // + 4 + 42 + 4 + 26 = 108 units. rightArea of 118 keeps the text 10 clear of them.
                // Example: the text width is 340 - 118 - 6 = 216, and its height is the box height
                // minus 12.
                _inputTextBounds = new RectangleF(
                    x + 6,
                    _inputBoxBounds.Top + 6,  // Padding 6
                    width - rightArea - 6,
                    currentInputHeight - BubbleRadius
                );
                // The frame reaches 6 below the input box, so its height grows with the chat
                // height, the thumbnail strip and the typed text.
                OuterFrameBounds = new RectangleF(x - 6, y - 6, width + 12, _inputBoxBounds.Bottom - y + 12);
            }

            // Bounds covers the whole drawn body, so canvas hit tests and selection use this large
            // rectangle.
            Bounds = OuterFrameBounds;
            
            // 6. 參數
            LayoutInputParams();
            // Both parameter layouts read _componentCapsuleBounds computed above, so they must run
            // after it.
            LayoutOutputParams();
        }
        
        /// <summary>
        /// 佈局左側輸入參數
        /// </summary>
        private void LayoutInputParams()
        {
            var component = OwnerComponent;
            if (component == null) return;
            
            // Raw counts here, so with no parameters on either side the loop runs zero times.
            int inputCount = component.Params.Input.Count;
            int outputCount = component.Params.Output.Count;
            int rowCount = Math.Max(inputCount, outputCount);
            
            // 固定每行高度為 ChatToggleHeight 20px，與右側一致
            float paramRowHeight = ChatToggleHeight;
            float paramBlockHeight = rowCount * paramRowHeight;
            float inputBlockHeight = inputCount * paramRowHeight;
            
            // 參數塊在芥丸內垂直居中
            float blockStartOffset = (paramBlockHeight - inputBlockHeight) / 2f;
            // verticalCenterOffset centres the whole parameter block in the capsule. Layout makes
            // the capsule exactly one row taller than the block unless the 50 minimum applies, so
            // the offset is 0 for two or more rows and 5 for a single row (50 against 20 + 20).
            float capsuleTopWithOffset = ChatToggleHeight + rowCount * paramRowHeight;
            float verticalCenterOffset = (_componentCapsuleBounds.Height - capsuleTopWithOffset) / 2f;
            
            // The exposed point sits 10 inside the capsule's left edge; each row rectangle runs
            // from there to 20 short of the capsule centre, leaving the middle for the icon.
            float exposedX = _componentCapsuleBounds.Left + 6 + 4;  // Padding 6 + extra 4
            float clusterX = _componentCapsuleBounds.Left + _componentCapsuleBounds.Width / 2f - 16 - 4;
            
            // Example: 2 inputs beside 3 outputs give a 60-high block and a 40-high input block,
            // so the inputs start 10 lower. With a capsule of 80 the centring offset is 0, the
            // input rows centre at Top + 30 and Top + 50, and the outputs at Top + 20, 40 and 60.
            for (int i = 0; i < inputCount; i++)
            {
                var param = component.Params.Input[i];
                if (param.Attributes != null)
                {
                    // 外露點 Y 座標
                    float exposedY = _componentCapsuleBounds.Top + paramRowHeight / 2f + verticalCenterOffset + blockStartOffset + i * paramRowHeight + paramRowHeight / 2f;
                    
                    // The parameter's own Bounds and Pivot are overwritten on every layout;
                    // RenderParameters later reads the Pivot to draw the dot, tags and name at
                    // this row.
                    param.Attributes.Bounds = new RectangleF(
                        exposedX,
                        exposedY - paramRowHeight / 2f,
                        clusterX - exposedX,
                        paramRowHeight
                    );
                    param.Attributes.Pivot = new PointF(exposedX, exposedY);
                }
                // 狀態標籤會在 RenderParameters 中直接繪製
            }
        }
        
        /// <summary>
        /// 佈局右側輸出參數
        /// </summary>
        private void LayoutOutputParams()
        {
            var component = OwnerComponent;
            if (component == null) return;
            
            int inputCount = component.Params.Input.Count;
            int outputCount = component.Params.Output.Count;
            int rowCount = Math.Max(inputCount, outputCount);
            
            // 固定每行高度為 ChatToggleHeight 20px，與左側一致
            float paramRowHeight = ChatToggleHeight;
            float paramBlockHeight = rowCount * paramRowHeight;
            float outputBlockHeight = outputCount * paramRowHeight;
            
            // 參數塊在芥丸內垂直居中
            float blockStartOffset = (paramBlockHeight - outputBlockHeight) / 2f;
            float capsuleTopWithOffset = ChatToggleHeight + rowCount * paramRowHeight;
            float verticalCenterOffset = (_componentCapsuleBounds.Height - capsuleTopWithOffset) / 2f;
            
            // Mirror of the inputs: the exposed point sits 10 inside the right edge, and each row
            // runs from 20 right of the capsule centre to that point.
            float exposedX = _componentCapsuleBounds.Right - 6 - 4;  // Padding 6 + extra 4
            float clusterX = _componentCapsuleBounds.Left + _componentCapsuleBounds.Width / 2f + 16 + 4;
            
            for (int i = 0; i < outputCount; i++)
            {
                var param = component.Params.Output[i];
                if (param.Attributes != null)
                {
                    // 外露點 Y 座標
                    float exposedY = _componentCapsuleBounds.Top + paramRowHeight / 2f + verticalCenterOffset + blockStartOffset + i * paramRowHeight + paramRowHeight / 2f;
                    
                    param.Attributes.Bounds = new RectangleF(
                        clusterX,
                        exposedY - paramRowHeight / 2f,
                        exposedX - clusterX,
                        paramRowHeight
                    );
                    // The pivot is the right end of the row, where the output dot is drawn.
                    param.Attributes.Pivot = new PointF(exposedX, exposedY);
                }
                // 狀態標籤會在 RenderParameters 中直接繪製
            }
        }
        
        /// <summary>
        /// Estimates the chat area height from the owner's history before anything is drawn,
        /// measuring text with a throwaway 1 x 1 bitmap's Graphics because Layout has none. The sum
        /// repeats the one in RecalculateTotalChatHeight; both must match the drawing loop in
        /// RenderChatHistory, or the scroll range will not fit what is drawn.
        /// </summary>
        private float CalculateChatHeight()
        {
            var history = OwnerComponent?.ChatHistory;
            // An empty history keeps the minimum height and leaves _totalChatHeight as it was.
            if (history == null || history.Count == 0)
                return ChatHistoryMinHeight;

            float contentHeight = BubblePadding; // Top Padding
            // 340 - 16 - 8 - 4 = 312 units of text width, the same as availableTextWidth in
            // RenderChatHistory.
            float availableWidth = ComponentWidth - 16 - ScrollbarWidth - 4;
            float roleLabelHeight = 16;

            using (var bmp = new Bitmap(1, 1))
            using (var g = Graphics.FromImage(bmp))
            using (var font = new Font("Segoe UI", MessageFontSize))
            {
                foreach (var msg in history)
                {
                    if (msg.Role == ChatRole.User)
                    {
                        // User bubble is max 75% width, with 16px text padding
                        float maxBubbleWidth = availableWidth * 0.75f;
                        // Text wraps at the bubble's maximum width less its 16 of padding: 312 *
                        // 0.75 = 234, so 218.
                        var textSize = g.MeasureString(msg.Content, font, (int)(maxBubbleWidth - 16));
                        // Each user message adds a 16-high label row, its text, 16 of bubble
                        // padding, any image with its gap, and 8 below.
                        float textHeight = textSize.Height + 16 + ImageAreaHeight(msg, textSize.Height);
                        contentHeight += roleLabelHeight + textHeight + BubblePadding;
                    }
                    else
                    {
                        // Assistant text has no padding/bubble
                        var textSize = g.MeasureString(msg.Content, font, (int)availableWidth);
                        // Assistant text adds 4 under its measured height, plus the label row and
                        // 8 below.
                        float bubbleHeight = textSize.Height + 4;
                        contentHeight += roleLabelHeight + bubbleHeight + BubblePadding;
                    }
                }
                
                // Leaves room for the animated status line drawn after the last message.
                if (_isProcessing)
                    contentHeight += 24f;
            }
            
            // Example: 650 of content gives a 500-high chat area that scrolls, while 120 gives 300
            // with empty space below the messages.
            _totalChatHeight = contentHeight;
            
            // Container height is clamped between min and max, then scrolls
            return Math.Max(ChatHistoryMinHeight, Math.Min(contentHeight, ChatHistoryMaxHeight));
        }
        
        /// <summary>
        /// The height a user message's image takes in its bubble, with the 6 px gap when text
        /// follows; zero without an image.
        /// </summary>
        private static float ImageAreaHeight(ChatMessage msg, float textHeight)
        {
            float imageHeight = ScaledImageSize(msg).Height;
            // The 6-unit gap separates image and text, so it is added only when the text height is
            // positive. Example: a 60-high image gives 66 with text and 60 without.
            return imageHeight > 0 ? imageHeight + (textHeight > 0 ? 6 : 0) : 0;
        }
        
        /// <summary>
        /// A user message's image as drawn in its bubble; empty without an image.
        /// </summary>
        private static SizeF ScaledImageSize(ChatMessage msg)
        {
            // Both the flag and a non-null thumbnail are required; otherwise the size is empty and
            // no image space is reserved.
            if (!msg.HasImage || msg.ImageThumbnail == null) return SizeF.Empty;
            const float maxImageSize = 80f;
            // The image is fitted inside an 80 x 80 square keeping its aspect ratio, and the scale
            // may exceed 1. Example: 160 x 120 scales by min(0.5, 0.67) = 0.5 to 80 x 60, and 40 x
            // 20 scales by 2 to 80 x 40.
            float scale = Math.Min(maxImageSize / msg.ImageThumbnail.Width, maxImageSize / msg.ImageThumbnail.Height);
            return new SizeF(msg.ImageThumbnail.Width * scale, msg.ImageThumbnail.Height * scale);
        }
        
        /// <summary>
        /// Runs at the start of each chat render with the render's Graphics, so the scroll range
        /// reflects the history at draw time even if it changed since the last layout. Unlike
        /// CalculateChatHeight, it sets the height to 0 for an empty history.
        /// </summary>
        private void RecalculateTotalChatHeight(Graphics graphics)
        {
            var history = OwnerComponent?.ChatHistory;
            if (history == null || history.Count == 0)
            {
                _totalChatHeight = 0;
                return;
            }
            
            float contentHeight = BubblePadding;
            float availableWidth = ComponentWidth - 16 - ScrollbarWidth - 4;
            float roleLabelHeight = 16;
            
            using (var font = new Font("Segoe UI", MessageFontSize))
            {
                foreach (var msg in history)
                {
                    if (msg.Role == ChatRole.User)
                    {
                        float maxBubbleWidth = availableWidth * 0.75f;
                        var textSize = graphics.MeasureString(msg.Content, font, (int)(maxBubbleWidth - 16));
                        float textHeight = textSize.Height + 16 + ImageAreaHeight(msg, textSize.Height);
                        contentHeight += roleLabelHeight + textHeight + BubblePadding;
                    }
                    else
                    {
                        var textSize = graphics.MeasureString(msg.Content, font, (int)availableWidth);
                        float bubbleHeight = textSize.Height + 4;
                        contentHeight += roleLabelHeight + bubbleHeight + BubblePadding;
                    }
                }
                
                if (_isProcessing)
                    contentHeight += 24f;
            }
            
            _totalChatHeight = contentHeight;
        }
        
        /// <summary>
        /// 計算輸入框的動態高度
        /// </summary>
        private float CalculateInputHeight(string text)
        {
            // Empty or whitespace-only text keeps the base height.
            if (string.IsNullOrWhiteSpace(text))
                return InputBoxHeight;
            
            try
            {
                using (var font = new Font("Segoe UI", MessageFontSize))
                {
                    // 輸入框文字可用寬度
                    int availableWidth = 280;
                    if (availableWidth < 50) availableWidth = 50;
                    
                    // Measured with TextRenderer at a fixed width of 280, with WordBreak so lines
                    // wrap as in a multiline TextBox. Example: text 45 high gives 45 + 12 + 8 =
                    // 65, inside the 36 to 120 range.
                    var textSize = TextRenderer.MeasureText(
                        text, 
                        font,
                        new Size(availableWidth, int.MaxValue),
                        TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl
                    );
                    
                    // 總高度 = 文字高度 + Padding
                    float contentHeight = textSize.Height + BubbleRadius + 8;
                    
                    // 限制最大高度
                    float maxHeight = 120f;
                    return Math.Max(InputBoxHeight, Math.Min(contentHeight, maxHeight));
                }
            }
            catch
            {
                // Any failure while measuring falls back to the base height.
                return InputBoxHeight;
            }
        }
        
        /// <summary>
        /// 更新輸入框 Bounds 並同步位置 (當視圖縮放或動態高度改變時)
        /// </summary>
        private void UpdateInputTextBoxSize(GH_Canvas canvas)
        {
            // Does nothing unless the overlay box exists. The rectangle inset 10 on the left and 8
            // top and bottom, minus the 118-unit button area on the right, must match the one in
            // ShowInputTextBox.
            if (_activeInputBox == null || canvas == null) return;
            
            float paddingX = 10;
            float paddingY = 8;
            float rightArea = 118;
            
            RectangleF innerRect = new RectangleF(
                _inputBoxBounds.X + paddingX,
                _inputBoxBounds.Y + paddingY,
                _inputBoxBounds.Width - rightArea - paddingX,
                _inputBoxBounds.Height - paddingY * 2
            );
            
            var topLeft = new PointF(innerRect.X, innerRect.Y);
            var bottomRight = new PointF(innerRect.Right, innerRect.Bottom);
            
            // ProjectPoint maps canvas units to the canvas control's pixels, which is what the
            // child TextBox's Location and Size use, so the box follows pan and zoom.
            var screenTopLeft = GH_Convert.ToPoint(canvas.Viewport.ProjectPoint(topLeft));
            var screenBottomRight = GH_Convert.ToPoint(canvas.Viewport.ProjectPoint(bottomRight));
            
            int width = screenBottomRight.X - screenTopLeft.X;
            int height = screenBottomRight.Y - screenTopLeft.Y;
            
            _activeInputBox.Location = screenTopLeft;
            // Never shorter than 20 pixels, even at low zoom.
            _activeInputBox.Size = new Size(width, Math.Max(height, 20));
        }
        
        // ========================================================================
        // RENDER
        // ========================================================================
        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            // Wires are drawn by the base class. Everything else is drawn only on the Objects
            // channel, and all other channels draw nothing.
            if (channel == GH_CanvasChannel.Wires)
            {
                base.Render(canvas, graphics, channel);
                return;
            }
            
            if (channel != GH_CanvasChannel.Objects) return;
            
            var component = OwnerComponent;
            if (component == null) return;

            // Hooked here on every render because only here is the canvas known; the call returns
            // at once when already attached to this canvas.
            SubscribeToMouseWheel(canvas);
            
            RenderOuterFrame(graphics, OuterFrameBounds);
            
            // Without a label, the title falls back to a fixed word chosen by HasCode.
            string displayTitle = component.GetLabel();
            if (string.IsNullOrEmpty(displayTitle))
                displayTitle = component.HasCode ? "Script" : "Planaria";
                
            string status = component.Message;
            
            RenderStatusBar(graphics, _statusBarBounds, displayTitle, status);
            
            RenderRoundedBox(graphics, _componentCapsuleBounds, -1f);
            
            // Drawing order sets the stacking: frame, status bar, capsule, parameters, collapse
            // bar, then the chat and input box on top.
            RenderComponentContent(graphics);
            
            RenderChatToggle(graphics);
            
            // When collapsed the chat is not redrawn, so _messageBounds keeps the entries from the
            // last expanded render; the right-click and left-click paths test the collapsed flag
            // before using them.
            if (!_isChatCollapsed)
            {
                RenderChatHistory(graphics);
                
                RenderInputBox(graphics);
            }
        }
        
        /// <summary>
        /// 繪製芥丸內容 (包含芥丸、參數連接處與完整參數聚落)
        /// </summary>
        private void RenderComponentContent(Graphics graphics)
        {
            if (OwnerComponent == null) return;

            // 芥丸風格：無內部文字，作為引用橋樑
            
            // 直接繪製 AI Script 字母標
            var aiSymbol = IconResources.AIScriptIcon;
            if (aiSymbol != null)
            {
                // The icon is drawn 24 x 24 centred in the capsule with bicubic scaling, and the
                // interpolation mode is restored so later drawing is unaffected.
                float iconSize = 24;
                float iconX = _componentCapsuleBounds.Left + (_componentCapsuleBounds.Width - iconSize) / 2f;
                float iconY = _componentCapsuleBounds.Top + (_componentCapsuleBounds.Height - iconSize) / 2f;
                var oldMode = graphics.InterpolationMode;
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.DrawImage(aiSymbol, iconX, iconY, iconSize, iconSize);
                graphics.InterpolationMode = oldMode;
            }
            
            // 手動繪製左右兩側的參數連接點與文字 (完整的聚落模式，而非單點)
            RenderParameters(graphics);
        }
        
        /// <summary>
        /// 繪製參數聚落：在芥丸兩側繪製完整的輸入輸出參數名稱與狀態標籤
        /// </summary>
        private void RenderParameters(Graphics graphics)
        {
            // For each parameter with attributes, draws a dot, its state tags and its nickname at
            // the Pivot set by LayoutInputParams and LayoutOutputParams; parameters without
            // attributes are skipped.
            var component = OwnerComponent;
            if (component == null) return;

            var smoothingMode = graphics.SmoothingMode;
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            // Names must stay clear of the centred icon: input names end 20 left of the centre,
            // and output names start 24 right of it.
            float exposedX = _componentCapsuleBounds.Left + _componentCapsuleBounds.Width / 2f;
            float leftTextRight = exposedX - 16 - 4;
            float rightTextLeft = exposedX + 16 + 4;

            using (var font = new Font("Segoe UI", MessageFontSize))
            using (var textBrushInput = new SolidBrush(Color.FromArgb(60, 60, 60)))
            using (var textBrushOutput = new SolidBrush(Color.FromArgb(100, 100, 100)))
            {
                // 渲染輸入參數 (左側)
                foreach (var param in component.Params.Input)
                {
                    if (param.Attributes == null) continue;
                    var attrs = param.Attributes;
                    var p = attrs.Pivot;

                    // 參數點
                    Color dotColor = param.SourceCount > 0 ? Color.FromArgb(80, 80, 80) : Color.FromArgb(180, 180, 180);
                    // Dot colour: dark when wired, light when not, and red when the input has no
                    // data, no source and is not optional; red overrides the other two.
                    if (param.VolatileDataCount == 0 && param.SourceCount == 0 && !param.Optional)
                    {
                        dotColor = Color.FromArgb(200, 100, 100); // 缺失紅色
                    }
                    using (var dotBrush = new SolidBrush(dotColor))
                    {
                        graphics.FillEllipse(dotBrush, p.X - 4, p.Y - 4, 8, 8);
                    }

                    // 狀態標籤 (直接在左側角落繪製)
                    float stateTagX = p.X + 4 + 2;
                    // Input tags are laid out rightward from just right of the dot; output tags
                    // are laid out leftward from just left of it.
                    RenderStateTagsForParam(graphics, param, stateTagX, p.Y, true);

                    // 文字
                    float textStartX = p.X + 4 + 6;
                    // Right-aligned and trimmed with an ellipsis, so a long name ends beside the
                    // icon gap instead of running into it.
                    float textWidth = leftTextRight - textStartX - 4;
                    var textBounds = new RectangleF(textStartX, p.Y - ChatToggleHeight / 2f, textWidth, ChatToggleHeight);
                    var format = new StringFormat
                    {
                        Alignment = StringAlignment.Far,
                        LineAlignment = StringAlignment.Center,
                        Trimming = StringTrimming.EllipsisCharacter
                    };
                    graphics.DrawString(param.NickName, font, textBrushInput, textBounds, format);
                }

                // 渲染輸出參數 (右側)
                foreach (var param in component.Params.Output)
                {
                    if (param.Attributes == null) continue;
                    var attrs = param.Attributes;
                    var p = attrs.Pivot;

                    // 參數點
                    graphics.FillEllipse(textBrushOutput, p.X - 4, p.Y - 4, 8, 8);

                    // 狀態標籤
                    float stateTagX = p.X - 4 - 2;
                    RenderStateTagsForParam(graphics, param, stateTagX, p.Y, false);

                    // 文字
                    float textEndX = p.X - 4 - 6;
                    // Output names start 24 right of the capsule centre and stop 10 left of the
                    // dot.
                    float textStartX = rightTextLeft + 4;
                    float textWidth = textEndX - textStartX;
                    var textBounds = new RectangleF(textStartX, p.Y - ChatToggleHeight / 2f, textWidth, ChatToggleHeight);
                    var format = new StringFormat
                    {
                        Alignment = StringAlignment.Near,
                        LineAlignment = StringAlignment.Center,
                        Trimming = StringTrimming.EllipsisCharacter
                    };
                    graphics.DrawString(param.NickName, font, textBrushInput, textBounds, format);
                }
            }

            graphics.SmoothingMode = smoothingMode;
        }

        private void RenderStateTagsForParam(Graphics graphics, IGH_Param param, float anchorX, float centerY, bool isInput)
        {
            try
            {
                // The tags are laid out against a 1-wide, 20-high anchor centred on the row, then
                // drawn. Any exception is swallowed, so a failing tag list only loses its tags and
                // the rest of the component still renders.
                var taglist = param.StateTags;
                if (taglist == null || taglist.Count == 0) return;

                var pivotRect = new Rectangle((int)anchorX, (int)(centerY - 10), 1, 20);
                var direction = isInput ? GH_StateTagLayoutDirection.Right : GH_StateTagLayoutDirection.Left;
                
                taglist.Layout(pivotRect, direction);
                taglist.RenderStateTags(graphics);
            }
            catch (Exception)
            {

            }
        }
        
        // ========================================================================
        // CHAT TOGGLE
        // ========================================================================
        private void RenderChatToggle(Graphics graphics)
        {
            // Fills the bar and draws a chevron that points down when collapsed (the chat can be
            // opened) and up when expanded.
            var smoothingMode = graphics.SmoothingMode;
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            
            using (var path = UIGraphicsHelper.CreateRoundedRectanglePath(_chatToggleBounds, 5f))
            using (var brush = new SolidBrush(Color.FromArgb(245, 246, 248)))
            {
                graphics.FillPath(brush, path);
            }
            
            // 繪製向上/向下箭頭
            float arrowSize = 6;
            float centerX = _chatToggleBounds.X + _chatToggleBounds.Width / 2;
            float centerY = _chatToggleBounds.Y + _chatToggleBounds.Height / 2;
            
            // 使用圓角筆刷繪製，讓箭頭本身更平滑
            using (var pen = new Pen(Color.FromArgb(100, 100, 110), 1.5f))
            {
                pen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                pen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                pen.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;
                
                if (_isChatCollapsed) // Down arrow
                {
                    graphics.DrawLine(pen, centerX - arrowSize, centerY - arrowSize/2, centerX, centerY + arrowSize/2);
                    graphics.DrawLine(pen, centerX + arrowSize, centerY - arrowSize/2, centerX, centerY + arrowSize/2);
                }
                else // Up arrow
                {
                    graphics.DrawLine(pen, centerX - arrowSize, centerY + arrowSize/2, centerX, centerY - arrowSize/2);
                    graphics.DrawLine(pen, centerX + arrowSize, centerY + arrowSize/2, centerX, centerY - arrowSize/2);
                }
            }
            
            graphics.SmoothingMode = smoothingMode;
        }
        
        // ========================================================================
        // CHAT HISTORY
        // ========================================================================
        private void RenderChatHistory(Graphics graphics)
        {
            // Draws the background, the messages, the status line and the scrollbar, and rebuilds
            // _messageBounds. Each message is measured the same way as in the two height methods,
            // so culling, drawing and scrolling agree.
            var smoothingMode = graphics.SmoothingMode;
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            
            // Clear saved bounds for each render
            _messageBounds.Clear();
            
            // Background (5px radius, thin border)
            using (var path = UIGraphicsHelper.CreateRoundedRectanglePath(_chatHistoryBounds, 5f))
            {
                using (var brush = new System.Drawing.Drawing2D.LinearGradientBrush(_chatHistoryBounds, 
                    Color.FromArgb(252, 252, 253), Color.FromArgb(248, 249, 250), 
                    System.Drawing.Drawing2D.LinearGradientMode.Vertical))
                {
                    graphics.FillPath(brush, path);
                }
                
                using (var pen = new Pen(Color.FromArgb(220, 220, 225), 1f))
                {
                    graphics.DrawPath(pen, path);
                }
            }
            
            // History
            var history = OwnerComponent?.ChatHistory;
            // With no history only the placeholder is drawn, and _messageBounds stays empty, so
            // right-click copying and selection find nothing.
            if (history == null || history.Count == 0)
            {
                using (var font = new Font("Segoe UI", 9.5f, FontStyle.Regular))
                using (var brush = new SolidBrush(Color.FromArgb(140, 140, 150)))
                {
                    var format = new StringFormat
                    {
                        Alignment = StringAlignment.Center,
                        LineAlignment = StringAlignment.Center
                    };
                    graphics.DrawString("Start a conversation...", font, brush, _chatHistoryBounds, format);
                }
                graphics.SmoothingMode = smoothingMode;
                return;
            }
            
            // Clips drawing to 2 inside the frame so scrolled messages are cut at the border; the
            // previous clip is restored at the end.
            var savedClip = graphics.Clip;
            var clipBounds = _chatHistoryBounds;
            clipBounds.Inflate(-2, -2);
            graphics.SetClip(clipBounds);
            
            // Recomputed here with the render Graphics so the scroll maths below uses the current
            // content.
            RecalculateTotalChatHeight(graphics);
            
            // 16 units of the area are padding, so only height - 16 shows messages.
            float availableHeight = _chatHistoryBounds.Height - 16;
            float scrollAmount = 0;
            if (_totalChatHeight > availableHeight)
            {
                // scrollAmount is the hidden height above the view, so offset 0 shows the bottom.
                // Example: 800 of content in 484 visible gives 316 at offset 0, 116 at offset -200
                // and 0 at -316, clamped to that range.
                scrollAmount = _totalChatHeight - availableHeight + _chatScrollOffset;
                scrollAmount = Math.Max(0, Math.Min(scrollAmount, _totalChatHeight - availableHeight));
            }
            
            // Start drawing messages with 8px top padding from container
            float currentY = _chatHistoryBounds.Top + BubblePadding - scrollAmount;
            
            // 可用寬度 = 聊天視窗寬度 - 左右padding - 右側額外padding
            float availableTextWidth = _chatHistoryBounds.Width - 16 - BubblePadding - 4;
            
            using (var font = new Font("Segoe UI", MessageFontSize))
            using (var roleLabelFont = new Font("Segoe UI", RoleLabelFontSize, FontStyle.Bold))
            using (var selectionBrush = new SolidBrush(Color.FromArgb(100, 0, 120, 215)))
            {
                foreach (var msg in history)
                {
                    // Every message advances currentY by its label, body and 8 below, whether
                    // drawn or skipped, so later messages keep the same positions regardless of
                    // what is visible.
                    bool isUser = msg.Role == ChatRole.User;
                    float roleLabelHeight = 16;
                    
                    if (isUser)
                    {
                        // === User bubble: right-aligned, dark background, max 75% width, with image support ===
                        float maxBubbleWidth = availableTextWidth * 0.75f;
                        
                        // Calculate image dimensions if present
                        var imageSize = ScaledImageSize(msg);
                        float imageAreaWidth = imageSize.Width;
                        float imageAreaHeight = imageSize.Height;
                        
                        // Empty text measures as zero, so an image-only bubble is sized by the
                        // image alone.
                        var textSize = string.IsNullOrEmpty(msg.Content) ? new SizeF(0, 0) : graphics.MeasureString(msg.Content, font, (int)(maxBubbleWidth - 16));
                        
                        // 氣泡寬度取圖片與文字的最大者 + 16px padding (8px left + 8px right)
                        float actualBubbleWidth = Math.Min(Math.Max(textSize.Width, imageAreaWidth) + 16 + 4, maxBubbleWidth);
                        
                        // 氣泡高度 = 圖片高度 + gap (6px if both) + 文字高度 + 上下 paddings (8 top + 8 bottom)
                        float bubbleHeight = textSize.Height + ImageAreaHeight(msg, textSize.Height) + 16;
                        
                        // The bubble's width is the wider of text and image plus 20, capped at 75%
                        // of the text width; its height is the text, the image with its gap, and
                        // 16 of padding. Example: text 100 wide with no image gives a 120-wide
                        // bubble.
                        float totalHeight = roleLabelHeight + bubbleHeight;
                        
                        // Messages far enough above the viewport are skipped but still advance
                        // currentY; they get no entry in _messageBounds.
                        if (currentY + totalHeight < _chatHistoryBounds.Top - ChatToggleHeight)
                        {
                            currentY += totalHeight + BubblePadding;
                            continue;
                        }
                        // A message starting more than 20 below the view ends the loop, so nothing
                        // after it is drawn or recorded.
                        if (currentY > _chatHistoryBounds.Bottom + ChatToggleHeight)
                        {
                            break;
                        }
                        
                        // Role label (right-aligned)
                        using (var labelBrush = new SolidBrush(RoleLabelUserColor))
                        {
                            var labelFormat = new StringFormat { Alignment = StringAlignment.Far };
                            var labelBounds = new RectangleF(_chatHistoryBounds.Left + BubblePadding, currentY, availableTextWidth, roleLabelHeight);
                            graphics.DrawString("You", roleLabelFont, labelBrush, labelBounds, labelFormat);
                        }
                        currentY += roleLabelHeight;
                        
                        // Bubble bounds - 靠右對齊，保留右側邊距
                        float bubbleX = _chatHistoryBounds.Right - actualBubbleWidth - BubblePadding - BubblePadding - 4;
                        // bubbleX keeps the bubble 8 + 8 + 4 = 20 from the right edge, so its
                        // right side lines up with the right-aligned role label above it.
                        var bubbleBounds = new RectangleF(bubbleX, currentY, actualBubbleWidth, bubbleHeight);
                        
                        // Draw bubble
                        using (var bubblePath = UIGraphicsHelper.CreateRoundedRectanglePath(bubbleBounds, BubbleRadius))
                        using (var bubbleBrush = new SolidBrush(UserBubbleColor))
                        {
                            graphics.FillPath(bubbleBrush, bubblePath);
                        }
                        
                        // Text bounds inside bubble (8px padding top/left/right)
                        // Draw image first if present
                        float currentContentY = currentY + 8;
                        // The image sits 8 in from the bubble's top-left corner, and the text
                        // follows 6 below it when both are present.
                        if (msg.HasImage && msg.ImageThumbnail != null)
                        {
                            float currentContentX = bubbleX + 8;
                            var imageBounds = new RectangleF(currentContentX, currentContentY, imageAreaWidth, imageAreaHeight);
                            graphics.DrawImage(msg.ImageThumbnail, imageBounds);
                            currentContentY += imageAreaHeight + (textSize.Height > 0 ? 6 : 0);
                        }
                        
                        if (!string.IsNullOrEmpty(msg.Content))
                        {
                            var textBounds = new RectangleF(
                                bubbleX + 8,
                                currentContentY,
                                actualBubbleWidth - 8 - 8,
                                textSize.Height
                            );
                            
                            // Draw text
                            using (var textBrush = new SolidBrush(UserTextColor))
                            {
                                graphics.DrawString(msg.Content, font, textBrush, textBounds);
                                
                                // Draw text selection highlight if this message is being selected (user only);
                                // the selection index counts visible messages, and this one is added next.
                                if (_selectionMessageIndex == _messageBounds.Count && (_isSelectingText || !string.IsNullOrEmpty(_selectedText)))
                                {
                                    DrawTextSelectionHighlight(graphics, font, msg.Content, textBounds, selectionBrush);
                                }
                            }
                        }
                        
                        // Save bounds for selection handling (user messages too)
                        _messageBounds.Add((bubbleBounds, msg.Content));
                        
                        currentY += bubbleHeight + BubblePadding;
                    }
                    else
                    {
                        // === Assistant text: left-aligned, no bubble ===
                        var textSize = graphics.MeasureString(msg.Content, font, (int)(availableTextWidth));
                        // Assistant text spans the full text width with 4 extra underneath, and
                        // its recorded hit area is that text rectangle rather than a bubble.
                        float textHeight = textSize.Height + 4;
                        float totalHeight = roleLabelHeight + textHeight;
                        
                        if (currentY + totalHeight < _chatHistoryBounds.Top - ChatToggleHeight)
                        {
                            currentY += totalHeight + BubblePadding;
                            continue;
                        }
                        if (currentY > _chatHistoryBounds.Bottom + ChatToggleHeight)
                        {
                            break;
                        }
                        
                        // Role label (left-aligned)
                        using (var labelBrush = new SolidBrush(RoleLabelAssistantColor))
                        {
                            var labelFormat = new StringFormat { Alignment = StringAlignment.Near };
                            var labelBounds = new RectangleF(_chatHistoryBounds.Left + BubblePadding, currentY, availableTextWidth, roleLabelHeight);
                            graphics.DrawString("Planaria", roleLabelFont, labelBrush, labelBounds, labelFormat);
                        }
                        currentY += roleLabelHeight;
                        
                        // Text bounds (no bubble) - left aligned
                        var textBounds = new RectangleF(
                            _chatHistoryBounds.Left + BubblePadding,
                            currentY,
                            availableTextWidth,
                            textHeight
                        );
                        
                        // Draw text
                        using (var textBrush = new SolidBrush(AssistantTextColor))
                        {
                            graphics.DrawString(msg.Content, font, textBrush, textBounds);
                        }
                        
                        // Save bounds for selection handling
                        _messageBounds.Add((textBounds, msg.Content));
                        
                        // Draw text selection highlight if this message is being selected; the
                        // selection index counts visible messages, as _messageBounds does.
                        if (_selectionMessageIndex == _messageBounds.Count - 1 && (_isSelectingText || !string.IsNullOrEmpty(_selectedText)))
                        {
                            DrawTextSelectionHighlight(graphics, font, msg.Content, textBounds, selectionBrush);
                        }
                        
                        currentY += textHeight + BubblePadding;
                    }
                }
                
                if (_isProcessing)
                {
                    // A null status falls back to Thinking.
                    string baseStatus = _processingStatus ?? "Thinking";
                    // From one dot up to AnimationFrameCount dots as the timer advances
                    // _thinkingDots.
                    string dots = new string('.', _thinkingDots + 1);
                    using (var statusFont = new Font("Segoe UI", MessageFontSize, FontStyle.Italic))
                    using (var brush = new SolidBrush(Color.FromArgb(130, 130, 140)))
                    {
                        var format = new StringFormat { Alignment = StringAlignment.Near };
                        var statusBounds = new RectangleF(_chatHistoryBounds.Left + BubblePadding + 4, currentY, _chatHistoryBounds.Width - 16, 18);
                        graphics.DrawString(baseStatus + dots, statusFont, brush, statusBounds, format);
                    }
                }
            }
            
            // Scrollbar
            if (_totalChatHeight > availableHeight)
            {
                // Thumb height is proportional to the visible share of the content, with a minimum
                // of 30. Example: 484 visible out of 800 gives 484 * 484 / 800 ≈ 293.
                float scrollbarHeight = Math.Max(30, availableHeight * availableHeight / _totalChatHeight);
                float scrollRange = _totalChatHeight - availableHeight;
                float scrollFraction = scrollAmount / scrollRange;
                // The thumb travels along a track 8 shorter than the visible height. A
                // scrollFraction of 1 (offset 0, newest message) puts the thumb's bottom at the
                // track's end.
                float scrollbarY = _chatHistoryBounds.Top + 4 + (availableHeight - scrollbarHeight - 8) * scrollFraction;
                _scrollbarBounds = new RectangleF(
                    _chatHistoryBounds.Right - ScrollbarWidth - 2,
                    scrollbarY,
                    ScrollbarWidth,
                    scrollbarHeight
                );
                
                // 滾動軌道
                var trackBounds = new RectangleF(
                    _chatHistoryBounds.Right - ScrollbarWidth - 2,
                    _chatHistoryBounds.Top + 4,
                    ScrollbarWidth,
                    availableHeight - 8
                );
                using (var trackBrush = new SolidBrush(Color.FromArgb(30, 100, 100, 110)))
                {
                    graphics.FillRectangle(trackBrush, trackBounds);
                }
                
                // The thumb is drawn darker while it is being dragged.
                Color scrollColor = _isDraggingScrollbar 
                    ? Color.FromArgb(180, 80, 80, 90) 
                    : Color.FromArgb(120, 100, 100, 110);
                using (var path = UIGraphicsHelper.CreateRoundedRectanglePath(_scrollbarBounds, 4f))
                using (var brush = new SolidBrush(scrollColor))
                {
                    graphics.FillPath(brush, path);
                }
            }
            else
            {
                // An empty thumb makes RespondToMouseDown skip the drag test when everything fits.
                _scrollbarBounds = RectangleF.Empty;
            }
            
            graphics.Clip = savedClip;
            graphics.SmoothingMode = smoothingMode;
        }
        
        // ========================================================================
        // INPUT BOX
        // ========================================================================
        private void RenderInputBox(Graphics graphics)
        {
            // Draws a faint shadow offset by 1, the white rounded box, the text or placeholder,
            // and the buttons at the rectangles Layout placed.
            var smoothingMode = graphics.SmoothingMode;
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            
            // 影緣 (Drop Shadow)
            var shadowRect = _inputBoxBounds;
            shadowRect.Offset(0, 1);
            using (var path = UIGraphicsHelper.CreateRoundedRectanglePath(shadowRect, 18f))
            using (var brush = new SolidBrush(Color.FromArgb(10, 0, 0, 0))) 
            {
                graphics.FillPath(brush, path);
            }

            // 氣泡本體
            using (var path = UIGraphicsHelper.CreateRoundedRectanglePath(_inputBoxBounds, 18f))
            {
                // 填充白色
                using (var brush = new SolidBrush(Color.White))
                {
                    graphics.FillPath(brush, path);
                }
                
                // 灰色邊框 (1px 實心灰色)
                using (var pen = new Pen(Color.FromArgb(210, 210, 215), 1f))
                {
                    graphics.DrawPath(pen, path);
                }
            }
            
            // Placeholder/Text
            if (!_isInputBoxActive)
            {
                // Shows a grey placeholder when empty, otherwise the stored text in dark grey,
                // trimmed with an ellipsis to the text rectangle; while the TextBox is open
                // nothing is drawn here.
                string displayText = string.IsNullOrEmpty(_inputText) ? "Message Planaria..." : _inputText;
                Color textColor = string.IsNullOrEmpty(_inputText) 
                    ? Color.FromArgb(150, 150, 160) 
                    : Color.FromArgb(40, 40, 45);
                
                using (var font = new Font("Segoe UI", MessageFontSize))
                using (var brush = new SolidBrush(textColor))
                {
                    var format = new StringFormat
                    {
                        Alignment = StringAlignment.Near,
                        LineAlignment = StringAlignment.Center,
                        Trimming = StringTrimming.EllipsisCharacter
                    };
                    graphics.DrawString(displayText, font, brush, _inputTextBounds, format);
                }
            }
            
            // --- 發送按鈕 (右下角) ---
            // 按鈕影緣
            var sendShadowRect = _sendButtonBounds;
            sendShadowRect.Offset(0, 1);
            using (var shadowBrush = new SolidBrush(Color.FromArgb(30, 0, 0, 0)))
            {
                graphics.FillEllipse(shadowBrush, sendShadowRect);
            }

            // While processing, the send button becomes a grey stop button with a square, and
            // RespondToMouseDown treats a click on it as cancel.
            Color sendColor = _isProcessing ? Color.FromArgb(100, 100, 105) : AccentColor;
            using (var sendBrush = new SolidBrush(sendColor))
            {
                graphics.FillEllipse(sendBrush, _sendButtonBounds);
                
                float cx = _sendButtonBounds.X + _sendButtonBounds.Width / 2;
                float cy = _sendButtonBounds.Y + _sendButtonBounds.Height / 2;
                
                if (_isProcessing)
                {
                    float sqSize = 8;
                    using (var whiteBrush = new SolidBrush(Color.White))
                    {
                        // 停止圖示方塊 (8px)
                        graphics.FillRectangle(whiteBrush, cx - sqSize/2, cy - sqSize/2, sqSize, sqSize);
                    }
                }
                else
                {
                    // 發送圖示：向上箭頭
                    using (var pen = new Pen(Color.White, 2.2f))
                    {
                        pen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                        pen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                        float size = 7;
                        // The arrow is a vertical shaft from 4 below the centre to 4 above it,
                        // with two strokes meeting at its tip.
                        graphics.DrawLine(pen, cx, cy + size - 3, cx, cy - size + 3);
                        graphics.DrawLine(pen, cx - size + 3, cy - 1, cx, cy - size + 3);
                        graphics.DrawLine(pen, cx + size - 3, cy - 1, cx, cy - size + 3);
                    }
                }
            }

            // --- 新增圖片按鈕 ---
            float camCx = _addImageButtonBounds.X + _addImageButtonBounds.Width / 2;
            float camCy = _addImageButtonBounds.Y + _addImageButtonBounds.Height / 2;
            
            // The image button is a plain grey circle with a plus whose arms reach 6 from the
            // centre.
            using (var btnBrush = new SolidBrush(Color.FromArgb(200, 200, 205)))
            {
                graphics.FillEllipse(btnBrush, _addImageButtonBounds);
            }
            
            // 繪製加號
            using (var pen = new Pen(Color.FromArgb(80, 80, 90), 1.8f))
            {
                pen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                pen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                float plusSize = 6;
                graphics.DrawLine(pen, camCx - plusSize, camCy, camCx + plusSize, camCy);
                graphics.DrawLine(pen, camCx, camCy - plusSize, camCx, camCy + plusSize);
            }
            
            // --- 模式切換按鈕 ---
            RenderThinkModeButton(graphics);
            
            // --- 圖片縮略圖 ---
            if (_pendingImageThumbnail != null && !_imageThumbnailBounds.IsEmpty)
            {
                // The empty-bounds check keeps the thumbnail hidden while collapsed, even if an
                // image is still attached.
                RenderImageThumbnail(graphics);
            }
            
            graphics.SmoothingMode = smoothingMode;
        }
        
        /// <summary>
        /// 繪製模式切換按鈕 (Think/Flash)
        /// - Think 模式：深色背景 + 白色文字
        /// - Flash 模式：淺灰背景 + 深色文字
        /// </summary>
        private void RenderThinkModeButton(Graphics graphics)
        {
            // The label reads think or flash from _useThinkMode, the same flag that ThinkingMode
            // reports as high or medium.
            string text = _useThinkMode ? "think" : "flash";
            
            // Colors based on mode
            // Think: Dark background (55, 55, 65) with white text
            // Flash: Light gray background (230, 230, 235) with dark text
            Color bgColor = _useThinkMode 
                ? Color.FromArgb(55, 55, 65)      // Dark background
                : Color.FromArgb(230, 230, 235);  // Light background
            Color textColor = _useThinkMode 
                ? Color.White                      // White text
                : Color.FromArgb(80, 80, 90);     // Dark text
            
            // Draw rounded rectangle with 6px corner radius
            using (var path = UIGraphicsHelper.CreateRoundedRectanglePath(_thinkModeButtonBounds, 6f))
            using (var brush = new SolidBrush(bgColor))
            {
                graphics.FillPath(brush, path);
            }
            
            // Draw text
            using (var font = new Font("Segoe UI", 8f, FontStyle.Regular))
            using (var textBrush = new SolidBrush(textColor))
            {
                var format = new StringFormat
                {
                    Alignment = StringAlignment.Center,
                    LineAlignment = StringAlignment.Center
                };
                graphics.DrawString(text, font, textBrush, _thinkModeButtonBounds, format);
            }
        }
        
        /// <summary>
        /// 繪製附加圖片縮略圖在輸入框上方
        /// </summary>
        private void RenderImageThumbnail(Graphics graphics)
        {
            // 縮略圖外框與圖片
            using (var path = UIGraphicsHelper.CreateRoundedRectanglePath(_imageThumbnailBounds, 8f))
            {
                // 繪製邊框
                using (var borderPen = new Pen(Color.FromArgb(210, 210, 215), 1f))
                {
                    // The border is drawn before the clip is set, so the clip does not cut it. The
                    // image then fills the rounded rectangle, stretched to 60 x 60 without keeping
                    // its aspect ratio.
                    graphics.DrawPath(borderPen, path);
                }
                
                // 裁剪到圓角矩形內
                var savedClip = graphics.Clip;
                graphics.SetClip(path);
                
                // 繪製圖片
                graphics.DrawImage(_pendingImageThumbnail, 
                    _imageThumbnailBounds.X, _imageThumbnailBounds.Y, 
                    _imageThumbnailBounds.Width, _imageThumbnailBounds.Height);
                
                graphics.Clip = savedClip;
            }
            
            // 繪製 X 按鈕 (右上角)
            const float btnSize = 16f;
            // The remove button's rectangle is computed here during rendering and overlaps the
            // thumbnail's top-right corner by 4; click handling uses this value from the last
            // render.
            _thumbnailRemoveBounds = new RectangleF(
                _imageThumbnailBounds.Right - btnSize + 4,
                _imageThumbnailBounds.Top - 4,
                btnSize,
                btnSize
            );
            
            // 按鈕背景
            using (var btnBrush = new SolidBrush(Color.FromArgb(80, 80, 85)))
            {
                graphics.FillEllipse(btnBrush, _thumbnailRemoveBounds);
            }
            
            // X 符號
            float cx = _thumbnailRemoveBounds.X + _thumbnailRemoveBounds.Width / 2;
            float cy = _thumbnailRemoveBounds.Y + _thumbnailRemoveBounds.Height / 2;
            float xSize = 3.5f;
            using (var xPen = new Pen(Color.White, 1.5f))
            {
                xPen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                xPen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                graphics.DrawLine(xPen, cx - xSize, cy - xSize, cx + xSize, cy + xSize);
                graphics.DrawLine(xPen, cx + xSize, cy - xSize, cx - xSize, cy + xSize);
            }
        }
        
        // ========================================================================
        // MOUSE INTERACTION
        // ========================================================================
        public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            // 右鍵點擊：檢查是否點擊在訊息氣泡上
            if (e.Button == MouseButtons.Right && !_isChatCollapsed)
            {
                // A right-click on a recorded message offers to copy that message; a right-click
                // elsewhere in the chat area offers to copy the whole chat.
                foreach (var (bounds, content) in _messageBounds)
                {
                    if (bounds.Contains(e.CanvasLocation))
                    {
                        ShowCopyContextMenu(sender, e.ControlLocation, content);
                        return GH_ObjectResponse.Handled;
                    }
                }
                
                // 如果點擊在對話歷史區域但不在任何訊息上，也顯示全部複製選項
                if (_chatHistoryBounds.Contains(e.CanvasLocation) && _messageBounds.Count > 0)
                {
                    // The "copy all" option joins the whole chat history, visible or not.
                    string allContent = string.Join("\n\n", OwnerComponent.ChatHistory.Select(m => m.Content));
                    ShowCopyContextMenu(sender, e.ControlLocation, allContent, isAllMessages: true);
                    return GH_ObjectResponse.Handled;
                }
            }
            
            // Left-click tests run in a fixed order and the first match wins: collapse bar,
            // scrollbar thumb, chat area, thumbnail remove button, then the image, mode, send and
            // input-box buttons. Anything else goes to the base class.
            if (e.Button == MouseButtons.Left)
            {
                // Chat area toggle button click
                if (_chatToggleBounds.Contains(e.CanvasLocation))
                {
                    _isChatCollapsed = !_isChatCollapsed;
                    // The selection is cleared because its index refers to a message list that is
                    // about to change, and ExpireLayout makes the next render rebuild every
                    // rectangle for the new mode.
                    ClearTextSelection(); // Clear selection when collapsing
                    ExpireLayout();
                    sender.Refresh();
                    return GH_ObjectResponse.Handled;
                }
                
                // Scrollbar click
                if (!_scrollbarBounds.IsEmpty && _scrollbarBounds.Contains(e.CanvasLocation))
                {
                    // Returning Capture keeps later moves coming here for the drag;
                    // RespondToMouseUp returns Release to end it.
                    _isDraggingScrollbar = true;
                    _scrollbarDragStartY = e.CanvasLocation.Y;
                    _scrollOffsetAtDragStart = _chatScrollOffset;
                    sender.Refresh();
                    return GH_ObjectResponse.Capture;
                }
                
                // Check if clicking on message area (for scrolling or text selection)
                if (!_isChatCollapsed && _chatHistoryBounds.Contains(e.CanvasLocation))
                {
                    // The rightmost 16 units of the chat area belong to the scrollbar, so clicks
                    // there never start a selection.
                    float scrollbarArea = 16f; // 滾動條區域範圍
                    bool inScrollbarRegion = e.CanvasLocation.X > (_chatHistoryBounds.Right - scrollbarArea);
                    
                    // Check if clicking on a message bubble for text selection
                    // 排除滾動條區域
                    if (!inScrollbarRegion)
                    {
                        for (int i = 0; i < _messageBounds.Count; i++)
                        {
                            var (bounds, content) = _messageBounds[i];
                            if (bounds.Contains(e.CanvasLocation))
                            {
                                // Start text selection
                                _isSelectingText = true;
                                // i indexes the visible list from the last render, which
                                // RenderChatHistory also uses to decide which message to
                                // highlight.
                                _selectionMessageIndex = i;
                                _selectionStartPoint = e.CanvasLocation;
                                // Start and end begin at the same character, so a click without a
                                // drag selects nothing.
                                _selectionStartChar = GetCharIndexAtPoint(sender, bounds, content, e.CanvasLocation);
                                _selectionEndChar = _selectionStartChar;
                                _selectedText = "";
                                sender.Refresh();
                                return GH_ObjectResponse.Capture;
                            }
                        }
                    }
                    
                    // Scroll area click (if not on a message)
                    float availableHeight = _chatHistoryBounds.Height - 16;
                    if (_totalChatHeight > availableHeight && inScrollbarRegion)
                    {
                        float maxScroll = _totalChatHeight - availableHeight;
                        float clickRatio = (e.CanvasLocation.Y - _chatHistoryBounds.Top - 4) / (availableHeight - 8);
                        clickRatio = Math.Max(0, Math.Min(1, clickRatio));
                        
                        // A click on the track jumps there: the click's fraction of the track
                        // height sets the offset. Example: with 316 of scroll range, a click at
                        // the top gives -316 (top of the chat), at 75% gives -79, and at the
                        // bottom gives 0.
                        _chatScrollOffset = -maxScroll * (1 - clickRatio);
                        sender.Refresh();
                        return GH_ObjectResponse.Handled;
                    }
                    
                    // Clicked on empty area - clear selection
                    ClearTextSelection();
                    // There is no return here. The click goes on to the remaining tests, whose
                    // rectangles all lie below the chat area, and so ends in the base class.
                    sender.Refresh();
                }
                
                // Remove image attachment (X 按鈕)
                if (_pendingImageThumbnail != null && !_thumbnailRemoveBounds.IsEmpty 
                    && _thumbnailRemoveBounds.Contains(e.CanvasLocation))
                {
                    // Removing the image removes the thumbnail strip from the layout, hence
                    // ExpireLayout.
                    ClearPendingImage();
                    ExpireLayout();
                    sender.Refresh();
                    return GH_ObjectResponse.Handled;
                }

                if (!_isChatCollapsed)
                {
                    // 新增圖片按鈕
                    if (_addImageButtonBounds.Contains(e.CanvasLocation))
                    {
                        OpenImageFileDialog(sender);
                        return GH_ObjectResponse.Handled;
                    }
                    
                    // 模式切換按鈕
                    if (_thinkModeButtonBounds.Contains(e.CanvasLocation))
                    {
                        _useThinkMode = !_useThinkMode;
                        sender.Refresh();
                        return GH_ObjectResponse.Handled;
                    }
                    
                    // Send button (toggle send/cancel)
                    if (_sendButtonBounds.Contains(e.CanvasLocation))
                    {
                        if (_isProcessing)
                        {
                            // 防雙觸：檢查是否在安全延遲時間內（防止取消按鈕意外被觸發）
                            if ((DateTime.Now - _lastSubmitTime).TotalMilliseconds < CancelSafetyDelayMs)
                            {
                                // Example: a click 400 ms after a submit is ignored, while one at
                                // 1200 ms cancels.
                                return GH_ObjectResponse.Handled;
                            }
                            
                            // Cancel the current operation
                            (Owner as UnifiedPlanariaComponent)?.CancelChat();
                            // Cleared here directly instead of waiting for ProcessChat's
                            // completion callback, so the button turns back into send at once.
                            _isProcessing = false;
                            sender.Refresh();
                        }
                        else
                        {
                            // Recorded before submitting so the cancel guard above covers the next
                            // second.
                            _lastSubmitTime = DateTime.Now;
                            SubmitMessage(sender);
                        }
                        return GH_ObjectResponse.Handled;
                    }
                    
                    // Input box click
                    if (_inputBoxBounds.Contains(e.CanvasLocation))
                    {
                        // Any click inside the box that missed the three buttons, which were
                        // tested first, opens the overlay TextBox.
                        ShowInputTextBox(sender);
                        return GH_ObjectResponse.Handled;
                    }
                }
            }
            
            // Unhandled clicks, including plain clicks in the chat area, go to the base class.
            return base.RespondToMouseDown(sender, e);
        }
        
        public override GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            if (_isDraggingScrollbar)
            {
                // Recomputes the same thumb geometry as RenderChatHistory so that pointer movement
                // maps to a scroll offset. Example: 183 movable units and 316 of range turn a
                // 50-unit drag into an offset change of about 86, clamped to -316 to 0.
                float availableHeight = _chatHistoryBounds.Height - 16;
                float maxScroll = _totalChatHeight - availableHeight;
                float scrollbarHeight = Math.Max(30, availableHeight * availableHeight / _totalChatHeight);
                float movableArea = availableHeight - scrollbarHeight - 8;
                
                // Nothing moves when the thumb fills the whole track.
                if (movableArea > 0)
                {
                    float deltaY = e.CanvasLocation.Y - _scrollbarDragStartY;
                    float scrollDelta = (deltaY / movableArea) * maxScroll;
                    
                    _chatScrollOffset = _scrollOffsetAtDragStart + scrollDelta;
                    _chatScrollOffset = Math.Max(-maxScroll, Math.Min(0, _chatScrollOffset));
                }
                sender.Refresh();
                return GH_ObjectResponse.Handled;
            }
            
            // Handle text selection dragging
            if (_isSelectingText && _selectionMessageIndex >= 0 && _selectionMessageIndex < _messageBounds.Count)
            {
                // Only the message where the drag started is used; the end character is the
                // position nearest the pointer, even when the pointer is outside that message's
                // rectangle.
                var (bounds, content) = _messageBounds[_selectionMessageIndex];
                _selectionEndChar = GetCharIndexAtPoint(sender, bounds, content, e.CanvasLocation);
                UpdateSelectedText(content);
                sender.Cursor = Cursors.IBeam;
                sender.Refresh();
                return GH_ObjectResponse.Handled;
            }
            
            // Update cursor based on hover position
            if (!_isChatCollapsed && _chatHistoryBounds.Contains(e.CanvasLocation))
            {
                float scrollbarArea = 16f; // 滾動條區域範圍
                bool inScrollbarRegion = e.CanvasLocation.X > (_chatHistoryBounds.Right - scrollbarArea);
                
                if (!inScrollbarRegion)
                {
                    // Check if hovering over a message bubble
                    foreach (var (bounds, content) in _messageBounds)
                    {
                        if (bounds.Contains(e.CanvasLocation))
                        {
                            sender.Cursor = Cursors.IBeam;
                            return GH_ObjectResponse.Handled;
                        }
                    }
                }
            }
            
            // Reset cursor if not over any interactable area
            if (sender.Cursor == Cursors.IBeam)
            {
                // Only an I-beam cursor is reset to the default; any other cursor is left as it
                // is.
                sender.Cursor = Cursors.Default;
            }
            
            return base.RespondToMouseMove(sender, e);
        }
        
        public override GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            if (_isDraggingScrollbar)
            {
                // Ends the drag; the offset keeps its last value.
                _isDraggingScrollbar = false;
                sender.Refresh();
                return GH_ObjectResponse.Release;
            }
            
            // Handle text selection mouse up - copy to clipboard
            if (_isSelectingText)
            {
                // Releasing a non-empty selection copies it to the clipboard at once and leaves it
                // highlighted; an empty one clears the selection state.
                _isSelectingText = false;
                
                // Copy selected text to clipboard
                if (!string.IsNullOrEmpty(_selectedText))
                {
                    try
                    {
                        // Clipboard failures are ignored.
                        Clipboard.SetText(_selectedText);
                        
                        // 設置複製成功標記
                        if (_selectionMessageIndex >= 0 && _selectionMessageIndex < _messageBounds.Count)
                        {
                            _copiedMessageIndex = _selectionMessageIndex;
                            _copiedMessageTime = DateTime.Now;
                        }
                    }
                    catch { }
                }
                else
                {
                    ClearTextSelection();
                }
                
                sender.Refresh();
                return GH_ObjectResponse.Release;
            }
            
            return base.RespondToMouseUp(sender, e);
        }
        
        public override GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            // Every double-click on the component is consumed here and never reaches the base
            // class.
            return GH_ObjectResponse.Handled;
        }

        /// <summary>
        /// 訂閱目前畫布的滑鼠滾輪事件，只有在游標處於對話區時才攔截 zoom。
        /// </summary>
        private void SubscribeToMouseWheel(GH_Canvas canvas)
        {
            if (canvas == null) return;
            // Moving to another canvas detaches from the old one before attaching to the new one,
            // so at most one canvas feeds this handler.
            if (ReferenceEquals(_subscribedCanvas, canvas) && _isMouseWheelSubscribed) return;
            
            UnsubscribeFromMouseWheel();
            
            canvas.MouseWheel += OnCanvasMouseWheel;
            _subscribedCanvas = canvas;
            _isMouseWheelSubscribed = true;
        }
        
        /// <summary>
        /// 取消訂閱畫布的滑鼠滾輪事件。
        /// </summary>
        private void UnsubscribeFromMouseWheel()
        {
            if (_subscribedCanvas != null && _isMouseWheelSubscribed)
            {
                try
                {
                    _subscribedCanvas.MouseWheel -= OnCanvasMouseWheel;
                }
                catch
                {
                    // 畫布已經 disposed 時，退訂會拋出例外；直接忽略。
                }
            }
            // The state is reset even when detaching threw.
            _subscribedCanvas = null;
            _isMouseWheelSubscribed = false;
        }

        /// <summary>
        /// Clean up UI event subscriptions and resources to prevent memory leaks.
        /// </summary>
        internal void Cleanup()
        {
            // Detaches the wheel handler, stops and disposes the timer, disposes any pending
            // thumbnail, and disposes the overlay TextBox. The timer is left null afterwards, and
            // SubmitMessage's null-conditional call then skips starting it.
            UnsubscribeFromMouseWheel();
            
            // Dispose thinking timer
            if (_thinkingTimer != null)
            {
                _thinkingTimer.Stop();
                _thinkingTimer.Dispose();
                _thinkingTimer = null;
            }
            
            // Dispose pending image
            ClearPendingImage();
            
            // Dispose input TextBox if active
            if (_activeInputBox != null)
            {
                try { _activeInputBox.Dispose(); } catch { }
                _activeInputBox = null;
            }
        }
        
        /// <summary>
        /// 滑鼠滾輪事件處理：游標位於對話區且內容超出高度時捲動對話，而非縮放畫布。
        /// </summary>
        private void OnCanvasMouseWheel(object sender, MouseEventArgs e)
        {
            if (!(sender is GH_Canvas canvas)) return;
            
            // 只有在對話區展開時才允許滾輪事件干擾
            if (_isChatCollapsed) return;
            
            // The pointer position is in control pixels; UnprojectPoint turns it into canvas units
            // for comparison with the chat rectangle, which is widened by 10 on every side.
            var unprojected = canvas.Viewport.UnprojectPoint(e.Location);
            var uiBounds = _chatHistoryBounds;
            uiBounds.Inflate(10, 10);
            
            if (!uiBounds.Contains(unprojected)) return;

            float availableHeight = _chatHistoryBounds.Height - 16;
            // When everything fits there is nothing to scroll, and the event is left alone.
            if (_totalChatHeight <= availableHeight) return;
            
            float maxScroll = _totalChatHeight - availableHeight;
            // Each wheel event moves 40 units regardless of the size of Delta; wheeling up
            // (positive Delta) scrolls toward older messages.
            float scrollSpeed = e.Delta > 0 ? -40f : 40f;
            _chatScrollOffset += scrollSpeed;
            _chatScrollOffset = Math.Max(-maxScroll, Math.Min(0, _chatScrollOffset));
            
            try
            {
                // Handled is set by reflection because it exists only on derived argument types
                // such as HandledMouseEventArgs, not on MouseEventArgs itself; when the runtime
                // type has no writable Handled, nothing is marked.
                var handledProp = e.GetType().GetProperty("Handled");
                if (handledProp != null && handledProp.CanWrite)
                {
                    handledProp.SetValue(e, true, null);
                }
            }
            catch { }
            
            canvas.Refresh();
        }
        
        /// <summary>
        /// 顯示右鍵複製選單
        /// </summary>
        private void ShowCopyContextMenu(GH_Canvas canvas, Point location, string content, bool isAllMessages = false)
        {
            // A new one-item menu is built on each call. The label chooses between copying one
            // message and copying the whole chat, and the click handler captures the content
            // string.
            var menu = new ContextMenuStrip();
            var copyItem = new ToolStripMenuItem(isAllMessages ? "複製全部對話" : "複製");
            copyItem.Click += (s, e) =>
            {
                try { Clipboard.SetText(content); } catch { }
            };
            menu.Items.Add(copyItem);
            // Disposed once closed, after the click that closed it has run.
            menu.Closed += (s, e) => canvas.BeginInvoke(new Action(menu.Dispose));
            menu.Show(canvas, location);
        }
        
        /// <summary>
        /// 根據點擊位置計算文字索引（字符級別）- 使用 MeasureCharacterRanges 精確定位
        /// </summary>
        private int GetCharIndexAtPoint(GH_Canvas canvas, RectangleF bounds, string content, PointF point)
        {
            // Returns a caret position from 0 to content.Length within the text laid out in
            // bounds; empty content always gives 0.
            if (string.IsNullOrEmpty(content)) return 0;
            
            // 使用與渲染相同的字體和方式來精確定位每個字符
            try
            {
                using (var font = new Font("Segoe UI", MessageFontSize))
                using (var g = Graphics.FromHwnd(IntPtr.Zero))  // 虛擬 Graphics 用於測量
                using (var format = new StringFormat(StringFormat.GenericTypographic))
                {
                    format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
                    
                    // 逐字符測量直到找到匹配位置
                    int bestIndex = 0;
                    float bestDistance = float.MaxValue;
                    
                    // Candidate i stands for the caret after character i - 1 and is scored at the
                    // midpoint of that character's right edge; candidate 0 is scored at the
                    // top-left corner of the bounds. The nearest candidate wins unless the point
                    // falls inside a character's box.
                    for (int i = 0; i <= content.Length; i++)
                    {
                        if (i == 0)
                        {
                            // 處理點擊在開頭的情況
                            float dist = Distance(point, new PointF(bounds.X, bounds.Y));
                            if (dist < bestDistance)
                            {
                                bestDistance = dist;
                                bestIndex = 0;
                            }
                        }
                        else
                        {
                            // 測量當前字符的範圍
                            var charRanges = new CharacterRange[] { new CharacterRange(i - 1, 1) };
                            format.SetMeasurableCharacterRanges(charRanges);
                            
                            var regions = g.MeasureCharacterRanges(content, font, bounds, format);
                            if (regions.Length > 0)
                            {
                                var charBounds = regions[0].GetBounds(g);
                                regions[0].Dispose();
                                
                                // 以字符右緣中點計算距離
                                var charCenter = new PointF(charBounds.Right, charBounds.Top + charBounds.Height / 2);
                                float dist = Distance(point, charCenter);
                                
                                if (dist < bestDistance)
                                {
                                    bestDistance = dist;
                                    bestIndex = i;
                                }
                                
                                // 如果點擊在字符矩形內
                                if (point.X >= charBounds.Left && point.X <= charBounds.Right &&
                                    point.Y >= charBounds.Top && point.Y <= charBounds.Bottom)
                                {
                                    // 判斷是更適合開頭還是結尾
                                    float charCenterX = charBounds.Left + charBounds.Width / 2;
                                    // Inside a character, the left half selects the caret before
                                    // it and the right half the caret after it. Example: a click
                                    // in the left half of the third character (index 2, reached at
                                    // i = 3) returns 2.
                                    return point.X < charCenterX ? i - 1 : i;
                                }
                            }
                        }
                    }
                    
                    // Clamped so the caller can pass the result straight to Substring.
                    return Math.Max(0, Math.Min(bestIndex, content.Length));
                }
            }
            catch
            {
                // Fallback: 使用簡單的估算方法
                try
                {
                    using (var font = new Font("Segoe UI", MessageFontSize))
                    using (var g = Graphics.FromHwnd(IntPtr.Zero))
                    {
                        float relativeX = point.X - bounds.X;
                        float relativeY = point.Y - bounds.Y;
                        
                        float lineHeight = font.GetHeight(g);
                        int lineNumber = Math.Max(0, (int)(relativeY / lineHeight));
                        
                        float avgCharWidth = g.MeasureString("M", font).Width * 0.6f;
                        int approximateCharsPerLine = Math.Max(1, (int)(bounds.Width / avgCharWidth));
                        int columnNumber = Math.Max(0, (int)(relativeX / avgCharWidth));
                        
                        int index = lineNumber * approximateCharsPerLine + columnNumber;
                        return Math.Max(0, Math.Min(index, content.Length));
                    }
                }
                catch
                {
                    // If even the estimate fails, the caret goes to the start.
                    return 0;
                }
            }
        }
        
        /// <summary>
        /// 計算兩點距離
        /// </summary>
        private float Distance(PointF a, PointF b)
        {
            float dx = a.X - b.X;
            float dy = a.Y - b.Y;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }
        
        /// <summary>
        /// 根據選取的字符範圍更新 _selectedText
        /// </summary>
        private void UpdateSelectedText(string content)
        {
            if (string.IsNullOrEmpty(content) || _selectionStartChar < 0 || _selectionEndChar < 0)
            {
                _selectedText = "";
                return;
            }
            
            // Start and end may come in either order. Example: start 7 and end 3 select
            // Substring(3, 4), while equal values select nothing.
            int startIndex = Math.Min(_selectionStartChar, _selectionEndChar);
            int endIndex = Math.Max(_selectionStartChar, _selectionEndChar);
            
            // 確保索引在有效範圍內
            startIndex = Math.Max(0, Math.Min(startIndex, content.Length));
            endIndex = Math.Max(0, Math.Min(endIndex, content.Length));
            
            if (startIndex < endIndex)
            {
                _selectedText = content.Substring(startIndex, endIndex - startIndex);
            }
            else
            {
                _selectedText = "";
            }
        }
        
        /// <summary>
        /// 清除文字選取狀態
        /// </summary>
        private void ClearTextSelection()
        {
            _isSelectingText = false;
            _selectionMessageIndex = -1;
            _selectionStartChar = -1;
            _selectionEndChar = -1;
            _selectedText = "";
        }

        /// <summary>
        /// 繪製文字選取高亮 - 支持字符級別精確高亮
        /// </summary>
        private void DrawTextSelectionHighlight(
            Graphics graphics, 
            Font font, 
            string content, 
            RectangleF textBounds, 
            Brush selectionBrush)
        {
            // Uses the same ordering and clamping as UpdateSelectedText, so the highlight covers
            // exactly the characters that are copied. A single measurable range over the selection
            // yields a region that can span several wrapped lines.
            if (string.IsNullOrEmpty(content) || _selectionStartChar < 0 || _selectionEndChar < 0)
                return;
            
            int startIndex = Math.Min(_selectionStartChar, _selectionEndChar);
            int endIndex = Math.Max(_selectionStartChar, _selectionEndChar);
            
            // 確保索引在有效範圍內
            startIndex = Math.Max(0, Math.Min(startIndex, content.Length));
            endIndex = Math.Max(0, Math.Min(endIndex, content.Length));
            
            if (startIndex >= endIndex)
                return;
            
            // 使用 MeasureCharacterRanges 獲取精確的字符級別高亮區域
            try
            {
                using (var format = new StringFormat(StringFormat.GenericTypographic))
                {
                    format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
                    
                    var charRanges = new CharacterRange[] 
                    { 
                        new CharacterRange(startIndex, endIndex - startIndex) 
                    };
                    format.SetMeasurableCharacterRanges(charRanges);
                    
                    var regions = graphics.MeasureCharacterRanges(content, font, textBounds, format);
                    
                    if (regions.Length > 0)
                    {
                        // 使用區域來填充（支持不規則選取面積）
                        graphics.FillRegion(selectionBrush, regions[0]);
                        regions[0].Dispose();
                    }
                }
            }
            catch
            {
                // 如果 MeasureCharacterRanges 失敗，回退到整個文字區域高亮
                graphics.FillRectangle(selectionBrush, textBounds);
            }
        }

        /// <summary>
        /// Draws text with capitalized words rendered in bold.
        /// </summary>
        private void DrawFormattedText(Graphics graphics, Font regularFont, string content, Brush brush, RectangleF textBounds)
        {
            if (string.IsNullOrEmpty(content))
                return;

            // Parses first. A single non-bold segment is drawn as one string; otherwise each
            // segment is split at spaces and laid out word by word.
            var segments = ParseFormattedText(content);
            
            // If only one segment and not bold, draw normally (performance optimization)
            if (segments.Count == 1 && !segments[0].isBold)
            {
                graphics.DrawString(content, regularFont, brush, textBounds);
                return;
            }
            
            // Multiple segments need custom rendering
            using (Font boldFont = new Font(regularFont.FontFamily, regularFont.Size, FontStyle.Bold))
            using (var format = new StringFormat())
            {
                format.Trimming = StringTrimming.Word;
                format.FormatFlags = StringFormatFlags.NoClip;
                
                float currentX = textBounds.X;
                float currentY = textBounds.Y;
                float availableWidth = textBounds.Width;
                float lineHeight = regularFont.GetHeight(graphics);
                
                foreach (var segment in segments)
                {
                    Font currentFont = segment.isBold ? boldFont : regularFont;
                    
                    // Break long text into words for wrapping
                    string[] words = segment.text.Split(new[] { ' ' });
                    for (int w = 0; w < words.Length; w++)
                    {
                        string wordWithSpace = words[w];
                        if (w < words.Length - 1)
                            wordWithSpace += " ";
                        // Every word keeps its trailing space except a segment's last word, so the
                        // gap before the next segment comes from that segment's own text.
                        var wordSize = graphics.MeasureString(wordWithSpace, currentFont);
                        
                        // Check if word fits on current line
                        if (currentX + wordSize.Width > textBounds.Right && currentX > textBounds.X)
                        {
                            // A word that would cross the right edge moves to a new line unless it
                            // already starts a line; an over-long word at the start of a line is
                            // drawn as it is, past the edge.
                            currentX = textBounds.X;
                            currentY += lineHeight;
                        }
                        
                        // Words on lines starting at or below the bottom are not drawn, and
                        // currentX does not advance for them.
                        if (currentY < textBounds.Bottom)
                        {
                            graphics.DrawString(wordWithSpace, currentFont, brush, currentX, currentY);
                            // Advancing 3 less than the measured width pulls consecutive words
                            // slightly together.
                            currentX += wordSize.Width - 3; // Slight adjustment for character spacing
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Parses text into segments of normal and bold text.
        /// Words that start with an uppercase letter and consist only of letters (at least two) are bold.
        /// </summary>
        private List<(string text, bool isBold)> ParseFormattedText(string content)
        {
            var segments = new List<(string, bool)>();
            
            if (string.IsNullOrEmpty(content))
                return segments;
            
            // Example: 'Set Width to 5' yields 'Set' bold, ' ' normal, 'Width' bold and ' to 5'
            // normal. A lone capital, such as the 'A' in 'A cat', becomes its own segment that is
            // not bold.
            int i = 0;
            int length = content.Length;
            
            while (i < length)
            {
                // Look for the next uppercase letter
                int fieldNameStart = -1;
                for (int j = i; j < length; j++)
                {
                    if (char.IsUpper(content[j]))
                    {
                        fieldNameStart = j;
                        break;
                    }
                }
                
                if (fieldNameStart == -1)
                {
                    // No more uppercase, rest is normal text
                    if (i < length)
                        segments.Add((content.Substring(i), false));
                    break;
                }
                
                // Add any text before field name as normal
                if (fieldNameStart > i)
                    segments.Add((content.Substring(i, fieldNameStart - i), false));
                
                // Find end of the word (letters only)
                int fieldNameEnd = fieldNameStart + 1;
                // The word runs over any letters after the capital, upper or lower case, so
                // 'HTTPServer' is one word.
                while (fieldNameEnd < length && char.IsLetter(content[fieldNameEnd]))
                    fieldNameEnd++;

                string fieldName = content.Substring(fieldNameStart, fieldNameEnd - fieldNameStart);
                // Because the scan starts at a capital and stops at the first non-letter, the word
                // is always all letters with a capital first, so only its length decides boldness.
                bool isValidFieldName = fieldName.Length >= 2 && 
                                       char.IsUpper(fieldName[0]) && 
                                       fieldName.All(char.IsLetter);
                
                segments.Add((fieldName, isValidFieldName));
                i = fieldNameEnd;
            }
            
            return segments;
        }

        // ========================================================================
        // INPUT BOX METHODS
        // ========================================================================
        private void ShowInputTextBox(GH_Canvas canvas)
        {
            if (canvas == null) return;
            
            // Any existing box is removed first, so there is at most one overlay.
            RemoveInputTextBox(canvas);
            
            // 使用動態輸入區域（包含 Padding）
            float paddingX = 10;
            float paddingY = 8;
            float rightArea = 118;
            
            // The same inset rectangle as in UpdateInputTextBoxSize, projected into canvas control
            // pixels.
            RectangleF innerRect = new RectangleF(
                _inputBoxBounds.X + paddingX,
                _inputBoxBounds.Y + paddingY,
                _inputBoxBounds.Width - rightArea - paddingX,
                _inputBoxBounds.Height - paddingY * 2
            );
            
            var topLeft = new PointF(innerRect.X, innerRect.Y);
            var bottomRight = new PointF(innerRect.Right, innerRect.Bottom);
            
            var screenTopLeft = GH_Convert.ToPoint(canvas.Viewport.ProjectPoint(topLeft));
            var screenBottomRight = GH_Convert.ToPoint(canvas.Viewport.ProjectPoint(bottomRight));
            
            int width = screenBottomRight.X - screenTopLeft.X;
            int height = screenBottomRight.Y - screenTopLeft.Y;
            
            float zoom = canvas.Viewport.Zoom;
            float fontSize = MessageFontSize * zoom;
            // The font scales with zoom but stays between 7 and 12 points. Example: zoom 0.5 gives
            // 4.5, raised to 7; zoom 2 gives 18, capped at 12.
            fontSize = Math.Max(7f, Math.Min(fontSize, BubbleRadius));
            
            // The minimum height is the mode button's height converted to pixels at the current
            // zoom.
            _activeInputBox = new TextBox
            {
                Multiline = true,
                WordWrap = true,
                ScrollBars = ScrollBars.None,
                AcceptsReturn = true,
                AcceptsTab = false,
                Text = _inputText ?? "",
                Font = new Font("Segoe UI", fontSize),
                BorderStyle = BorderStyle.None,  // 無邊框
                BackColor = Color.White,
                ForeColor = Color.FromArgb(40, 40, 45),
                Location = screenTopLeft,
                Size = new Size(width, Math.Max(height, (int)(ThinkModeButtonHeight * zoom)))
            };
            
            // Set before the refresh so RenderInputBox stops painting the text underneath the
            // control.
            _isInputBoxActive = true;
            canvas.Refresh();
            
            // The handlers capture this canvas; TextChanged grows or shrinks the box as lines are
            // added or removed.
            _activeInputBox.KeyDown += CreateInputBoxKeyDownHandler(canvas);
            _activeInputBox.LostFocus += CreateInputBoxLostFocusHandler(canvas);
            _activeInputBox.TextChanged += CreateInputBoxTextChangedHandler(canvas);

            
            canvas.Controls.Add(_activeInputBox);
            // Focused with the caret at the end, so typing continues after the stored text.
            _activeInputBox.Focus();
            _activeInputBox.SelectionStart = _activeInputBox.Text.Length;
            _activeInputBox.SelectionLength = 0;
        }
        
        private void RemoveInputTextBox(GH_Canvas canvas)
        {
            // Cleared even when there is no box, so the painted text comes back.
            _isInputBoxActive = false;
            
            if (_activeInputBox != null && canvas != null)
            {
                // The field is cleared first: removing or disposing the focused box raises
                // LostFocus, which calls back here and must find nothing left to remove.
                var box = _activeInputBox;
                var font = box.Font;
                _activeInputBox = null;
                canvas.Controls.Remove(box);
                box.Dispose();
                // The box's own font is not disposed with it.
                font.Dispose();
            }
        }
        
        /// <summary>
        /// 設置附加圖片
        /// </summary>
        private void SetPendingImage(Image image, GH_Canvas canvas)
        {
            // The old attachment is cleared first, so when ProcessImage fails no image is left
            // attached; exceptions are swallowed.
            try
            {
                // 釋放之前的縮略圖
                ClearPendingImage();
                
                // 使用 ImageHelper 處理
                var (base64, mimeType, thumbnail) = ImageHelper.ProcessImage(image);
                _pendingImageBase64 = base64;
                _pendingImageMimeType = mimeType;
                _pendingImageThumbnail = thumbnail;
                
                // The new thumbnail adds its strip to the layout.
                ExpireLayout();
                canvas?.Refresh();
            }
            catch (Exception)
            {

            }
        }
        
        /// <summary>
        /// 清除附加圖片
        /// </summary>
        private void ClearPendingImage()
        {
            // Disposes the thumbnail it owns; SubmitMessage instead hands the thumbnail on without
            // disposing it.
            _pendingImageThumbnail?.Dispose();
            _pendingImageThumbnail = null;
            _pendingImageBase64 = null;
            _pendingImageMimeType = null;
            _thumbnailRemoveBounds = RectangleF.Empty;
        }
        
        /// <summary>
        /// 顯示檔案選擇對話框
        /// </summary>
        private void OpenImageFileDialog(GH_Canvas canvas)
        {
            using (var dialog = new OpenFileDialog())
            {
                dialog.Title = "選擇圖片";
                dialog.Filter = "圖片檔案|*.png;*.jpg;*.jpeg;*.gif;*.bmp|所有檔案|*.*";
                dialog.FilterIndex = 1;
                
                // Shown modally. On OK the file is loaded and attached, and the loaded image is
                // disposed afterwards; load failures are ignored.
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    try
                    {
                        var image = ImageHelper.LoadImageFromFile(dialog.FileName);
                        if (image != null)
                        {
                            SetPendingImage(image, canvas);
                            image.Dispose();
                        }
                    }
                    catch (Exception)
                    {

                    }
                }
            }
        }
        
        private void SubmitMessage(GH_Canvas canvas)
        {
            // An image alone is enough to send. Whitespace-only text without an image is ignored,
            // as is any call made while processing.
            bool hasText = !string.IsNullOrWhiteSpace(_inputText);
            bool hasImage = _pendingImageThumbnail != null;
            
            if (!hasText && !hasImage) return;
            if (_isProcessing) return;

            var component = OwnerComponent;
            if (component == null) return;
            
            // Capture input before clearing
            string message = _inputText?.Trim() ?? "";
            // The input is captured and then cleared before the request, so a second submit finds
            // nothing to send.
            _inputText = "";
            _isProcessing = true;
            
            // 捕捉附加圖片資訊
            Image thumbnail = _pendingImageThumbnail;
            string base64 = _pendingImageBase64;
            string mimeType = _pendingImageMimeType;
            
            // 清除附加圖片記錄 (但不釋放縮略圖，因為它現在被 ChatMessage 使用)
            _pendingImageThumbnail = null;
            _pendingImageBase64 = null;
            _pendingImageMimeType = null;
            _thumbnailRemoveBounds = RectangleF.Empty;
            
            // The input height, the scroll position (back to the newest message) and the dot
            // animation are reset for the new exchange.
            _dynamicInputHeight = InputBoxHeight;
            
            _chatScrollOffset = 0;
            
            _thinkingDots = 0;
            _thinkingTimer?.Start();
            
            // ExpireLayout accounts for the removed thumbnail strip and the reset input height at
            // the next render.
            ExpireLayout();
            canvas?.Refresh();
            
            component.ProcessChat(
                message,
                thumbnail,
                base64,
                mimeType,
                status => {
                    // The status callback shows the raw status as the component's message and
                    // reduces it to one word for the chat status line.
                    component.Message = status;
                    
                    // 狀態轉換為單個詞，加上動畫點點
                    if (status != null)
                    {
                        // The checks run in order and the first match wins. Example: 'Fixing code'
                        // gives Fixing, 'Processing request' gives Thinking, and 'Waiting for
                        // server...' matches none, so it becomes its first word, Waiting.
                        if (status.Contains("Fix"))
                            _processingStatus = "Fixing";
                        else if (status.Contains("Think") || status.Contains("Process"))
                            _processingStatus = "Thinking";
                        else if (status.Contains("Repl"))
                            _processingStatus = "Replying";
                        else if (status.Contains("Generat") || status.Contains("Improv"))
                            _processingStatus = "Generating";
                        else
                            _processingStatus = status.TrimEnd('.').Split(' ')[0];
                    }
                    
                    // Reset scroll to bottom when new response arrives
                    _chatScrollOffset = 0;
                    // Each status update also returns to the newest message and redoes the layout,
                    // since the chat content may have grown.
                    ExpireLayout();
                    canvas?.Refresh();
                },
                () => {
                    // The completion callback ends processing and the dot animation and scrolls to
                    // the newest message.
                    _isProcessing = false;
                    _thinkingTimer?.Stop();
                    
                    // Reset scroll to bottom when response completes
                    _chatScrollOffset = 0;
                    ExpireLayout();
                    canvas?.Refresh();
                }
            );
        }
        
        /// <summary>
        /// 輸入框鍵盤事件處理器
        /// </summary>
        private KeyEventHandler CreateInputBoxKeyDownHandler(GH_Canvas canvas)
        {
            return (object sender, KeyEventArgs e) =>
            {
                if (e.KeyCode == Keys.Escape)
                {
                    // Escape closes the box; the text typed so far stays in _inputText, where
                    // TextChanged has been keeping it.
                    RemoveInputTextBox(canvas);
                    canvas.Refresh();
                    e.Handled = true;
                }
                else if (e.KeyCode == Keys.Return && !e.Shift)
                {
                    // Enter sends, while Shift+Enter falls through so the multiline box inserts a
                    // newline. The text is trimmed and stored first because RemoveInputTextBox
                    // disposes the box.
                    _inputText = _activeInputBox.Text.Trim();
                    
                    // 支援圖片-only 發送（文字可為空）
                    if (!string.IsNullOrEmpty(_inputText) || _pendingImageThumbnail != null)
                    {
                        RemoveInputTextBox(canvas);
                        // 記錄時間以保護發送按鈕防抖動
                        _lastSubmitTime = DateTime.Now;
                        SubmitMessage(canvas);
                    }
                    // Enter is swallowed even when there is nothing to send, so no newline is
                    // typed.
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                }
                else if (e.KeyCode == Keys.V && e.Control && _pendingImageThumbnail == null)
                {
                    // Ctrl+V: 嘗試貼上剪貼簿圖片
                    var clipboardImage = ImageHelper.GetImageFromClipboard();
                    // Ctrl+V takes an image only when none is attached. If the clipboard holds no
                    // image, the key is not handled and the box pastes text as usual.
                    if (clipboardImage != null)
                    {
                        SetPendingImage(clipboardImage, canvas);
                        clipboardImage.Dispose();
                        e.Handled = true;
                        e.SuppressKeyPress = true;
                    }
                }
            };
        }
        
        /// <summary>
        /// 輸入框失焦事件處理器
        /// </summary>
        private EventHandler CreateInputBoxLostFocusHandler(GH_Canvas canvas)
        {
            return (object sender, EventArgs e) =>
            {
                // Removing the box on Enter or Esc may raise LostFocus again after disposal. The
                // null-conditional prevents a crash in that case, and the text TextChanged already
                // kept stays.
                _inputText = _activeInputBox?.Text ?? _inputText;
                RemoveInputTextBox(canvas);
                // ExpireLayout lets the stored text and box height show again in the painted box.
                ExpireLayout();
                canvas.Refresh();
            };
        }
        
        /// <summary>
        /// 輸入框文字變更事件處理器
        /// </summary>
        private EventHandler CreateInputBoxTextChangedHandler(GH_Canvas canvas)
        {
            return (object sender, EventArgs e) =>
            {
                // Keeps _inputText in step with every keystroke.
                _inputText = _activeInputBox?.Text ?? "";
                
                if (_activeInputBox != null)
                {
                    // Measured in control pixels at the box's own width, with the same wrapping
                    // flags that CalculateInputHeight uses.
                    var textSize = TextRenderer.MeasureText(
                        _inputText + " ", 
                        _activeInputBox.Font,
                        new Size(_activeInputBox.Width, int.MaxValue),
                        TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl
                    );
                    
                    float zoom = canvas.Viewport.Zoom;
                    // Pixels are divided by zoom to give canvas units. Example: 60 pixels at zoom
                    // 2 is 30 units, plus 16 gives 46, within the 36 to 120 range.
                    float contentHeightWorld = textSize.Height / zoom;
                    float desiredHeight = contentHeightWorld + BubbleRadius + 4;
                    
                    float maxHeight = 120f;
                    _dynamicInputHeight = Math.Max(InputBoxHeight, Math.Min(desiredHeight, maxHeight));
                }
                
                // Layout runs directly instead of waiting for a render, so UpdateInputTextBoxSize
                // sees the new box height and resizes the control within the same event.
                Layout();
                
                UpdateInputTextBoxSize(canvas);
                
                canvas.Refresh();
            };
        }
    }
}
