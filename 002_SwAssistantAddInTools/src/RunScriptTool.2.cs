/*
 * Wraps a caller-supplied C# method body in a generated static class, compiles it in memory
 * against the SOLIDWORKS interop assemblies found under the install folder, and invokes it by
 * reflection with the running application, its active document and a logging callback. FindRedist
 * locates the interop folder before compilation. EnsureInteropResolver hooks assembly resolution
 * once per process so the compiled code can load those assemblies. Compile errors, exceptions
 * thrown by the script, and the returned value with its collected log lines all come back as tool
 * results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.CSharp;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>Compiles and runs a C# snippet inside SOLIDWORKS.
    /// This is the fallback for operations no dedicated tool covers — mass properties, external
    /// references, multi-body ops, anything.</summary>
    internal sealed class RunScriptTool : SwTool
    {
        public override string Name { get { return "run_csharp_script"; } }
        public override ToolRisk Risk { get { return ToolRisk.Script; } }

        public override string Description
        {
            get
            {
                return "LAST RESORT for operations no other tool supports. Runs C# (C# 5 syntax: no string " +
                    "interpolation, no '?.', no expression-bodied members) inside SOLIDWORKS. Write the BODY of: " +
                    "static object Run(SldWorks swApp, ModelDoc2 model, Action<string> log). Namespaces available: " +
                    "System, System.Linq, System.Collections.Generic, SolidWorks.Interop.sldworks, " +
                    "SolidWorks.Interop.swconst. SOLIDWORKS API units are metres/radians. Return a value (it is " +
                    "converted to text). The user must approve every run.";
            }
        }

        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(new[] { "code", "purpose" }, new (string, object)[]
                {
                    ("purpose", S.Str("One sentence the user will read explaining what the script does.")),
                    ("code", S.Str("Method body.")),
                });
            }
        }

        /// <summary>
        /// Folder the AssemblyResolve handler searches. It is set on the first run and never
        /// reassigned, so later runs keep using the first folder found.
        /// </summary>
        private static string _resolverDir;

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            string code = a.ReqStr("code");
            string source =
                "\r\nusing System;\r\nusing System.Linq;\r\nusing System.Collections.Generic;\r\n" +
                "using SolidWorks.Interop.sldworks;\r\nusing SolidWorks.Interop.swconst;\r\n\r\n" +
                "public static class AiScript\r\n{\r\n    public static object Entry(object app, object doc, " +
                "Action<string> log)\r\n    {\r\n        return Run((SldWorks)app, doc as ModelDoc2, log);\r\n    }\r\n\r\n    " +
                "private static object Run(SldWorks swApp, ModelDoc2 model, Action<string> log)\r\n    {\r\n" + code + "\r\n    }\r\n}";

            // Finding the interop folder throws before anything compiles if no copy is found, and
            // the resolver is hooked before the compiled assembly is loaded.
            string redist = FindRedist(ctx);
            EnsureInteropResolver(redist);

            using (CSharpCodeProvider provider = new CSharpCodeProvider())
            {
                System.CodeDom.Compiler.CompilerParameters cp = new System.CodeDom.Compiler.CompilerParameters();
                cp.ReferencedAssemblies.AddRange(new[] { "System.dll", "System.Core.dll", "System.Drawing.dll" });
                cp.ReferencedAssemblies.Add(Path.Combine(redist, "SolidWorks.Interop.sldworks.dll"));
                cp.ReferencedAssemblies.Add(Path.Combine(redist, "SolidWorks.Interop.swconst.dll"));
                // Compiled in memory, so no DLL file is written; each run loads a new assembly
                // into the current AppDomain.
                cp.GenerateInMemory = true;
                cp.GenerateExecutable = false;
                cp.TreatWarningsAsErrors = false;

                System.CodeDom.Compiler.CompilerResults results = provider.CompileAssemblyFromSource(cp, source);
                if (results.Errors.HasErrors)
                {
                    IEnumerable<string> errors = results.Errors.Cast<System.CodeDom.Compiler.CompilerError>()
                        .Where(e => !e.IsWarning).Select(e => string.Format("line {0}: {1}", e.Line - 16, e.ErrorText));
                    return ToolResult.Error("Compile errors:\n" + string.Join("\n", errors));
                }

                // The log delegate appends to this list, so lines logged before a failure are
                // still available for the error message.
                List<string> logLines = new List<string>();
                object result;
                try
                {
                    Type t = results.CompiledAssembly.GetType("AiScript");
                    MethodInfo run = t.GetMethod("Entry", BindingFlags.Static | BindingFlags.Public);
                    result = run.Invoke(null, new object[] { ctx.App, ctx.App.ActiveDoc, (Action<string>)(s => logLines.Add(s)) });
                }
                catch (TargetInvocationException ex)
                {
                    // Reflection wraps the script's own exception; its inner exception text plus
                    // any log collected so far is returned as an error result instead of being
                    // rethrown.
                    return ToolResult.Error("Script threw: " + (ex.InnerException != null ? ex.InnerException.ToString() : "") +
                        (logLines.Count > 0 ? "\nLog:\n" + string.Join("\n", logLines) : ""));
                }

                // A string result is returned as is, any other object is serialized to JSON, and
                // null stays null.
                return ToolResult.Data(new Dictionary<string, object>
                {
                    { "result", result != null ? (result as string) ?? Json.Serialize(result) : null },
                    { "log", logLines },
                });
            }
        }

        /// <summary>Generated code references the assembly simple names; resolve them under <paramref name="redist"/>
        /// if interop resolution via registry is not available.</summary>
        private static void EnsureInteropResolver(string redist)
        {
            // This guard makes the hook run once per process; without it every run would add
            // another handler.
            if (_resolverDir != null) return;
            _resolverDir = redist;
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                AssemblyName name = new AssemblyName(e.Name);
                string bare = name.Name;
                // Only SolidWorks.Interop.* requests are answered; returning null leaves every
                // other assembly to normal loading.
                if (!bare.StartsWith("SolidWorks.Interop.", StringComparison.OrdinalIgnoreCase)) return null;
                string path = Path.Combine(_resolverDir, bare + ".dll");
                return File.Exists(path) ? Assembly.LoadFrom(path) : null;
            };
        }

        /// <summary>
        /// GetExecutablePath may yield an existing file, whose folder is then used; otherwise the
        /// value itself is treated as the folder. The api\redist subfolder is tried first, then the
        /// folder itself, and the first one holding SolidWorks.Interop.sldworks.dll wins.
        /// </summary>
        private static string FindRedist(ToolContext ctx)
        {
            string exe = ctx.App.GetExecutablePath();
            string dir = File.Exists(exe) ? Path.GetDirectoryName(exe) : exe;
            string[] candidates = { Path.Combine(dir ?? "", "api", "redist"), dir ?? "" };
            foreach (string c in candidates)
            {
                if (File.Exists(Path.Combine(c, "SolidWorks.Interop.sldworks.dll"))) return c;
            }
            throw new ToolException("SOLIDWORKS interop assemblies not found; scripts are unavailable.");
        }
    }
}
