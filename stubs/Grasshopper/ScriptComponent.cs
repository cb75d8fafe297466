// Stand-in for Grasshopper's C# Script component: compiles a script with Roslyn and runs its
// RunScript method. Plain parameters take the inputs in order, ref/out parameters fill the outputs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

namespace Grasshopper.Kernel.Special
{
    public class ScriptSourceData
    {
        public string ScriptCode { get; set; } = "";
    }

    public class CSharpScriptComponent : GH_Component
    {
        private string _compiledCode;
        private Assembly _compiled;

        public CSharpScriptComponent() : base("C# Script", "C#", "A C# scriptable component", "Maths", "Script") { }

        public override Guid ComponentGuid => new Guid("a9a8ebd2-fff5-4c44-a8f5-739736d129ba");
        public ScriptSourceData ScriptSource { get; } = new ScriptSourceData();

        /// <summary>
        /// No parameters are registered here, so the component starts with no inputs or outputs and
        /// reads and writes only by position. Grasshopper's C# Script component, by contrast,
        /// starts with x and y inputs and out and A outputs.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager) { }
        protected override void RegisterOutputParams(GH_OutputParamManager pManager) { }

        public Tuple<string, string, string, string> CreateSourceForCompile(ScriptSourceData source)
        {
            var code = source?.ScriptCode ?? "";
            return Tuple.Create("Script_" + Guid.NewGuid().ToString("N"), "", code, code);
        }

        public CSharpCompilation CompileSource(string assemblyName, string code)
        {
            var references = new[] { typeof(object), typeof(Uri), typeof(Enumerable), typeof(System.Drawing.Color), typeof(GH_Component) }
                .Select(t => MetadataReference.CreateFromFile(t.Assembly.Location));
            return CSharpCompilation.Create(assemblyName, new[] { CSharpSyntaxTree.ParseText(code) }, references,
                new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var code = ScriptSource.ScriptCode;
            if (string.IsNullOrWhiteSpace(code)) return;
            if (_compiled == null || _compiledCode != code)
            {
                var source = CreateSourceForCompile(ScriptSource);
                var compilation = CompileSource(source.Item1, source.Item4);
                using (var stream = new MemoryStream())
                {
                    var result = compilation.Emit(stream);
                    if (!result.Success)
                    {
                        foreach (var d in result.Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error))
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, d.ToString());
                        return;
                    }
                    _compiled = Assembly.Load(stream.ToArray());
                    _compiledCode = code;
                }
            }

            var flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
            var method = _compiled.GetTypes().Select(t => t.GetMethod("RunScript", flags)).FirstOrDefault(m => m != null);
            if (method == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "No RunScript method found");
                return;
            }

            var parameters = method.GetParameters();
            var args = new object[parameters.Length];
            int input = 0;
            for (int i = 0; i < parameters.Length; i++)
            {
                var type = parameters[i].ParameterType;
                if (type.IsByRef) { args[i] = DefaultOf(type.GetElementType()); continue; }
                args[i] = ReadInput(DA, input++, type);
            }

            var instance = method.IsStatic ? null : Activator.CreateInstance(method.DeclaringType, true);
            try { method.Invoke(instance, args); }
            catch (TargetInvocationException ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, (ex.InnerException ?? ex).Message);
                return;
            }

            int output = 0;
            for (int i = 0; i < parameters.Length; i++)
            {
                if (!parameters[i].ParameterType.IsByRef) continue;
                if (args[i] is IEnumerable list && !(args[i] is string)) DA.SetDataList(output, list);
                else if (args[i] != null) DA.SetData(output, args[i]);
                output++;
            }
        }

        private static object DefaultOf(Type type) => type.IsValueType ? Activator.CreateInstance(type) : null;

        /// <summary>List&lt;T&gt; or another generic enumerable takes list access; anything else one item.</summary>
        private static object ReadInput(IGH_DataAccess DA, int index, Type type)
        {
            if (type.IsGenericType && typeof(IEnumerable).IsAssignableFrom(type))
            {
                var itemType = type.GetGenericArguments()[0];
                var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(itemType));
                typeof(IGH_DataAccess).GetMethod("GetDataList").MakeGenericMethod(itemType).Invoke(DA, new object[] { index, list });
                return list;
            }
            var args = new[] { index, DefaultOf(type) };
            typeof(IGH_DataAccess).GetMethod("GetData").MakeGenericMethod(type).Invoke(DA, args);
            return args[1];
        }
    }
}
