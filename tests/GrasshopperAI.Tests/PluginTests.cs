/*
 * Covers the plugin's integration with the Grasshopper kernel. The tests check the assembly info,
 * the chat's greeting and welcome, and `ComponentGenerator` building typed parameters from a
 * `CodeGenerationResult`. They also check compile-error checks, script runs, save/load through
 * `GH_Archive` and the naming of variable parameters. `Generated` builds one shared result with
 * two inputs, one output, per-name types, access, descriptions and defaults, and each test changes
 * a copy of it as needed.
 */
using System.Collections.Generic;
using System.Linq;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using GrasshopperAI.Dev;
using GrasshopperAI.Generation;
using GrasshopperAI.Services;
using Xunit;

namespace GrasshopperAI.Tests
{
    public class PluginTests
    {
        private const string AddCode = @"using System;
public class Adder
{
    private void RunScript(double a, double b, ref object sum)
    {
        sum = a + b;
    }
}";

        [Fact]
        public void HostReadsTheAssemblyInfo()
        {
            var info = Host.Server.AssemblyInfos.OfType<GrasshopperAIInfo>().Single();
            Assert.Equal("GrasshopperAI", info.Name);
            Assert.Equal("Intelligent Grasshopper component generator", info.Description);
            // The plugin id and version are compared against fixed expected values.
            Assert.Equal(new System.Guid("30B17CEC-7318-4B00-8B43-FC4285C3C158"), info.Id);
            Assert.Equal("1.0.0", info.Version);
        }

        [Fact]
        public void EmittedChatGreetsAndLoadedEmptyChatShowsWelcome()
        {
            var chat = Host.NewChat();
            Assert.Equal(ChatRole.Assistant, chat.ChatHistory.Single().Role);
            Assert.StartsWith("Hey there! I'm Planaria.", chat.ChatHistory[0].Content);
            // A newly emitted chat starts with one assistant greeting and no blank-level message.
            Assert.Empty(chat.RuntimeMessages(GH_RuntimeMessageLevel.Blank));

            var archive = new GH_Archive();
            archive.SetString("SourceCode", "");
            archive.SetInt32("ChatCount", 0);
            var loaded = new UnifiedPlanariaComponent();
            loaded.Read(archive);
            new GH_Document().AddObject(loaded, true);
            // A chat loaded with an empty history shows the welcome as a blank-level runtime
            // message once it is added to a document.
            Assert.StartsWith("Welcome to Planaria", loaded.RuntimeMessages(GH_RuntimeMessageLevel.Blank).Single());
        }

        /// <summary>
        /// `a` is a number with a description and a 2.5 default. `b` is an integer list with a 7
        /// default, and `sum` is a number.
        /// </summary>
        private static CodeGenerationResult Generated(string code = AddCode)
        {
            var result = new CodeGenerationResult { Code = code, Label = "Adder" };
            result.InputParameters.AddRange(new[] { "a", "b" });
            result.OutputParameters.Add("sum");
            result.ParameterTypes["a"] = "double";
            result.ParameterTypes["b"] = "int";
            result.ParameterTypes["sum"] = "double";
            result.ParameterAccess["b"] = "list";
            result.ParameterDescriptions["a"] = "First term";
            result.ParameterDefaultValues["a"] = 2.5;
            result.ParameterDefaultValues["b"] = 7;
            return result;
        }

        [Fact]
        public void SyncComponentParametersBuildsTypedParametersWithDefaults()
        {
            var chat = Host.NewChat();
            ComponentGenerator.SyncComponentParameters(chat, Generated());

            Assert.Equal(new[] { "a", "b" }, chat.Params.Input.Select(p => p.Name));
            Assert.IsType<Param_Number>(chat.Params.Input[0]);
            Assert.IsType<Param_Integer>(chat.Params.Input[1]);
            Assert.IsType<Param_Number>(chat.Params.Output.Single());
            Assert.Equal(GH_ParamAccess.list, chat.Params.Input[1].Access);
            Assert.Equal("First term", chat.Params.Input[0].Description);
            // `b` has no description, so it gets "Input: b".
            Assert.Equal("Input: b", chat.Params.Input[1].Description);
            Assert.Equal(2.5, ((Param_Number)chat.Params.Input[0]).PersistentData.Single().Value);
            Assert.Equal(7, ((Param_Integer)chat.Params.Input[1]).PersistentData.Single().Value);

            // a type change replaces the parameter in place, keeping its wires; a default that
            // could not be read falls back to one inferred from the parameter's type and name
            var upstream = new Param_Number();
            var downstream = new Param_Number();
            chat.Params.Input[0].AddSource(upstream);
            downstream.AddSource(chat.Params.Output[0]);
            var changed = Generated();
            changed.ParameterTypes["a"] = "Point3d";
            changed.ParameterTypes["sum"] = "int";
            changed.ParameterDefaultValues.Remove("a");
            changed.InputParameters.Add("radius");
            changed.ParameterTypes["radius"] = "double";
            changed.ParameterDefaultValues["radius"] = null;
            // `a` changes to Point3d, `sum` to int and `a` loses its default, while the new
            // `radius` has a null default, so the sync must replace and infer.
            ComponentGenerator.SyncComponentParameters(chat, changed);
            Assert.IsType<Param_Point>(chat.Params.Input[0]);
            // The replaced input keeps its upstream wire, and the replaced output (now
            // `Param_Integer`) still feeds `downstream`.
            Assert.Same(upstream, chat.Params.Input[0].Sources.Single());
            Assert.Same(chat.Params.Output.Single(), downstream.Sources.Single());
            Assert.IsType<Param_Integer>(downstream.Sources.Single());
            // The default inferred for a double named `radius` is 5.0.
            Assert.Equal(5.0, ((Param_Number)chat.Params.Input[2]).PersistentData.Single().Value);
        }

        [Fact]
        public void SyncKeepsAParameterFoundByNickNameWithoutDoublingIt()
        {
            var chat = Host.NewChat();
            var input = new Param_ScriptVariable { Name = "Input1", NickName = "x" };
            var output = new Param_ScriptVariable { Name = "Output1", NickName = "y" };
            chat.Params.RegisterInputParam(input);
            chat.Params.RegisterOutputParam(output);

            var result = new CodeGenerationResult();
            result.InputParameters.Add("x");
            result.OutputParameters.Add("y");
            ComponentGenerator.SyncComponentParameters(chat, result);

            // The existing parameters are matched by nickname, so they are kept as they are rather
            // than added again.
            Assert.Same(input, chat.Params.Input.Single());
            Assert.Same(output, chat.Params.Output.Single());
        }

        [Fact]
        public void CheckCompilationErrorsReportsTheCompilersErrors()
        {
            var chat = Host.NewChat();
            ComponentGenerator.SyncComponentParameters(chat, Generated());
            chat.SetSourceCode(AddCode.Replace("a + b;", "a + missing;"));
            // The compile check reports that errors exist and includes the unknown name in its
            // message.
            var broken = ComponentGenerator.CheckCompilationErrors(chat);
            Assert.True(broken.HasErrors);
            Assert.Contains("missing", broken.ErrorMessage);

            chat.SetSourceCode(AddCode);
            Assert.False(ComponentGenerator.CheckCompilationErrors(chat).HasErrors);
        }

        [Fact]
        public void SolvedChatRunsItsScriptAndShowsExceptions()
        {
            var chat = Host.NewChat();
            var result = Generated(AddCode.Replace("double b", "List<int> b").Replace("a + b", "a + b.Sum()")
                .Replace("using System;", "using System;\nusing System.Linq;\nusing System.Collections.Generic;"));
            ComponentGenerator.SyncComponentParameters(chat, result);
            ((Param_Integer)chat.Params.Input[1]).PersistentData.Append(new Grasshopper.Kernel.Types.GH_Integer(3));
            chat.SetSourceCode(result.Code);
            Assert.Empty(chat.RuntimeMessages(GH_RuntimeMessageLevel.Error));
            // `b` holds 7 and then the appended 3, so the script returns 2.5 + (7 + 3) = 12.5.
            Assert.Equal("12.5", Host.Values(chat.Params.Output[0]));

            chat.SetSourceCode(AddCode.Replace("sum = a + b;", "throw new InvalidOperationException(\"bad input\");"));
            // An exception thrown by the script shows up as the chat's one error message.
            Assert.Contains("bad input", chat.RuntimeMessages(GH_RuntimeMessageLevel.Error).Single());
        }

        [Fact]
        public void WriteThenReadRestoresCodeLabelChatAndParameters()
        {
            var chat = Host.NewChat();
            var generated = Generated();
            // `b` goes back to item access, so the run after loading gives 2.5 + 7 = 9.5.
            generated.ParameterAccess.Remove("b");
            // defaults of each kind the generator infers: a flag, nested geometry and a colour besides the numbers
            foreach (var (name, type) in new[] { ("open", "bool"), ("circle", "Circle"), ("colour", "Color") })
            {
                generated.InputParameters.Add(name);
                generated.ParameterTypes[name] = type;
                generated.ParameterDefaultValues[name] = null;
            }
            generated.ParameterAccess["open"] = "list";
            ComponentGenerator.SyncComponentParameters(chat, generated);
            chat.SetSourceCode(AddCode);
            chat.SetLabel("Adder");
            var archive = new GH_Archive();
            chat.Write(archive);

            var loaded = new UnifiedPlanariaComponent();
            loaded.Read(archive);
            new GH_Document().AddObject(loaded, true);
            Assert.Equal("9.5", Host.Values(loaded.Params.Output[0]));
            // The loaded inputs hold the same default values as the original, including the
            // inferred bool, circle and colour.
            Assert.Equal(chat.Params.Input.Select(p => p.VolatileData.Single().ScriptVariable()), loaded.Params.Input.Select(p => p.VolatileData.Single().ScriptVariable()));
            Assert.Equal(AddCode, loaded.GetSourceCode());
            Assert.Equal("Adder", loaded.Message);
            Assert.Equal(chat.ChatHistory.Select(m => m.Content), loaded.ChatHistory.Select(m => m.Content));
            Assert.Equal(new[] { "a", "b", "open", "circle", "colour" }, loaded.Params.Input.Select(p => p.NickName));
            // Index 2 is `open`, the input given list access.
            Assert.Equal(GH_ParamAccess.list, loaded.Params.Input[2].Access);
            Assert.IsType<Param_Number>(loaded.Params.Output.Single());
        }

        [Fact]
        public void VariableParametersTakeTheNextFreeName()
        {
            var chat = Host.NewChat();
            for (int i = 0; i < 3; i++)
                chat.Params.RegisterInputParam(chat.CreateParameter(GH_ParameterSide.Input, i));
            chat.Params.RegisterOutputParam(chat.CreateParameter(GH_ParameterSide.Output, 0));
            // Inputs made by `CreateParameter` are named I1, I2, I3 and are optional, and the
            // first output is named "Output1".
            Assert.Equal(new[] { "I1", "I2", "I3" }, chat.Params.Input.Select(p => p.NickName));
            Assert.True(chat.Params.Input[0].Optional);
            Assert.Equal("Output1", chat.Params.Output[0].Name);

            chat.Params.UnregisterInputParameter(chat.Params.Input[1]);
            var added = chat.CreateParameter(GH_ParameterSide.Input, 2);
            // After I2 is removed, leaving I1 and I3, the next input made is I4 / Input4; the
            // freed I2 is not reused.
            Assert.Equal("I4", added.NickName);
            Assert.Equal("Input4", added.Name);
        }
    }
}
