/*
 * Checks the auto-fix loop run after generated code fails to compile. A chat reply holding code
 * that breaks gets fixed and re-compiled, and it is registered with the service once it succeeds.
 * Code whose errors cannot be fixed stops after the allowed attempts and reports a failure with
 * the attempt count. The test server records the request bodies at each fix, success, failure and
 * register endpoint, and the tests read those records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;

namespace GrasshopperAI.Tests
{
    public class FixTests : IDisposable
    {
        /// <summary>
        /// `undefinedThing` is the single line that breaks compilation, so dropping it leaves a
        /// valid `Doubler`.
        /// </summary>
        private const string OneBadLine = @"using System;
public class Doubler
{
    private void RunScript(double a, ref object twice)
    {
        twice = a * 2;
        var broken = undefinedThing;
    }
}
";
        // #line moves the reported line numbers past the end, so removing the named lines mends nothing
        private const string Unmendable = @"using System;
public class Stuck
{
#line 500
    private void RunScript(double a, ref object twice) { twice = a * missing; }
}
";
        private Service _service = new Service();

        public void Dispose() => _service.Dispose();

        [Fact]
        public void GeneratedCodeThatFailsToCompileIsFixedAndRegistered()
        {
            _service.SignIn();
            var chat = Host.NewChat();
            var statuses = Service.Chat(chat, "Double it\n" + ChatTests.Fenced(OneBadLine));
            // The last two statuses from the chat are "Fixing..." followed by "Fixed".
            Assert.Equal(new[] { "Fixing...", "Fixed" }, statuses.Skip(statuses.Count - 2));
            Assert.Equal("Generated Doubler\n\nCompilation error detected, attempting to fix...", chat.ChatHistory[chat.ChatHistory.Count - 2].Content);
            Assert.Equal("Compilation successful!\n\nAnything you'd like to improve?", chat.ChatHistory.Last().Content);
            Assert.DoesNotContain("undefinedThing", chat.GetSourceCode());

            // The success report and the registration are posted in the background, so the test
            // waits for both.
            Host.WaitFor(() => _service.Bodies("/api/grasshopper/fix/success").Count == 1 && _service.Bodies("/api/component/register").Count == 1);
            var registered = _service.Bodies("/api/component/register").Single();
            Assert.Equal(chat.GetSourceCode(), registered["code"].ToString());
            Assert.Equal("Doubler", registered["label"].ToString());
            // The registered inputs list only `a`; the `ref` output `twice` is not among them.
            Assert.Equal("a", registered["inputs"].Single().ToString());
        }

        [Fact]
        public void CodeThatCannotBeMendedFailsAfterThreeTries()
        {
            _service.SignIn();
            var chat = Host.NewChat();
            Assert.Equal("Fix Failed", Service.Chat(chat, "Stuck\n" + ChatTests.Fenced(Unmendable)).Last());
            Assert.StartsWith("Auto-fix failed. Please try providing more details or adjusting your request.\n\nError: (500,", chat.ChatHistory.Last().Content);
            // Three fix requests are made before giving up.
            Assert.Equal(3, _service.Bodies("/api/grasshopper/fix").Count);
            Host.WaitFor(() => _service.Bodies("/api/grasshopper/fix/failure").Count == 1);
            Assert.Equal(3, (int)_service.Bodies("/api/grasshopper/fix/failure").Single()["attemptCount"]);
        }

        [Fact]
        public void AFixLoopStoppedEarlyReportsTheTriesThatRan()
        {
            _service.Dispose();
            // With `limit: 2` the service lets the loop run only two tries, and the failure report
            // then gives 2 as the attempt count.
            _service = new Service(limit: 2);
            _service.SignIn();
            var chat = Host.NewChat();
            Service.Chat(chat, "Stuck\n" + ChatTests.Fenced(Unmendable));
            Host.WaitFor(() => _service.Bodies("/api/grasshopper/fix/failure").Count == 1);
            Assert.Equal(2, (int)_service.Bodies("/api/grasshopper/fix/failure").Single()["attemptCount"]);
        }
    }
}
