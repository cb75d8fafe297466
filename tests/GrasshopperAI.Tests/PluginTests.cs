using System.Linq;
using Grasshopper.Kernel;
using GrasshopperAI.Dev;
using Xunit;

namespace GrasshopperAI.Tests
{
    public class PluginTests
    {
        [Fact]
        public void HostReadsTheAssemblyInfo()
        {
            var server = Host.Server;
            var info = server.AssemblyInfos.OfType<GrasshopperAIInfo>().Single();
            Assert.Equal("GrasshopperAI", info.Name);
            Assert.Equal("Intelligent Grasshopper component generator", info.Description);
            Assert.Equal(new System.Guid("30B17CEC-7318-4B00-8B43-FC4285C3C158"), info.Id);
            Assert.Equal(Utils.VersionTracker.VersionString, info.Version);
            Assert.Equal("1.0.0", info.Version);
        }

        [Fact]
        public void EmittedChatGreetsAndLoadedEmptyChatShowsWelcome()
        {
            var chat = Host.NewChat();
            Assert.Equal(ChatRole.Assistant, chat.ChatHistory.Single().Role);
            Assert.StartsWith("Hey there! I'm Planaria.", chat.ChatHistory[0].Content);
            Assert.Empty(chat.RuntimeMessages(GH_RuntimeMessageLevel.Blank));
        }
    }
}
