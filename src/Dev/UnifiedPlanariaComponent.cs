/*
 * Turns chat messages into C# script behaviour on a Grasshopper node that hosts a hidden C# script
 * component. ProcessChat sends the chat history, the current parameters, the source code and the
 * latest errors and warnings to PlanariaApiService on a background task, and streams the reply
 * into the chat history on the UI thread. A "generate" or "improve" result rebuilds the node's
 * parameters and code, and a compile failure starts a background auto-fix. SolveInstance copies
 * this node's parameters onto the inner script component, then runs its non-public SolveInstance
 * through reflection with this node's data access. Write and Read keep the code, the label and the
 * text of the chat across saves.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Grasshopper;
using Grasshopper.Kernel;
using GrasshopperAI.Generation;
using GrasshopperAI.Resources;
using GrasshopperAI.Services;
using Grasshopper.Kernel.Attributes;
using GH_IO.Serialization;
using System.Reflection;

namespace GrasshopperAI.Dev
{
    /// <summary>
    /// Implements IGH_VariableParameterComponent so users and the generator can add and remove
    /// inputs and outputs. The inner script component only mirrors those parameters and is rebuilt
    /// from them before every solve.
    /// </summary>
    public class UnifiedPlanariaComponent : GH_Component, IGH_VariableParameterComponent
    {
        /// <summary>
        /// Emitted lazily by EnsureInternalScriptComponent and replaced by
        /// RecreateInternalComponent when different code arrives. It is typed as object and reached
        /// only through reflection and the IGH_Component interface.
        /// </summary>
        private object _internalScriptComponent;
        /// <summary>
        /// The code the chat last produced. Empty or whitespace counts as no code (see HasCode),
        /// and SolveInstance then runs nothing.
        /// </summary>
        private string _sourceCode = "";
        /// <summary>
        /// Kept in step with the component's Message by SetLabel and Read, so the label shown under
        /// the node survives a save.
        /// </summary>
        private string _componentLabel = "";
        /// <summary>
        /// True only while a background auto-fix runs. SolveInstance returns early meanwhile, so
        /// broken code is not executed between fix attempts.
        /// </summary>
        private bool _isFixing;

        /// <summary>
        /// Seeded into every new node's history by the constructor, so a fresh node shows this
        /// greeting rather than the welcome text.
        /// </summary>
        private const string ChatGreeting = "Hey there! I'm Planaria.\r\nI turn your ideas into Grasshopper components — so you can focus on design.\r\n\r\nTry something like:\r\n• Sort all points by X and connect as Polyline\r\n• Generate a staircase";

        /// <summary>
        /// Shown as a blank-level runtime message only when there is no code and the chat history
        /// is empty, which can happen after Read loads a file with no chat entries.
        /// </summary>
        private const string WelcomeMessage = "Welcome to Planaria\r\n\r\nDescribe what you want in natural language,\r\nand a component will be generated for you.\r\n" +
            "--------------------------------------------\r\n" +
            "WHAT YOU CAN CREATE\r\n\r\n" +
            "Geometry\r\n" +
            "- Create a spiral along a curve\r\n" +
            "- Generate Voronoi cells from points\r\n" +
            "- Loft surfaces with variable twist\r\n\r\n" +
            "Data Processing\r\n" +
            "- Sort points by distance to origin\r\n" +
            "- Remove duplicates from a list\r\n" +
            "- Group curves by their length\r\n\r\n" +
            "Math & Logic\r\n" +
            "- Calculate moving average of values\r\n" +
            "- Map numbers from one range to another\r\n" +
            "- Filter list where value > threshold\r\n\r\n" +
            "Analysis\r\n" +
            "- Find closest point on each curve\r\n" +
            "- Measure angles between vectors\r\n" +
            "- Count intersections between curves\r\n" +
            "--------------------------------------------\r\n" +
            "IMAGE SUPPORT\r\n" +
            "Paste or drag images to help understand:\r\n" +
            "- Screenshots of geometry you want\r\n" +
            "- Diagrams explaining your logic\r\n" +
            "- Reference images for patterns\r\n" +
            "--------------------------------------------\r\n" +
            "TIP\r\n" +
            "Modular design works best --\r\n" +
            "focused components are easier to tweak and reuse.\r\n" +
            "--------------------------------------------\r\n" +
            "Type below to start";

        /// <summary>
        /// Guards streamingMessage and contentBuilder, which the streaming worker thread writes and
        /// the UI-thread callbacks read.
        /// </summary>
        private readonly object _streamLock = new object();

        /// <summary>
        /// Holds chat messages in order. Write and Read persist only role and text, so image data
        /// lives here for the current session only.
        /// </summary>
        private List<ChatMessage> _chatHistory = new List<ChatMessage>();
        /// <summary>
        /// A new source is made for each request. finishProcessing compares tokens with it to tell
        /// whether its request is still the current one.
        /// </summary>
        private CancellationTokenSource _chatCancellation;
        /// <summary>
        /// Set when a request starts and cleared by finishProcessing or CancelChat. ProcessChat
        /// refuses a second request while it is set.
        /// </summary>
        private bool _isProcessing;
        /// <summary>
        /// The cap is applied only when a user message is added. Assistant replies added afterwards
        /// can take the count above 50 until the next user message trims it.
        /// </summary>
        private const int MaxChatHistory = 50; // Keep last 50 messages

        /// <summary>
        /// Whitespace-only code counts as absent, so SolveInstance treats such a node like one that
        /// has only chat.
        /// </summary>
        public bool HasCode => !string.IsNullOrWhiteSpace(_sourceCode);

        public UnifiedPlanariaComponent()
            : base("Planaria", "Planaria", "AI-powered C# component with chat interface", "Planaria", "Tools")
        {
            // The history therefore starts with one assistant message, and the welcome branch in
            // SolveInstance does not fire for a new node.
            _chatHistory.Add(new ChatMessage(ChatRole.Assistant, ChatGreeting));
        }
        /// <summary>
        /// Re-solves the node on the UI thread when the auth state changes, so the event may be
        /// raised from any thread. Both the dispatch and the expiry swallow exceptions, so the
        /// handler never throws back into the code raising the event.
        /// </summary>
        private void OnAuthStateChanged(object sender, EventArgs e)
        {
            try
            {
                Rhino.RhinoApp.InvokeOnUiThread(new Action(() =>
                {
                    try { ExpireSolution(true); } catch (Exception) { }
                }));
            }
            catch (Exception) { }
        }

        public override void AddedToDocument(GH_Document document)
        {
            // A static event holds a reference to this node; it is taken here, also when undo
            // restores the node, and removed in RemovedFromDocument, which keeps deleted nodes
            // and nodes never added from being kept alive and re-solved.
            Auth.AuthService.AuthStateChanged += OnAuthStateChanged;
            base.AddedToDocument(document);
        }

        public override void RemovedFromDocument(GH_Document document)
        {
            Auth.AuthService.AuthStateChanged -= OnAuthStateChanged;

            // Ensure attributes are cleaned up
            if (m_attributes is UnifiedPlanariaAttributes attrs)
            {
                attrs.Cleanup();
            }

            base.RemovedFromDocument(document);
        }
        /// <summary>
        /// Grasshopper stores this identifier with every saved instance. Changing it means existing
        /// files no longer find this component type.
        /// </summary>
        public override Guid ComponentGuid => new Guid("B2C3D4E5-F6A7-5B6C-9D0E-1F2A3B4C5D6E");

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override Bitmap Icon => IconResources.AIScriptIcon;

        /// <summary>
        /// Swaps in the custom attributes. RemovedFromDocument and the AIRequestOptions calls
        /// expect this type when they cast m_attributes or Attributes.
        /// </summary>
        public override void CreateAttributes()
        {
            m_attributes = new UnifiedPlanariaAttributes(this);
        }

        /// <summary>
        /// No fixed inputs are registered. All parameters come from CreateParameter or from
        /// ComponentGenerator.SyncComponentParameters.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Inputs are managed by the internal ScriptComponent
        }

        /// <summary>
        /// As with inputs, outputs are created only through the variable-parameter interface and
        /// the generator.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Outputs are managed by the internal ScriptComponent
        }

        /// <summary>
        /// Gets its result by running the inner script component against this node's own data
        /// access, so the inner code reads this node's inputs and writes its outputs. The branches
        /// run in order: the welcome text, chat without code, an auto-fix in progress, an inner
        /// component that cannot be created, and finally a normal run.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Clears messages left by the last run first, so the errors copied below reflect only
            // this solve.
            ClearRuntimeMessages();

            // Empty state: no code and no chat history
            if (!HasCode && _chatHistory.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Blank, WelcomeMessage);
                return;
            }

            // Has chat history but no code yet
            if (!HasCode)
            {
                return;
            }

            // While fixing, don't execute - let OnObjectChanged trigger re-execution
            if (_isFixing)
            {
                return;
            }

            // Creates the inner component on first use. This fails while Instances.ComponentServer
            // is null or EmitObject throws.
            if (!EnsureInternalScriptComponent())
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Internal component not ready");
                return;
            }

            try
            {
                // Rebuilds the inner parameters from this node's current ones on every solve, so a
                // parameter the user added or renamed reaches the script before it runs.
                SyncParametersToInternalComponent();

                if (!(_internalScriptComponent is IGH_Component scriptComp))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Internal component error");
                    return;
                }

                // The script component's SolveInstance is not public, so it is found by
                // reflection. If it is missing, the solve ends with no output and no message.
                var solveMethod = scriptComp.GetType().GetMethod("SolveInstance", BindingFlags.NonPublic | BindingFlags.Instance);
                if (solveMethod != null)
                {
                    // Null strings inside the script source are replaced with "" before each run,
                    // and old inner data and messages are cleared, so stale results are not copied
                    // again.
                    FixScriptSourceNullStrings();
                    scriptComp.ClearData();

                    if (_internalScriptComponent is GH_ActiveObject ghActiveObj)
                    {
                        ghActiveObj.ClearRuntimeMessages();
                    }

                    // Passes this node's IGH_DataAccess straight through. Inputs and outputs line
                    // up by index because SyncParametersToInternalComponent built the inner lists
                    // in the same order.
                    solveMethod.Invoke(scriptComp, new object[] { DA });

                    // The inner component's errors and warnings are read after the run and
                    // re-added here, since only this node is visible on the canvas. Remarks and
                    // other levels are not copied.
                    var errors = ((IGH_ActiveObject)scriptComp).RuntimeMessages(GH_RuntimeMessageLevel.Error).ToList();
                    var warnings = ((IGH_ActiveObject)scriptComp).RuntimeMessages(GH_RuntimeMessageLevel.Warning).ToList();

                    foreach (var error in errors)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, error);
                    }

                    foreach (var warning in warnings)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, warning);
                    }
                }
            }
            catch (Exception ex)
            {
                // Reflection wraps exceptions thrown inside the invoked method in a
                // TargetInvocationException, so the inner exception carries the script's real
                // message.
                var innerException = ex.InnerException ?? ex;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Error: " + innerException.Message);
            }
        }

        // ============ Chat Functionality ============

        public IReadOnlyList<ChatMessage> ChatHistory => _chatHistory.AsReadOnly();

        /// <summary>
        /// Simple chat without image (backward compatible)
        /// </summary>
        public void ProcessChat(string userMessage, Action<string> onStatusUpdate, Action onComplete)
        {
            // Forwards with no image, so only the text check decides whether the call returns
            // early.
            ProcessChat(userMessage, null, null, null, onStatusUpdate, onComplete);
        }

        /// <summary>
        /// Chat with optional image support
        /// </summary>
        public void ProcessChat(string userMessage, System.Drawing.Image imageThumbnail, string imageBase64, string imageMimeType, Action<string> onStatusUpdate, Action onComplete)
        {
            // A call with neither text nor image, or one made while a request is running, still
            // calls onComplete. The caller's UI is released, but nothing is added to the history.
            if (string.IsNullOrWhiteSpace(userMessage) && string.IsNullOrEmpty(imageBase64))
            {
                onComplete?.Invoke();
                return;
            }

            if (IsProcessing)
            {
                onComplete?.Invoke();
                return;
            }

            // The token is captured locally so the background task and finishProcessing keep the
            // one belonging to this request, even after a later call replaces _chatCancellation.
            _chatCancellation = new CancellationTokenSource();
            var cancellationToken = _chatCancellation.Token;
            _isProcessing = true;

            // Add user message to history (with image if provided)
            ChatMessage userChatMessage;
            if (!string.IsNullOrEmpty(imageBase64))
            {
                // An image-only message is stored with empty text. When sent, its Content becomes
                // the "[Image]" placeholder.
                userChatMessage = new ChatMessage(ChatRole.User, userMessage ?? "", imageThumbnail, imageBase64, imageMimeType);
            }
            else
            {
                userChatMessage = new ChatMessage(ChatRole.User, userMessage);
            }
            _chatHistory.Add(userChatMessage);

            // Limit history size
            if (_chatHistory.Count > MaxChatHistory)
            {
                // Drops the oldest messages first and disposes their thumbnails. For example, 51
                // messages gives toRemove = 1, so index 0 is disposed and removed.
                int toRemove = _chatHistory.Count - MaxChatHistory;
                for (int i = 0; i < toRemove; i++)
                {
                    _chatHistory[i].ImageThumbnail?.Dispose();
                }
                _chatHistory.RemoveRange(0, toRemove);
            }

            // Prepare data for async call
            var messagesDto = _chatHistory.Select((m, index) => new PlanariaApiService.ChatMessageDto
            {
                Role = m.Role == ChatRole.User ? "user" : "assistant",
                // For image-only messages, supply a placeholder caption.
                Content = m.HasImage
                    ? (string.IsNullOrWhiteSpace(m.Content) ? "[Image]" : m.Content)
                    : m.Content,
                // Only include image data for the latest user message
                ImageBase64 = (index == _chatHistory.Count - 1 && m.HasImage) ? m.ImageBase64 : null,
                ImageMimeType = (index == _chatHistory.Count - 1 && m.HasImage) ? m.ImageMimeType : null
            }).ToList();

            // Get current parameters for context
            var inputParams = Params.Input.Select(p => new PlanariaApiService.ParamInfo
            {
                Name = p.NickName ?? p.Name,
                Type = p.TypeName,
                Access = p.Access == GH_ParamAccess.list ? "list" : "item"
            }).ToList();

            // Parameters are described by nickname, falling back to name, and access is reduced to
            // "list" or "item", so tree access is reported as "item".
            var outputParams = Params.Output.Select(p => new PlanariaApiService.ParamInfo
            {
                Name = p.NickName ?? p.Name,
                Type = p.TypeName,
                Access = p.Access == GH_ParamAccess.list ? "list" : "item"
            }).ToList();

            // Collect runtime state for Planaria to analyze data flow
            var runtimeMessages = new List<PlanariaApiService.RuntimeMessage>();
            // These are this node's messages from its last solve, which include errors copied up
            // from the inner script, so the service sees why the current code fails.
            foreach (var msg in RuntimeMessages(GH_RuntimeMessageLevel.Error))
            {
                runtimeMessages.Add(new PlanariaApiService.RuntimeMessage { Level = "error", Text = msg });
            }
            foreach (var msg in RuntimeMessages(GH_RuntimeMessageLevel.Warning))
            {
                runtimeMessages.Add(new PlanariaApiService.RuntimeMessage { Level = "warning", Text = msg });
            }

            // Sent as null when there are no messages. Otherwise the status is "error" if any
            // error is present, and "warning" if there are only warnings.
            var runtime = runtimeMessages.Count > 0 ? new PlanariaApiService.RuntimeState
            {
                Status = runtimeMessages.Any(m => m.Level == "error") ? "error" : "warning",
                Messages = runtimeMessages
            } : null;

            // Run API call in background without blocking GrassHopper UI thread
            Task.Run(async () =>
            {
                // This executes on a background thread, not the main UI thread
                try
                {
                    // A request cancelled before the task starts finishes through the usual path
                    // without contacting the service.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        Rhino.RhinoApp.InvokeOnUiThread(new Action(finishProcessing));
                        return;
                    }

                    // Update status
                    Rhino.RhinoApp.InvokeOnUiThread(new Action(() =>
                    {
                        onStatusUpdate?.Invoke("Processing...");
                    }));

                    // Call API with progressive streaming
                    var apiService = new PlanariaApiService();

                    // These locals are shared between the streaming callback and the completion
                    // code that runs after the await. completeEvent stays null unless a "complete"
                    // event arrives.
                    string detectedAction = null;
                    ChatMessage streamingMessage = null;
                    // Chunks are ignored until an "action" event has set this, so text streamed
                    // before the action is known is dropped.
                    bool actionProcessed = false;
                    var contentBuilder = new System.Text.StringBuilder();
                    DateTime lastRefresh = DateTime.MinValue;
                    PlanariaApiService.ChatStreamEvent completeEvent = null;

                    // Each event is handled on the worker thread and passes any UI work to Rhino's
                    // UI thread. The request options are read from the attributes at the moment of
                    // the call.
                    await apiService.ChatStreamAsync(
                        messagesDto,
                        this.HasCode,
                        this._sourceCode,
                        inputParams,
                        outputParams,
                        runtime,
                        (evt) =>  // onEvent callback
                        {
                            switch (evt.Type)
                            {
                                case "action":
                                    // The last action seen is kept as a fallback in case the
                                    // completion event does not name one.
                                    detectedAction = evt.Action;
                                    if (detectedAction == "respond" || detectedAction == "clarify")
                                    {
                                        // For "respond" and "clarify", an empty assistant message
                                        // is added on the UI thread to receive streamed text. The
                                        // worker waits up to one second for it, so later chunks
                                        // usually find it already in place. If the wait times out,
                                        // the streaming code checks the message for null.
                                        using (var waitHandle = new ManualResetEventSlim(false))
                                        {
                                            Rhino.RhinoApp.InvokeOnUiThread(new Action(() =>
                                            {
                                                lock (_streamLock)
                                                {
                                                    streamingMessage = new ChatMessage(ChatRole.Assistant, "");
                                                    _chatHistory.Add(streamingMessage);
                                                }
                                                onStatusUpdate?.Invoke(detectedAction == "respond" ? "Replying..." : "Thinking...");
                                                waitHandle.Set();
                                            }));
                                            waitHandle.Wait(1000);
                                        }
                                        actionProcessed = true;
                                    }
                                    else
                                    {
                                        // Other actions such as "generate" and "improve" get no
                                        // streaming message. Their chunks still collect in
                                        // contentBuilder but are never shown, and their reply is
                                        // added when the request completes.
                                        Rhino.RhinoApp.InvokeOnUiThread(new Action(() =>
                                        {
                                            onStatusUpdate?.Invoke("Thinking...");
                                        }));
                                        actionProcessed = true;
                                    }
                                    break;

                                // Shows progress text from the service, falling back to
                                // "Thinking..." when the event carries none.
                                case "generating":
                                    Rhino.RhinoApp.InvokeOnUiThread(new Action(() =>
                                    {
                                        var status = evt.Message ?? "Thinking...";
                                        onStatusUpdate?.Invoke(status);
                                    }));
                                    break;

                                case "chunk":
                                    // After cancellation, further chunks are neither collected nor
                                    // displayed.
                                    if (cancellationToken.IsCancellationRequested) return;

                                    if (evt.Content != null && actionProcessed)
                                    {
                                        lock (_streamLock)
                                        {
                                            contentBuilder.Append(evt.Content);
                                        }

                                        var now = DateTime.Now;
                                        // Limits redraws to about one every 50 ms. For chunks at
                                        // 0, 20 and 60 ms, the first redraws because lastRefresh
                                        // starts at MinValue, the one at 20 ms only appends, and
                                        // the one at 60 ms redraws with all three. The trailing "
                                        // |" acts as a typing cursor while text streams.
                                        if ((now - lastRefresh).TotalMilliseconds > 50)
                                        {
                                            lastRefresh = now;
                                            Rhino.RhinoApp.InvokeOnUiThread(new Action(() =>
                                            {
                                                lock (_streamLock)
                                                {
                                                    if (streamingMessage != null)
                                                    {
                                                        // The UI thread rebuilds the displayed text from the
                                                        // whole builder under the lock, so every appended
                                                        // chunk shows up at the next refresh, including ones
                                                        // whose own refresh was skipped.
                                                        streamingMessage.Content = contentBuilder.ToString() + " |";
                                                    }
                                                }
                                                if (this.Attributes != null)
                                                {
                                                    Grasshopper.Instances.ActiveCanvas?.Refresh();
                                                }
                                            }));
                                        }
                                    }
                                    break;

                                case "complete":
                                    // Writes the final text without the cursor mark. The event is
                                    // kept so the action can be carried out once the stream call
                                    // returns.
                                    Rhino.RhinoApp.InvokeOnUiThread(new Action(() =>
                                    {
                                        lock (_streamLock)
                                        {
                                            if (streamingMessage != null)
                                            {
                                                streamingMessage.Content = contentBuilder.ToString();
                                            }
                                        }
                                        if (this.Attributes != null)
                                        {
                                            Grasshopper.Instances.ActiveCanvas?.Refresh();
                                        }
                                    }));
                                    completeEvent = evt;  // Store for processing in finishProcessing
                                    break;

                                case "error":
                                    Rhino.RhinoApp.InvokeOnUiThread(new Action(() =>
                                    {
                                        // HandleApiError's result counts as a limit notice unless
                                        // it starts with "✗". Limit notices are shown as they are,
                                        // and other errors get an "Error: " prefix.
                                        var errorMsg = evt.Error ?? "Unknown error";
                                        var formattedError = AIComponentHelper.HandleApiError(this, errorMsg);
                                        bool isLimitError = !formattedError.StartsWith("✗");

                                        lock (_streamLock)
                                        {
                                            // With a streaming message in place, the error
                                            // replaces its partial text. Otherwise the error is
                                            // added as a new assistant message.
                                            if (streamingMessage != null)
                                            {
                                                streamingMessage.Content = isLimitError ? formattedError : "Error: " + formattedError;
                                            }
                                            else
                                            {
                                                _chatHistory.Add(new ChatMessage(ChatRole.Assistant, isLimitError ? formattedError : "Error: " + formattedError));
                                            }
                                        }

                                        onStatusUpdate?.Invoke(isLimitError ? "Limit" : "Error");
                                    }));
                                    break;
                            }
                        },
                        AIRequestOptions.FromAttributes(Attributes as UnifiedPlanariaAttributes),
                        cancellationToken);

                    // Final completion - use stored completeEvent and detectedAction
                    Rhino.RhinoApp.InvokeOnUiThread(new Action(() =>
                    {
                        // No completion event arrives after an error or a cancelled stream. The
                        // request then ends here, with whatever message the error handler already
                        // added.
                        if (completeEvent == null)
                        {
                            finishProcessing();
                            return;
                        }

                        // Chooses the action from the completion event first, then from the
                        // earlier action event, and defaults to "respond" when neither named one.
                        var action = completeEvent.Action ?? detectedAction ?? "respond";

                        switch (action)
                        {
                            case "respond":
                                onStatusUpdate?.Invoke("Replied");
                                finishProcessing();
                                break;

                            case "clarify":
                                onStatusUpdate?.Invoke("Question");
                                finishProcessing();
                                break;

                            case "generate":
                            case "improve":
                                if (completeEvent.GenerationResult != null)
                                {
                                    var genResult = completeEvent.GenerationResult;

                                    // Parameters are rebuilt and laid out before SetSourceCode, so
                                    // the inner component is synced to the new inputs and outputs
                                    // before the new code is injected.
                                    GrasshopperAI.Generation.ComponentGenerator.SyncComponentParameters(this, genResult);

                                    Params.OnParametersChanged();
                                    if (Attributes != null)
                                    {
                                        Attributes.ExpireLayout();
                                        Attributes.PerformLayout();
                                    }

                                    SetSourceCode(genResult.Code);
                                    SetLabel(genResult.Label ?? "Script");

                                    // Check for compilation errors
                                    var compileCheck = ComponentGenerator.CheckCompilationErrors(this);
                                    // On compile errors the node is blocked from solving, a status
                                    // message is added, and the fix runs on another task. Ending
                                    // the request is left to that task.
                                    if (compileCheck.HasErrors)
                                    {
                                        string originalCode = genResult.Code;
                                        string componentDescription = userMessage;

                                        // Set before ExpireSolution, so the solve that this
                                        // triggers returns early instead of running the broken
                                        // code.
                                        _isFixing = true;
                                        ExpireSolution(true);

                                        // Show generating message first
                                        string initialMessage = !string.IsNullOrWhiteSpace(completeEvent.Message)
                                            ? completeEvent.Message + "\n\nCompilation error detected, attempting to fix..."
                                            : "Generated " + genResult.Label + "\n\nCompilation error detected, attempting to fix...";

                                        _chatHistory.Add(new ChatMessage(ChatRole.Assistant, initialMessage));
                                        onStatusUpdate?.Invoke("Fixing...");

                                        // Capture param lists before background task
                                        var fixInputParams = Params.Input.Select(p => p.NickName ?? p.Name).ToArray();
                                        var fixOutputParams = Params.Output.Select(p => p.NickName ?? p.Name).ToArray();
                                        var fixAccessMap = new Dictionary<string, string>();
                                        foreach (var param in Params.Input)
                                            fixAccessMap[param.NickName ?? param.Name] = param.Access == GH_ParamAccess.list ? "list" : "item";
                                        foreach (var param in Params.Output)
                                            fixAccessMap[param.NickName ?? param.Name] = param.Access == GH_ParamAccess.list ? "list" : "item";

                                        // Run auto-fix in background to avoid freezing UI
                                        Task.Run(async () =>
                                        {
                                            try
                                            {
                                                var fixOptions = AIRequestOptions.FromAttributes(Attributes as UnifiedPlanariaAttributes);
                                                // Up to three attempts. The status text passed to
                                                // the callback is ignored, and each call only
                                                // re-solves the node on the UI thread.
                                                await AIComponentHelper.IterativeErrorFixAsync(
                                                    this,
                                                    originalCode,
                                                    componentDescription,
                                                    fixInputParams,
                                                    fixOutputParams,
                                                    fixAccessMap,
                                                    maxAttempts: 3,
                                                    updateStatusCallback: (status) =>
                                                    {
                                                        Rhino.RhinoApp.InvokeOnUiThread(new Action(() => ExpireSolution(true)));
                                                    },
                                                    componentId: genResult.ComponentId,
                                                    componentLabel: genResult.Label,
                                                    componentInputs: fixInputParams,
                                                    componentOutputs: fixOutputParams,
                                                    parentComponentId: genResult.ParentComponentId,
                                                    options: fixOptions);

                                                Rhino.RhinoApp.InvokeOnUiThread(new Action(() =>
                                                {
                                                    // The flag is cleared before the final check, so the
                                                    // re-solve below runs the fixed or still-broken code
                                                    // and shows its real errors on the node.
                                                    _isFixing = false;
                                                    var finalCheck = ComponentGenerator.CheckCompilationErrors(this);
                                                    if (finalCheck.HasErrors)
                                                    {
                                                        _chatHistory.Add(new ChatMessage(ChatRole.Assistant, "Auto-fix failed. Please try providing more details or adjusting your request.\n\nError: " + finalCheck.ErrorMessage));
                                                        onStatusUpdate?.Invoke("Fix Failed");
                                                    }
                                                    else
                                                    {
                                                        _chatHistory.Add(new ChatMessage(ChatRole.Assistant, "Compilation successful!\n\nAnything you'd like to improve?"));
                                                        onStatusUpdate?.Invoke("Fixed");
                                                    }

                                                    // Update the component and refresh canvas
                                                    ExpireSolution(true);
                                                    // This call, or the one in the catch below, is the
                                                    // only place that ends a request whose code needed
                                                    // fixing.
                                                    finishProcessing();
                                                }));
                                            }
                                            catch (Exception fixEx)
                                            {
                                                Rhino.RhinoApp.InvokeOnUiThread(new Action(() =>
                                                {
                                                    _isFixing = false;
                                                    _chatHistory.Add(new ChatMessage(ChatRole.Assistant, "Error during fix process: " + fixEx.Message));
                                                    onStatusUpdate?.Invoke("Error");
                                                    ExpireSolution(true);
                                                    finishProcessing();
                                                }));
                                            }
                                        });

                                        // finishProcessing will be called after fix completes in the background task
                                        break;
                                    }

                                    // No compilation errors - continue normal flow
                                    string actionLabel = action == "generate" ? "Generated" : "Improved";

                                    // Prefers the service's own message. Otherwise the reply is
                                    // built from the label, with a different follow-up question
                                    // for "generate" and for "improve".
                                    string displayMessage = !string.IsNullOrWhiteSpace(completeEvent.Message)
                                        ? completeEvent.Message
                                        : (action == "generate"
                                            ? "Generated " + genResult.Label + "\n\nAnything you'd like to improve?"
                                            : "Improved " + genResult.Label + "\n\nNeed any other adjustments?");

                                    _chatHistory.Add(new ChatMessage(ChatRole.Assistant, displayMessage));
                                    onStatusUpdate?.Invoke(actionLabel);

                                    // Register the component together with its parent ID
                                    if (!string.IsNullOrEmpty(genResult.ComponentId))
                                    {
                                        var registeredInputs = genResult.InputParameters ?? Params.Input.Select(p => p.NickName ?? p.Name).ToList();
                                        var registeredOutputs = genResult.OutputParameters ?? Params.Output.Select(p => p.NickName ?? p.Name).ToList();

                                        var apiSvc = new PlanariaApiService();
                                        // The returned task is not awaited, so the chat finishes
                                        // without waiting for registration, and registration
                                        // errors are not seen here.
                                        apiSvc.RegisterComponentAsync(
                                            genResult.ComponentId,
                                            genResult.Code,
                                            genResult.Label,
                                            userMessage,
                                            registeredInputs,
                                            registeredOutputs,
                                            genResult.ParentComponentId);
                                    }
                                }
                                else
                                {
                                    // A generate or improve reply without a result is shown as the
                                    // service's message, or as "Failed to generate".
                                    _chatHistory.Add(new ChatMessage(ChatRole.Assistant, completeEvent.Message ?? "Failed to generate"));
                                    onStatusUpdate?.Invoke("Failed");
                                }
                                finishProcessing();
                                break;

                            default:
                                // Any other action is shown as plain text and ends the request.
                                _chatHistory.Add(new ChatMessage(ChatRole.Assistant, completeEvent.Message ?? "Unknown response"));
                                onStatusUpdate?.Invoke("Unknown");
                                finishProcessing();
                                break;
                        }
                    }));
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    // A request cancelled before its reply started ends quietly, as one cancelled
                    // while streaming does.
                    Rhino.RhinoApp.InvokeOnUiThread(new Action(finishProcessing));
                }
                catch (Exception ex)
                {
                    // Other failures from the stream call are shown in the chat, sorted into limit
                    // and error by the same "✗" rule used for streamed errors, and end the
                    // request.
                    Rhino.RhinoApp.InvokeOnUiThread(new Action(() =>
                    {
                        string formattedError = AIComponentHelper.HandleApiError(this, ex.Message);
                        bool isLimitError = !formattedError.StartsWith("✗");

                        _chatHistory.Add(new ChatMessage(ChatRole.Assistant, isLimitError ? formattedError : "Error: " + formattedError));
                        onStatusUpdate?.Invoke(isLimitError ? "Limit" : "Error");
                        finishProcessing();
                    }));
                }

                // Clears the busy flag and signals the caller; every path through the task must
                // end here exactly once, or the UI stays busy or onComplete fires twice. A
                // cancelled request that a newer one has replaced leaves both to the newer one.
                void finishProcessing()
                {
                    if (_chatCancellation.Token != cancellationToken) return;
                    _isProcessing = false;
                    onComplete?.Invoke();
                }
            });
        }

        /// <summary>
        /// Does nothing before the first request. A cancelled request still posts its own final
        /// callbacks later.
        /// </summary>
        public void CancelChat()
        {
            if (_chatCancellation != null)
            {
                // The flag is cleared at once so a new message can be sent; the cancelled task
                // still posts its final callbacks later, and its finishProcessing does nothing
                // once a new message has been sent.
                _chatCancellation.Cancel();
                _isProcessing = false;
            }
        }

        /// <summary>
        /// Read by ProcessChat to refuse overlapping requests, and by callers that decide whether a
        /// message can be sent.
        /// </summary>
        public bool IsProcessing => _isProcessing;

        // ============ Internal Component Management ============

        private bool EnsureInternalScriptComponent()
        {
            // Creation is lazy and happens once. Later calls reuse the instance until
            // RecreateInternalComponent replaces it.
            if (_internalScriptComponent != null)
            {
                return true;
            }

            // Returns false while the component server is unavailable. Callers then report
            // "Internal component not ready", or only expire the solution.
            if (Instances.ComponentServer == null)
            {
                return false;
            }

            CreateInternalScriptComponent();
            return _internalScriptComponent != null;
        }

        private void CreateInternalScriptComponent()
        {
            if (Instances.ComponentServer == null)
            {
                return;
            }

            try
            {
                // Emits a fresh script component by its GUID. If this throws, the field stays null
                // and the next Ensure call tries again.
                _internalScriptComponent = Instances.ComponentServer.EmitObject(ComponentGenerator.CSharpScriptGuid);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Writes the code into the inner component through reflection, via its public ScriptSource
        /// and then ScriptCode. If any link in that chain is missing or read-only, the method stops
        /// without an error, and the inner code stays unchanged.
        /// </summary>
        private void InjectCodeToInternalComponent()
        {
            if (_internalScriptComponent == null || string.IsNullOrWhiteSpace(_sourceCode))
            {
                return;
            }

            try
            {
                var scriptSourceProp = _internalScriptComponent.GetType().GetProperty("ScriptSource",
                    BindingFlags.Public | BindingFlags.Instance);

                if (scriptSourceProp == null)
                {
                    return;
                }

                var scriptSource = scriptSourceProp.GetValue(_internalScriptComponent);
                if (scriptSource == null)
                {
                    return;
                }

                var scriptCodeProp = scriptSource.GetType().GetProperty("ScriptCode");
                if (scriptCodeProp == null || !scriptCodeProp.CanWrite)
                {
                    return;
                }

                scriptCodeProp.SetValue(scriptSource, _sourceCode);

                // Fix null strings in script source
                FixScriptSourceNullStrings();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds a new inner component rather than reusing the old one. Parameters are synced
        /// before the code is injected. If EmitObject returns null, the old instance stays.
        /// </summary>
        private void RecreateInternalComponent()
        {
            if (Instances.ComponentServer == null)
            {
                return;
            }

            try
            {
                var newComponent = Instances.ComponentServer.EmitObject(ComponentGenerator.CSharpScriptGuid);

                if (newComponent != null)
                {
                    _internalScriptComponent = newComponent;
                    SyncParametersToInternalComponent();
                    InjectCodeToInternalComponent();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Walks every public and non-public instance string property and field of the script
        /// source and replaces null with "". Each member has its own try, so one that cannot be
        /// read or written does not stop the rest.
        /// </summary>
        private void FixScriptSourceNullStrings()
        {
            try
            {
                if (_internalScriptComponent == null) return;

                var scriptSourceProp = _internalScriptComponent.GetType().GetProperty("ScriptSource");
                if (scriptSourceProp == null) return;

                var scriptSource = scriptSourceProp.GetValue(_internalScriptComponent);
                if (scriptSource == null) return;

                var type = scriptSource.GetType();

                var properties = type.GetProperties(
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                foreach (var prop in properties)
                {
                    try
                    {
                        // Only readable and writable string properties are touched. Properties
                        // that have no setter are left alone.
                        if (prop.PropertyType == typeof(string) &&
                            prop.CanRead && prop.CanWrite)
                        {
                            var value = prop.GetValue(scriptSource);
                            if (value == null)
                            {
                                prop.SetValue(scriptSource, "");
                            }
                        }
                    }
                    catch { }
                }

                var fields = type.GetFields(
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                foreach (var field in fields)
                {
                    try
                    {
                        if (field.FieldType == typeof(string))
                        {
                            var value = field.GetValue(scriptSource);
                            if (value == null)
                            {
                                field.SetValue(scriptSource, "");
                            }
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Makes the inner component's inputs and outputs match this node's: all existing ones are
        /// removed, then copies are created in the same order. If Param_ScriptVariable cannot be
        /// resolved after the clearing, the inner component is left with no parameters.
        /// </summary>
        private void SyncParametersToInternalComponent()
        {
            if (_internalScriptComponent == null)
            {
                return;
            }

            try
            {
                var scriptComp = _internalScriptComponent as IGH_Component;
                if (scriptComp == null)
                {
                    return;
                }

                // Parameters are always removed at index 0 until none remain, because
                // unregistering shrinks the list.
                while (scriptComp.Params.Input.Count > 0)
                {
                    scriptComp.Params.UnregisterInputParameter(scriptComp.Params.Input[0]);
                }

                while (scriptComp.Params.Output.Count > 0)
                {
                    scriptComp.Params.UnregisterOutputParameter(scriptComp.Params.Output[0]);
                }

                var paramType = Type.GetType("Grasshopper.Kernel.Parameters.Param_ScriptVariable, Grasshopper");
                if (paramType == null)
                {
                    return;
                }

                // This may be null. SetTypeHintFromParam then returns before setting anything, and
                // the copies keep their default hint.
                var typeHintProp = paramType.GetProperty("TypeHint");

                foreach (var inputParam in Params.Input)
                {
                    var newParam = (IGH_Param)Activator.CreateInstance(paramType);
                    newParam.Name = inputParam.Name ?? "";
                    newParam.NickName = inputParam.NickName ?? "";
                    newParam.Description = inputParam.Description ?? "";
                    newParam.Access = inputParam.Access;
                    // Optional is copied for inputs only. Output parameters are never marked
                    // optional.
                    newParam.Optional = inputParam.Optional;

                    SetTypeHintFromParam(newParam, inputParam, typeHintProp);
                    scriptComp.Params.RegisterInputParam(newParam);
                }

                foreach (var outputParam in Params.Output)
                {
                    var newParam = (IGH_Param)Activator.CreateInstance(paramType);
                    newParam.Name = outputParam.Name ?? "";
                    newParam.NickName = outputParam.NickName ?? "";
                    newParam.Description = outputParam.Description ?? "";
                    newParam.Access = outputParam.Access;

                    SetTypeHintFromParam(newParam, outputParam, typeHintProp);
                    scriptComp.Params.RegisterOutputParam(newParam);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Copies the source parameter's own TypeHint when it has one. Otherwise it maps the
        /// source's class name to a hint name and looks it up in GH_TypeHintServer. For example, a
        /// Param_Point source maps to "Point3d". Any failure leaves the target's hint as it was.
        /// </summary>
        private void SetTypeHintFromParam(IGH_Param targetParam, IGH_Param sourceParam, PropertyInfo typeHintProp)
        {
            if (typeHintProp == null || !typeHintProp.CanWrite)
            {
                return;
            }

            try
            {
                var sourceTypeHintProp = sourceParam.GetType().GetProperty("TypeHint");
                if (sourceTypeHintProp != null && sourceTypeHintProp.CanRead)
                {
                    var sourceTypeHint = sourceTypeHintProp.GetValue(sourceParam);
                    if (sourceTypeHint != null)
                    {
                        typeHintProp.SetValue(targetParam, sourceTypeHint);
                        return;
                    }
                }

                // Only the short class name is compared, so a class from another namespace with a
                // matching name maps the same way.
                var paramTypeName = sourceParam.GetType().Name;
                var typeHintName = GetTypeHintNameFromParamType(paramTypeName);

                if (!string.IsNullOrEmpty(typeHintName))
                {
                    var typeHintServerType = Type.GetType("Grasshopper.Kernel.Parameters.Hints.GH_TypeHintServer, Grasshopper");
                    if (typeHintServerType != null)
                    {
                        // The hint lookup is a static method found by reflection, so it is invoked
                        // with a null target.
                        var findHintMethod = typeHintServerType.GetMethod("FindHintByName", new[] { typeof(string) });
                        if (findHintMethod != null)
                        {
                            var typeHint = findHintMethod.Invoke(null, new object[] { typeHintName });
                            if (typeHint != null)
                            {
                                typeHintProp.SetValue(targetParam, typeHint);
                            }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns null for Param_GenericObject and for any unlisted type, and SetTypeHintFromParam
        /// then sets no hint. Param_FilePath and Param_String both map to "string".
        /// </summary>
        private string GetTypeHintNameFromParamType(string paramTypeName)
        {
            switch (paramTypeName)
            {
                case "Param_Curve": return "Curve";
                case "Param_Point": return "Point3d";
                case "Param_Vector": return "Vector3d";
                case "Param_Plane": return "Plane";
                case "Param_Surface": return "Surface";
                case "Param_Brep": return "Brep";
                case "Param_Mesh": return "Mesh";
                case "Param_Line": return "Line";
                case "Param_Circle": return "Circle";
                case "Param_Arc": return "Arc";
                case "Param_Rectangle": return "Rectangle3d";
                case "Param_Box": return "Box";
                case "Param_Transform": return "Transform";
                case "Param_Geometry": return "GeometryBase";
                case "Param_Number": return "double";
                case "Param_Integer": return "int";
                case "Param_String": return "string";
                case "Param_Boolean": return "bool";
                case "Param_Colour": return "Color";
                case "Param_Interval": return "Interval";
                case "Param_Interval2D": return "Interval2D";
                case "Param_Guid": return "Guid";
                case "Param_Time": return "DateTime";
                case "Param_FilePath": return "string";
                case "Param_GenericObject": return null;
                default: return null;
            }
        }

        // ============ Variable Parameters Support ============

        public bool CanInsertParameter(GH_ParameterSide side, int index) => true;

        /// <summary>
        /// Any parameter may be removed. The inner component catches up at the next solve, when it
        /// is rebuilt.
        /// </summary>
        public bool CanRemoveParameter(GH_ParameterSide side, int index) => true;

        public IGH_Param CreateParameter(GH_ParameterSide side, int index)
        {
            // Uses a script variable parameter when Grasshopper provides one. Otherwise it falls
            // back to a generic object parameter.
            var paramType = Type.GetType("Grasshopper.Kernel.Parameters.Param_ScriptVariable, Grasshopper");
            IGH_Param param = paramType != null
                ? (IGH_Param)Activator.CreateInstance(paramType)
                : new Grasshopper.Kernel.Parameters.Param_GenericObject();

            if (side == GH_ParameterSide.Input)
            {
                // Numbering starts at count + 1 and skips numbers in use; e.g. with I1 and I3
                // present, the new one is I4.
                int paramIndex = Params.Input.Count + 1;
                while (Params.Input.Any(p => p.Name == $"Input{paramIndex}" || p.NickName == $"I{paramIndex}")) paramIndex++;
                param.Name = $"Input{paramIndex}";
                param.NickName = $"I{paramIndex}";
                param.Optional = true;
            }
            else
            {
                // Outputs are numbered the same way as inputs, counting Output and O names. For
                // example, with O1 and O2 present, the new one is O3.
                int paramIndex = Params.Output.Count + 1;
                while (Params.Output.Any(p => p.Name == $"Output{paramIndex}" || p.NickName == $"O{paramIndex}")) paramIndex++;
                param.Name = $"Output{paramIndex}";
                param.NickName = $"O{paramIndex}";
            }

            // New parameters always start with item access, whatever their side.
            param.Access = GH_ParamAccess.item;
            return param;
        }

        /// <summary>
        /// Removal needs no cleanup here, because the inner parameters are rebuilt from Params
        /// before every solve.
        /// </summary>
        public bool DestroyParameter(GH_ParameterSide side, int index) => true;

        /// <summary>
        /// Left empty, since SolveInstance resyncs the inner component from Params on each run.
        /// </summary>
        public void VariableParameterMaintenance()
        {
        }

        /// <summary>
        /// Saves the code, the label, and each chat message's role and text under indexed keys such
        /// as Chat_0_Role and Chat_0_Content. Image data and thumbnails are not saved. base.Write
        /// then stores the parameters and standard state.
        /// </summary>
        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            writer.SetString("SourceCode", _sourceCode ?? "");
            writer.SetString("ComponentLabel", _componentLabel ?? "");

            writer.SetInt32("ChatCount", _chatHistory.Count);
            for (int i = 0; i < _chatHistory.Count; i++)
            {
                var msg = _chatHistory[i];
                // The role is stored as its integer value, so Read depends on the ChatRole values
                // keeping their numbers.
                writer.SetInt32($"Chat_{i}_Role", (int)msg.Role);
                writer.SetString($"Chat_{i}_Content", msg.Content ?? "");
            }

            return base.Write(writer);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // Custom items are read before base.Read. The inner component is only configured after
            // base.Read has restored the parameters it mirrors.
            _sourceCode = reader.GetString("SourceCode");

            if (reader.ItemExists("ComponentLabel"))
            {
                _componentLabel = reader.GetString("ComponentLabel");
                Message = _componentLabel;
            }

            // Clearing removes the greeting the constructor added. A file with no chat entries
            // therefore loads with an empty history, and SolveInstance shows the welcome text if
            // there is no code.
            _chatHistory.Clear();
            if (reader.ItemExists("ChatCount"))
            {
                int chatCount = reader.GetInt32("ChatCount");
                for (int i = 0; i < chatCount; i++)
                {
                    var role = (ChatRole)reader.GetInt32($"Chat_{i}_Role");
                    var content = reader.GetString($"Chat_{i}_Content");
                    _chatHistory.Add(new ChatMessage(role, content));
                }
            }

            bool baseResult = base.Read(reader);

            // Syncing and injecting here lets the restored code run at the first solve. Without
            // code, the inner component stays uncreated until it is needed.
            if (!string.IsNullOrWhiteSpace(_sourceCode) && EnsureInternalScriptComponent())
            {
                SyncParametersToInternalComponent();
                InjectCodeToInternalComponent();
            }

            return baseResult;
        }

        // ============ Helper Methods ============

        public void SetSourceCode(string code)
        {
            // Replacement means there was earlier code and it differs from the new code. For
            // example, "" followed by code A only injects, while A followed by B recreates the
            // inner component. Passing A again re-injects into the existing one.
            string previousCode = _sourceCode;
            bool isReplacing = !string.IsNullOrEmpty(previousCode) && previousCode != code;

            _sourceCode = code;

            // Even when no inner component can be made, the new code is kept and the node
            // re-solved. SolveInstance then reports that the internal component is not ready.
            if (!EnsureInternalScriptComponent())
            {
                ExpireSolution(true);
                return;
            }

            if (isReplacing)
            {
                RecreateInternalComponent();
            }
            else
            {
                SyncParametersToInternalComponent();
                InjectCodeToInternalComponent();
            }

            ExpireSolution(true);
        }

        private void SafeExpireSolution()
        {
            try
            {
                ExpireSolution(true);
            }
            catch (Exception)
            {
            }
        }

        public string GetSourceCode()
        {
            return _sourceCode;
        }

        public void SetLabel(string label)
        {
            // Message is the text Grasshopper shows under the node, so it changes with the label.
            _componentLabel = label;
            Message = label;
        }

        public string GetLabel()
        {
            // Falls back to "" because Read can assign a null label.
            return _componentLabel ?? "";
        }

        /// <summary>
        /// May create the inner component on demand. Returns null while it cannot be created or is
        /// not an IGH_Component.
        /// </summary>
        public IGH_Component GetInternalComponent()
        {
            EnsureInternalScriptComponent();
            return _internalScriptComponent as IGH_Component;
        }
    }
}
