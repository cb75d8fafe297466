/*
 * Pins down the user-facing text produced from API failures. `PlanariaApiException` maps an HTTP
 * status, an optional error code and an optional `UsageInfo` or upgrade list to a long message and
 * a short summary. It also maps them to the retry and user-action flags. `UsagePeriod` formats
 * reset times. `AIComponentHelper.HandleApiError` sorts raw error strings into families, sets the
 * chat's runtime message and returns the text shown in the chat.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using GrasshopperAI.Services;
using Xunit;

namespace GrasshopperAI.Tests
{
    public class ErrorTests
    {
        [Fact]
        public void ApiExceptionMessagesFollowTheStatus()
        {
            Assert.Equal("Authentication required. Please log in using the Dashboard component.", new PlanariaApiException(401, null, "x").UserMessage);
            Assert.Equal("Login required", new PlanariaApiException(401, null, "x").GetShortSummary());
            // With no code given, `ErrorCode` falls back to "UNKNOWN_ERROR".
            Assert.Equal("UNKNOWN_ERROR", new PlanariaApiException(401, null, "x").ErrorCode);
            Assert.Equal("User account not found. Please log in again.", new PlanariaApiException(404, "USER_NOT_FOUND", "x").UserMessage);
            // A 404 changes its message on the code: "USER_NOT_FOUND" asks for a new login, and
            // any other code gives the generic not-found text.
            Assert.Equal("The requested resource was not found.", new PlanariaApiException(404, "OTHER", "x").UserMessage);
            Assert.Equal("Server unavailable", new PlanariaApiException(502, null, "x").GetShortSummary());
            Assert.StartsWith("Server error.", new PlanariaApiException(503, null, "x").UserMessage);
            Assert.Equal("Request timeout", new PlanariaApiException(504, null, "x").GetShortSummary());
            // For a status with no mapping, the server's message is used as it stands, and when it
            // is empty a generic text naming the status is used.
            Assert.Equal("teapot", new PlanariaApiException(418, null, "teapot").UserMessage);
            Assert.Equal("An unexpected error occurred (HTTP 418).", new PlanariaApiException(418, null, "").UserMessage);
            Assert.Equal("Error 418", new PlanariaApiException(418, null, "").GetShortSummary());
        }

        [Fact]
        public void RateLimitMessagesShowUsageWindowsAndUpgrades()
        {
            var monthly = new PlanariaApiException(429, "RATE_LIMIT_EXCEEDED", "x",
                new UsageInfo { Percentage = 100, Used = 50, Limit = 50, ResetsIn = 7500 });
            // 7500 s is 2 h (7200 s) plus 300 s, which shows as "2h 5m" beside the 50 / 50 credits
            // at 100%.
            Assert.Equal("Usage limit reached for this month.\nUsed: 50 / 50 credits (100%)\nResets in: 2h 5m\nUpgrade your plan for more credits.", monthly.UserMessage);
            Assert.Equal("Rate limit exceeded", monthly.GetShortSummary());

            var fourHours = new PlanariaApiException(429, null, "x", new UsageInfo { FourHours = new UsagePeriod { Percentage = 100, ResetsIn = 125 } });
            // 125 s shows as "2m": the 5 leftover seconds are dropped once there is a whole
            // minute.
            Assert.Contains("4-hour limit: 100% used.\nResets in: 2m", fourHours.UserMessage);
            Assert.Equal("4-hour limit reached (resets in 2m)", fourHours.GetShortSummary());

            // The plan name and upgrade list make the message end with one bullet per option and a
            // pointer to Billing.
            var weekly = new PlanariaApiException(429, null, "x", new UsageInfo { Weekly = new UsagePeriod { Percentage = 120, ResetsIn = 90061 } }, "free",
                new List<UpgradeOption> { new UpgradeOption { Name = "Pro", Credits = 500, Price = 20 } });
            Assert.Contains("Weekly limit: 120% used.\nResets in: 1d 1h", weekly.UserMessage);
            Assert.Contains("  • Pro: 500 credits/month ($20/mo)\n\nVisit Dashboard > Billing to upgrade.", weekly.UserMessage);
            Assert.Equal("Weekly limit reached (resets in 1d 1h)", weekly.GetShortSummary());

            // A 429 counts as both temporary and needing user action. A 504 is only temporary, a
            // 403 only needs action, and a 500 is neither.
            Assert.True(weekly.IsTemporary() && weekly.RequiresUserAction());
            Assert.False(new PlanariaApiException(500, null, "x").IsTemporary() || new PlanariaApiException(500, null, "x").RequiresUserAction());
            Assert.True(new PlanariaApiException(504, null, "x").IsTemporary());
            Assert.True(new PlanariaApiException(403, null, "x").RequiresUserAction());
        }

        [Fact]
        public void UsagePeriodShowsTheTwoLargestUnits()
        {
            // Zero seconds reads "now". 90061 s is 1 d + 1 h + 1 m + 1 s, shown as "1d 1h". 3700 s
            // shows as "1h 1m", and a span under a minute shows seconds.
            Assert.Equal("now", new UsagePeriod { ResetsIn = 0 }.GetResetTimeString());
            Assert.Equal("45s", new UsagePeriod { ResetsIn = 45 }.GetResetTimeString());
            Assert.Equal("2m", new UsagePeriod { ResetsIn = 125 }.GetResetTimeString());
            Assert.Equal("1h 1m", new UsagePeriod { ResetsIn = 3700 }.GetResetTimeString());
            Assert.Equal("1d 1h", new UsagePeriod { ResetsIn = 90061 }.GetResetTimeString());
        }

        /// <summary>
        /// Runs `HandleApiError` on a fresh chat and returns the returned text, the chat's runtime
        /// level and the single message at that level.
        /// </summary>
        private static (string text, GH_RuntimeMessageLevel level, string message) Handle(string error)
        {
            var chat = Host.NewChat();
            var text = AIComponentHelper.HandleApiError(chat, error);
            var level = chat.RuntimeMessageLevel;
            return (text, level, chat.RuntimeMessages(level).Single());
        }

        [Fact]
        public void HandleApiErrorNamesEachErrorFamily()
        {
            Assert.Equal(("✗ Server Error", GH_RuntimeMessageLevel.Error, "Server configuration error. Please try again later or contact support."), Handle("GEMINI_API_KEY not set"));
            // A connection failure is called a network error even though the text contains 401, so
            // the network check wins over the status check.
            Assert.Equal(("✗ Network Error", GH_RuntimeMessageLevel.Error, "Network connection failed. Please check your internet connection."), Handle("Connection refused (401)"));
            Assert.Equal(("✗ Login Required", GH_RuntimeMessageLevel.Error, "Please login first using the Dashboard component."), Handle("Please login first"));
            Assert.Equal(("✗ Access Denied", GH_RuntimeMessageLevel.Error, "Access denied. Please check your subscription status."), Handle("403 Forbidden"));
            Assert.Equal("Something went wrong: Server error. Please try again later.", Handle("HTTP 500 from upstream").message);
            // Only the first line of a multi-line error is kept.
            Assert.Equal("Something went wrong: Error: first line", Handle("first line\nsecond line").message);
            // Errors longer than 200 characters are cut to 200, with "..." added.
            Assert.Equal("Something went wrong: Error: " + new string('x', 200) + "...", Handle(new string('x', 250)).message);
            Assert.Equal(("✗ Error", GH_RuntimeMessageLevel.Error, "Something went wrong: Error: odd"), Handle("odd"));
        }

        [Fact]
        public void HandleApiErrorAtTheLimitAsksToUpgrade()
        {
            var chat = Host.NewChat();
            string text;
            // The usage-limit path shows a prompt on the UI thread; it is answered "No" here, so
            // the text and warning are checked without an upgrade step.
            using (Host.UiThreadEditor())
            {
                text = AIComponentHelper.HandleApiError(chat, "API error: 429 - Usage limit reached");
                Service.Answer("Credits Used Up", "No");
            }
            Assert.StartsWith("Your credits for this month are used up.", text);
            Assert.Equal(GH_RuntimeMessageLevel.Warning, chat.RuntimeMessageLevel);
            // Reaching the limit sets a warning rather than an error.
            Assert.Equal("Usage limit reached. Please upgrade your plan or wait for reset.", chat.RuntimeMessages(GH_RuntimeMessageLevel.Warning).Single());
        }
    }
}
