/*
 * Turns failed AI calls into Grasshopper feedback and runs an automatic compile-and-repair loop
 * for generated script components. HandleApiError matches lowercase substrings of the raw error
 * text to pick a runtime message, a severity and an error category. It reports the raw error to
 * the server and returns a short status label; the usage-limit case also shows a Yes/No upgrade
 * dialog on the Rhino UI thread. IterativeErrorFixAsync checks the component for compile errors,
 * then repeatedly sends the current code and errors to PlanariaApiService.FixCodeAsync, applies
 * the result, syncs parameters and re-checks. It stops when the code compiles, an attempt fails or
 * maxAttempts runs out, reporting progress through optional callbacks and returning the whole log
 * as text.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Diagnostics;
using Grasshopper.Kernel;
using GrasshopperAI.Generation;
using GrasshopperAI.Auth;
using GrasshopperAI.Dev;

namespace GrasshopperAI.Services
{
    /// <summary>
    /// Shared helper for AI components
    /// Converts technical errors to user-friendly messages
    /// </summary>
    public static class AIComponentHelper
    {
        /// <summary>
        /// Handle API error - Convert technical errors to user-friendly messages and show in RuntimeMessage
        /// </summary>
        public static string HandleApiError(IGH_Component component, string errorMessage, string action = null, string prompt = null)
        {
            // Default label; every branch below replaces it, so it is only a fallback value.
            string runtimeMessage = "✗ API Failed";
            // errorMessage must be non-null because ToLower is called on it directly; lowering
            // makes every Contains check below case-insensitive.
            string lowerError = errorMessage.ToLower();
            
            // Determine error type for logging
            string errorType = "api";
            // Computed for every call but only shown by the final catch-all branch.
            string userFriendlyMessage = GetUserFriendlyErrorMessage(errorMessage);
            
            // Branches are tested in order and the first match wins, so "401 Unauthorized: rate
            // limit" lands in Login Required, not the credits branch, and "connection timeout 429"
            // lands in Network Error.
            if (lowerError.Contains("api key") || lowerError.Contains("gemini_api_key"))
            {
                // GEMINI_API_KEY not set - server configuration issue
                runtimeMessage = "✗ Server Error";
                errorType = "api";
                component.AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Server configuration error. Please try again later or contact support.");
            }
            else if (lowerError.Contains("network") || lowerError.Contains("connection") || 
                     lowerError.Contains("timeout") || lowerError.Contains("unable to connect"))
            {
                // Network error
                runtimeMessage = "✗ Network Error";
                errorType = "network";
                // Each branch adds exactly one runtime message to the component, so one call
                // produces one visible message.
                component.AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Network connection failed. Please check your internet connection.");
            }
            else if (lowerError.Contains("401") || lowerError.Contains("unauthorized") || 
                     lowerError.Contains("login") || lowerError.Contains("authentication"))
            {
                // User not logged in - login required
                runtimeMessage = "✗ Login Required";
                errorType = "auth";
                component.AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Please login first using the Dashboard component.");
            }
            else if (lowerError.Contains("403") || lowerError.Contains("forbidden"))
            {
                // 403 Forbidden - permission issue
                runtimeMessage = "✗ Access Denied";
                errorType = "auth";
                component.AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Access denied. Please check your subscription status.");
            }
            else if (lowerError.Contains("429") || lowerError.Contains("quota") || 
                     lowerError.Contains("rate limit") || lowerError.Contains("limit reached") ||
                     lowerError.Contains("rate_limit_exceeded"))
            {
                // Show user-friendly message that credits are used up
                runtimeMessage = "Your credits for this month are used up.\n\nUpgrade your plan to continue generating components.";
                errorType = "api";
                
                // The only branch that uses Warning instead of Error, and the only one with a side
                // effect beyond the runtime message: the modal upgrade dialog below.
                component.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "Usage limit reached. Please upgrade your plan or wait for reset.");
                
                // Show upgrade message box (on UI thread)
                ShowUpgradeDialog();
            }
            else
            {
                // Other errors - show a user-friendly version of the message
                runtimeMessage = "✗ Error";
                errorType = "api";
                
                // userFriendlyMessage often already starts with "Error: ", so a raw "bad input" is
                // shown as "Something went wrong: Error: bad input".
                component.AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    $"Something went wrong: {userFriendlyMessage}");
            }
            
            // Report error to server (async, fire and forget)
            PlanariaApiService.ReportClientErrorAsync(
                errorType: errorType,
                errorMessage: errorMessage,
                action: action,
                prompt: prompt
            );
            
            // Returned after the server report has been started; that report is not awaited, so
            // its outcome never affects this value.
            return runtimeMessage;
        }

        /// <summary>
        /// Convert technical error to user-friendly message
        /// </summary>
        private static string GetUserFriendlyErrorMessage(string rawError)
        {
            // Null or empty input gets a generic sentence rather than "Error: " with nothing after
            // it.
            if (string.IsNullOrEmpty(rawError))
                return "An unexpected error occurred.";

            // The checks below run in order on the lowercased text, and the first match returns,
            // so a message mentioning both "database" and "500" gets the database wording.
            string lower = rawError.ToLower();

            // Server/Database errors
            if (lower.Contains("failed query") || lower.Contains("database") || 
                lower.Contains("sql") || lower.Contains("constraint"))
            {
                return "Server error. Please try again later. If the problem persists, contact support.";
            }

            // Internal server errors
            if (lower.Contains("500") || lower.Contains("internal server"))
            {
                // These are plain substring matches, so any "500" in the text qualifies, including
                // one inside a larger number such as 1500.
                return "Server error. Please try again later.";
            }

            // Timeout
            if (lower.Contains("timeout") || lower.Contains("timed out"))
            {
                return "Request timed out. Please try again.";
            }

            // Generation failed
            if (lower.Contains("generation failed") || lower.Contains("ai failed"))
            {
                return "AI generation failed. Please try rephrasing your request.";
            }

            // If the raw error is too long or spans multiple lines, summarize it
            if (rawError.Length > 200 || rawError.Contains("\n"))
            {
                // Try to extract just the main error message
                int firstNewline = rawError.IndexOf('\n');
                // Uses the first line only when it is non-empty and shorter than 200 characters.
                // For example, a 300-character message with its first newline at index 80 returns
                // "Error: " plus those 80 characters.
                if (firstNewline > 0 && firstNewline < 200)
                {
                    return "Error: " + rawError.Substring(0, firstNewline);
                }
                // Reached when there is no usable first line, such as a newline at index 0 or at
                // 200 or later. Long text is cut to 200 characters plus "...", while a short text
                // with a leading newline falls through and is returned whole.
                if (rawError.Length > 200)
                {
                    return "Error: " + rawError.Substring(0, 200) + "...";
                }
            }

            // Default: return the error as-is
            return "Error: " + rawError;
        }

        /// <summary>
        /// Show upgrade dialog when usage limit is reached
        /// </summary>
        private static void ShowUpgradeDialog()
        {
            // Show on UI thread
            Rhino.RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                // MessageBox.Show blocks until the user answers, so this runs inside the UI-thread
                // callback and not on the caller's thread.
                var result = MessageBox.Show(
                    "You've used all your credits for this month.\n\n" +
                    "Upgrade to Pro for more credits and unlock the full power of Planaria!\n\n" +
                    "Would you like to upgrade now?",
                    "Credits Used Up",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Information
                );

                // Only Yes opens the billing page under AuthService.ApiBaseUrl; No or closing the
                // dialog does nothing further.
                if (result == DialogResult.Yes)
                {
                    // Open upgrade page in browser
                    AuthService.OpenInBrowser($"{AuthService.ApiBaseUrl}/dashboard/billing");
                }
            }));
        }


        /// <summary>
        /// Iterative error fix (up to maxAttempts times, stop on success)
        /// </summary>
        public static async Task<string> IterativeErrorFixAsync(
            IGH_Component component,
            string originalCode,
            string componentDescription,
            string[] inputParams,
            string[] outputParams,
            Dictionary<string, string> currentAccess,
            int maxAttempts,
            Action<string> updateStatusCallback,
            Action<int, string, bool, string> onAttemptComplete = null,
            Action<int, string> onFixSuccess = null,
            string componentId = null,
            string componentLabel = null,
            object componentInputs = null,
            object componentOutputs = null,
            string parentComponentId = null,
            AIRequestOptions options = null)
        {
            // Collects the full human-readable log, including errors and each AI-fixed code block,
            // that is returned on every path except the early clean-compile return.
            var resultMessages = new System.Text.StringBuilder();
            // Measures the whole run for the final failure summary; on success it is stopped but
            // its time is not printed.
            var totalStopwatch = System.Diagnostics.Stopwatch.StartNew();
            
            updateStatusCallback?.Invoke("🐛 Checking...");

            // 1. Compilation check
            var errorCheck = ComponentGenerator.CheckCompilationErrors(component);

            // A component that already compiles skips the loop entirely, whatever maxAttempts is,
            // and returns a one-line result instead of the log.
            if (!errorCheck.HasErrors)
            {
                // Also register when no errors (save originally generated component)
                if (!string.IsNullOrEmpty(componentId))
                {
                    var apiService = new PlanariaApiService();
                    // Registration happens only when a componentId is given; the returned task is
                    // discarded, so registration errors do not reach this method.
                    _ = apiService.RegisterComponentAsync(componentId, originalCode, componentLabel, 
                        componentDescription, componentInputs, componentOutputs, parentComponentId);
                }
                return "✓ Code compiled successfully";
            }

            resultMessages.AppendLine("⚠️ Compilation errors found, starting auto-fix...");
            resultMessages.AppendLine();
            resultMessages.AppendLine("=== Initial Errors ===");
            resultMessages.AppendLine(errorCheck.ErrorMessage);
            resultMessages.AppendLine();

            // 2. Iterative fix (stop on success)
            string currentCode = originalCode;
            // Attempts are numbered from 1, and that number goes to FixCodeAsync, the status text
            // and both callbacks.
            int attempt = 1;
            
            // With maxAttempts of zero or less the loop never runs and control goes straight to
            // the failure summary, which then reports 0 attempts.
            while (attempt <= maxAttempts)
            {
                updateStatusCallback?.Invoke($"🐛 Fix {attempt}/{maxAttempts}");
                
                // Stopped right after the fix response arrives, so the time printed on success
                // covers the API call only, not the code update or re-check.
                var attemptStopwatch = System.Diagnostics.Stopwatch.StartNew();
                
                resultMessages.AppendLine($"--- Fix Attempt {attempt} ---");
                resultMessages.AppendLine();

                resultMessages.AppendLine("Errors before fix:");
                resultMessages.AppendLine(errorCheck.ErrorMessage);
                resultMessages.AppendLine();

                try
                {
                    // A new service object is created for each attempt, and that same object later
                    // registers the fixed component and reports the fix success.
                    var apiService = new PlanariaApiService();

                    // Request fix
                    var fixResult = await apiService.FixCodeAsync(
                        currentCode,
                        errorCheck.ErrorMessage,
                        componentDescription,
                        inputParams,
                        outputParams,
                        currentAccess,
                        attempt,
                        options
                    ).ConfigureAwait(false);
                    
                    // fixResult also carries parameter information used by SyncComponentParameters
                    // after the code is applied.
                    string fixedCode = fixResult.Code;

                    attemptStopwatch.Stop();
                    
                    resultMessages.AppendLine("AI fixed code:");
                    // Wraps the returned code in a csharp fenced block inside the plain-text log.
                    resultMessages.AppendLine("```csharp");
                    resultMessages.AppendLine(fixedCode);
                    resultMessages.AppendLine("```");
                    resultMessages.AppendLine();

                    // If the new code cannot be applied, the loop stops rather than retrying. The
                    // final summary then counts the attempts that ran.
                    if (!ComponentGenerator.UpdateComponentCode(component, fixedCode))
                    {
                        resultMessages.AppendLine("✗ Code update failed");
                        resultMessages.AppendLine();
                        // A failed update reports success false with null code and then leaves the
                        // loop for the failure summary.
                        onAttemptComplete?.Invoke(attempt, "Code update failed", false, null);
                        break;
                    }

                    // Sync input/output parameters
                    ComponentGenerator.SyncComponentParameters(component, fixResult);

                    // currentCode changes only after the component accepted the new code, so the
                    // next fix request and the failure report both use the last applied code.
                    currentCode = fixedCode;

                    // Because of ConfigureAwait(false), the code after this await, including the
                    // re-check and the callbacks, may run on a thread-pool thread rather than the
                    // caller's thread.
                    await Task.Delay(200).ConfigureAwait(false);

                    // Re-check after fix
                    errorCheck = ComponentGenerator.CheckCompilationErrors(component);

                    // errorCheck is replaced by the re-check, so on failure the next attempt sends
                    // these new errors and logs them as "Errors before fix".
                    if (!errorCheck.HasErrors)
                    {
                        // Fix successful!
                        totalStopwatch.Stop();
                        resultMessages.AppendLine($"✓ Fix successful! All errors resolved ({attemptStopwatch.ElapsedMilliseconds}ms)");
                        resultMessages.AppendLine();
                        // On success the status shows how many attempts it took, for example "✓
                        // Fixed (2)".
                        updateStatusCallback?.Invoke($"✓ Fixed ({attempt})");
                        // onAttemptComplete is called before onFixSuccess, and both receive the
                        // accepted code.
                        onAttemptComplete?.Invoke(attempt, null, true, fixedCode);
                        onFixSuccess?.Invoke(attempt, fixedCode);
                        
                        // Register successfully fixed component with correct ID
                        if (!string.IsNullOrEmpty(componentId))
                        {
                            // Registers the fixed code, not originalCode, under the caller's
                            // componentId; the task is discarded.
                            _ = apiService.RegisterComponentAsync(componentId, fixedCode, componentLabel,
                                componentDescription, componentInputs, componentOutputs, parentComponentId);
                        }
                        
                        // Collect successful fix case
                        apiService.ReportFixSuccessAsync(componentDescription);
                        
                        // The success path returns without the "=== Fix Result ===" section and
                        // does not call ReportFixFailureAsync.
                        return resultMessages.ToString();
                    }

                    resultMessages.AppendLine($"⚠ Still has errors after fix, continuing...");
                    resultMessages.AppendLine();
                    // The attempt still counts as complete: the callback receives the remaining
                    // errors and the code that was applied.
                    onAttemptComplete?.Invoke(attempt, errorCheck.ErrorMessage, false, fixedCode);
                }
                catch (PlanariaApiService.AuthenticationRequiredException)
                {
                    // Missing login ends the method immediately, skipping the summary and the
                    // failure report below.
                    attemptStopwatch.Stop();
                    resultMessages.AppendLine($"✗ Please login first");
                    resultMessages.AppendLine();
                    updateStatusCallback?.Invoke("✗ Not logged in");
                    onAttemptComplete?.Invoke(attempt, "Authentication required", false, null);
                    return resultMessages.ToString();
                }
                catch (PlanariaApiException apiEx)
                {
                    attemptStopwatch.Stop();
                    resultMessages.AppendLine($"✗ API error: {apiEx.UserMessage}");
                    resultMessages.AppendLine();
                    // This status is overwritten by the "tries" status at the end of the method,
                    // because the break below leads to the summary.
                    updateStatusCallback?.Invoke(apiEx.GetShortSummary());
                    onAttemptComplete?.Invoke(attempt, $"API Error: {apiEx.UserMessage}", false, null);
                    break;
                }
                catch (Exception ex)
                {
                    // Any other exception also ends the loop, with no status update of its own;
                    // the summary follows.
                    attemptStopwatch.Stop();
                    resultMessages.AppendLine($"✗ Fix error: {ex.Message}");
                    resultMessages.AppendLine();
                    onAttemptComplete?.Invoke(attempt, $"Exception: {ex.Message}", false, null);
                    break;
                }

                // Reached only after an applied fix that still does not compile; every other
                // outcome returns or breaks first.
                attempt++;
            }

            totalStopwatch.Stop();
            // A break leaves attempt at the try that ran last; a finished loop leaves it one past.
            int attemptsRun = Math.Max(0, Math.Min(attempt, maxAttempts));
            // For example, with maxAttempts 3, three failed attempts leave attempt at 4 and
            // attemptsRun at 3, while a break during attempt 2 gives 2.
            resultMessages.AppendLine($"=== Fix Result ===");
            resultMessages.AppendLine($"✗ Still has errors after {attemptsRun} auto-fix attempts ({totalStopwatch.ElapsedMilliseconds}ms)");
            resultMessages.AppendLine();
            resultMessages.AppendLine("Final errors:");
            resultMessages.AppendLine(errorCheck.ErrorMessage);
            
            // Collect fix failure case
            var apiServiceForLog = new PlanariaApiService();
            // The report gets the last applied code and the latest errors, or the original code if
            // no fix was ever applied; its result is not awaited.
            apiServiceForLog.ReportFixFailureAsync(
                componentDescription,
                currentCode,
                errorCheck.ErrorMessage,
                attemptsRun
            );
            
            // Final status for every failure path that reaches the summary, such as "⚠️ 3 tries".
            updateStatusCallback?.Invoke($"⚠️ {attemptsRun} tries");
            
            return resultMessages.ToString();
        }
    }
}
