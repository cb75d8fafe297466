using System;
using System.Collections.Generic;

namespace GrasshopperAI.Services
{
    /// <summary>
    /// API exception with detailed usage and plan information
    /// (4-hour + weekly limits)
    /// </summary>
    public class PlanariaApiException : Exception
    {
        /// <summary>
        /// HTTP status code
        /// </summary>
        public int StatusCode { get; }

        /// <summary>
        /// Error code from server
        /// </summary>
        public string ErrorCode { get; }

        /// <summary>
        /// Comprehensive usage information with 4-hour and weekly limits
        /// </summary>
        public UsageInfo Usage { get; }

        /// <summary>
        /// User-friendly error message generated from server response
        /// </summary>
        public string UserMessage { get; }

        /// <summary>
        /// Current subscription plan
        /// </summary>
        public string Plan { get; }

        /// <summary>
        /// Available upgrade options for the user
        /// </summary>
        public List<UpgradeOption> Upgrades { get; }

        /// <summary>
        /// Constructor for API exception
        /// </summary>
        public PlanariaApiException(
            int statusCode,
            string errorCode,
            string message,
            UsageInfo usage = null,
            string plan = null,
            List<UpgradeOption> upgrades = null)
            : base(message)
        {
            StatusCode = statusCode;
            // A null error code is stored as "UNKNOWN_ERROR", but GenerateUserMessage below still
            // receives the raw null.
            ErrorCode = errorCode ?? "UNKNOWN_ERROR";
            Usage = usage;
            Plan = plan;
            // Upgrades is never null, so callers can iterate over it without a check.
            Upgrades = upgrades ?? new List<UpgradeOption>();

            // Generate user-friendly message
            UserMessage = GenerateUserMessage(statusCode, errorCode, message, usage, plan, upgrades);
        }

        /// <summary>
        /// Generate user-friendly message from error details
        /// </summary>
        private static string GenerateUserMessage(
            int statusCode,
            string errorCode,
            string originalMessage,
            UsageInfo usage,
            string plan,
            List<UpgradeOption> upgrades)
        {
            switch (statusCode)
            {
                case 401:
                    return "Authentication required. Please log in using the Dashboard component.";

                case 403:
                    return "Access denied. Your account may not have permission for this action.";

                case 404:
                    if (errorCode == "USER_NOT_FOUND")
                    {
                        return "User account not found. Please log in again.";
                    }
                    return "The requested resource was not found.";

                // For 429 the message is built from usage and plan data; every other status uses
                // fixed text.
                case 429:
                    return GenerateRateLimitMessage(errorCode, usage, plan, upgrades);

                case 500:
                case 502:
                case 503:
                    return "Server error. The Planaria service is temporarily unavailable. Please try again later.";

                case 504:
                    return "Request timeout. The AI generation took too long. Please try a simpler request.";

                // The server's own message is used only for statuses that are not listed above.
                default:
                    // Fall back to server message if available
                    if (!string.IsNullOrEmpty(originalMessage))
                    {
                        return originalMessage;
                    }
                    return $"An unexpected error occurred (HTTP {statusCode}).";
            }
        }

        /// <summary>
        /// Generate detailed rate limit message
        /// Shows 4-hour or weekly limit info when applicable
        /// </summary>
        private static string GenerateRateLimitMessage(
            string errorCode,
            UsageInfo usage,
            string plan,
            List<UpgradeOption> upgrades)
        {
            var lines = new List<string>();

            // Main message
            lines.Add("Usage limit reached for this month.");

            // Usage details
            if (usage != null && usage.Percentage > 0)
            {
                lines.Add($"Used: {usage.Used} / {usage.Limit} credits ({usage.Percentage:F0}%)");
                
                // Reset time
                if (usage.ResetsIn > 0)
                {
                    string resetTime = FormatResetTime(usage.ResetsIn);
                    lines.Add($"Resets in: {resetTime}");
                }
            }
            else if (usage != null)
            {
                // Show which limit was hit
                if (usage.FourHours != null && usage.FourHours.Percentage >= 100)
                {
                    lines.Add($"4-hour limit: {usage.FourHours.Percentage:F0}% used.");
                    lines.Add($"Resets in: {usage.FourHours.GetResetTimeString()}");
                }
                else if (usage.Weekly != null && usage.Weekly.Percentage >= 100)
                {
                    lines.Add($"Weekly limit: {usage.Weekly.Percentage:F0}% used.");
                    lines.Add($"Resets in: {usage.Weekly.GetResetTimeString()}");
                }
            }

            // Upgrade suggestions
            if (upgrades != null && upgrades.Count > 0)
            {
                lines.Add("");
                lines.Add("Upgrade options:");
                foreach (var upgrade in upgrades)
                {
                    // Price is an integer, so it is printed without cents. For example, a price of
                    // 20 shows as "$20/mo".
                    lines.Add($"  • {upgrade.Name}: {upgrade.Credits} credits/month (${upgrade.Price}/mo)");
                }
                lines.Add("");
                lines.Add("Visit Dashboard > Billing to upgrade.");
            }
            else
            {
                lines.Add("Upgrade your plan for more credits.");
            }

            return string.Join("\n", lines);
        }

        /// <summary>
        /// Format seconds until reset to readable time
        /// </summary>
        private static string FormatResetTime(int seconds)
        {
            if (seconds <= 0) return "now";
            
            // This formatting matches UsagePeriod.GetResetTimeString; for example, 7500 seconds
            // gives "2h 5m".
            var time = TimeSpan.FromSeconds(seconds);
            
            if (time.TotalDays >= 1)
                return $"{(int)time.TotalDays}d {time.Hours}h";
            if (time.TotalHours >= 1)
                return $"{(int)time.TotalHours}h {time.Minutes}m";
            if (time.TotalMinutes >= 1)
                return $"{(int)time.TotalMinutes}m";
            
            return $"{seconds}s";
        }

        /// <summary>
        /// Get a brief summary for status messages
        /// </summary>
        public string GetShortSummary()
        {
            switch (StatusCode)
            {
                case 401:
                    return "Login required";
                case 403:
                    return "Access denied";
                case 429:
                    // Show which limit was hit
                    if (Usage?.FourHours?.Percentage >= 100)
                    {
                        return $"4-hour limit reached (resets in {Usage.FourHours.GetResetTimeString()})";
                    }
                    if (Usage?.Weekly?.Percentage >= 100)
                    {
                        return $"Weekly limit reached (resets in {Usage.Weekly.GetResetTimeString()})";
                    }
                    return "Rate limit exceeded";
                case 500:
                case 502:
                case 503:
                    return "Server unavailable";
                case 504:
                    return "Request timeout";
                default:
                    return $"Error {StatusCode}";
            }
        }

        /// <summary>
        /// Check if this is a temporary error that might resolve
        /// </summary>
        public bool IsTemporary()
        {
            // 429 appears both here and in RequiresUserAction. 500 and 502 count as neither
            // temporary nor needing user action.
            return StatusCode == 429 || StatusCode == 503 || StatusCode == 504;
        }

        /// <summary>
        /// Check if user action is required to resolve
        /// </summary>
        public bool RequiresUserAction()
        {
            return StatusCode == 401 || StatusCode == 403 || StatusCode == 429;
        }
    }
}
