/*
 * Compiles a caller-supplied C# method body into an in-memory assembly and runs it inside the
 * SOLIDWORKS process. Execute splices the body into a fixed template and locates the interop
 * assemblies through FindRedist. It registers an assembly resolver through EnsureInteropResolver,
 * compiles against those assemblies, and invokes the generated Entry method by reflection with the
 * application, the active document and a logging callback. Compile errors, script exceptions and
 * results all come back as ToolResult values, with any collected log lines attached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.CSharp;
using System.CodeDom.Compiler;

namespace SwAssistant.AddIn.Tools
{
    // Escape hatch: the model writes the *body* of
    //   object Run(SldWorks swApp, ModelDoc2 model, Action<string> log)
    // and we compile/run it in-process. The user sees the code and must approve it.
    internal sealed class RunScriptTool : SwTool
    {
        public override string Name { get { return "run_csharp_script"; } }
        public override ToolRisk Risk { get { return ToolRisk.Script; } }
        public override string Description
        {
            get
            {
                return "LAST RESORT for operations no other tool supports. Runs C# (C# 5 syntax: " +
                       "no string interpolation, no '?.', no expression-bodied members) inside " +
                       "SOLIDWORKS. Write the BODY of: " +
                       "static object Run(SldWorks swApp, ModelDoc2 model, Action<string> log). " +
                       "Namespaces available: System, System.Linq, System.Collections.Generic, " +
                       "SolidWorks.Interop.sldworks, SolidWorks.Interop.swconst. SOLIDWORKS API " +
                       "units are metres/radians. Return a value (it is converted to text). The " +
                       "user must approve every run.";
            }
        }
        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(new[] { "code", "purpose" },
                    ("purpose", S.Str("One sentence the user will read explaining what the script does.")),
                    ("code", S.Str("Method body.")));
            }
        }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            var code = a.ReqStr("code");
            // The {0} marker is filled with string.Replace rather than string.Format, because the
            // template's own braces would make Format throw. Run is reached through Entry, which
            // takes plain objects so the reflective call needs no interop types; the document is
            // cast with as, so model is null when no document is open.
            const string template = @"
using System;
using System.Linq;
using System.Collections.Generic;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

public static class AiScript
{
    public static object Entry(object app, object doc, Action<string> log)
    {
        return Run((SldWorks)app, doc as ModelDoc2, log);
    }

    private static object Run(SldWorks swApp, ModelDoc2 model, Action<string> log)
    {
{0}
    }
}";
            // 16 lines precede the body (see template above).
            var full = template.Replace("{0}", code);
            // The interop folder is found and the resolver registered before compiling, because
            // the compile references those files and the loaded script needs them resolved when it
            // runs.
            var redist = FindRedist(ctx);
            EnsureInteropResolver(redist);

            using (var provider = new CSharpCodeProvider())
            {
                // GenerateInMemory keeps the assembly off disk; it is read back through
                // result.CompiledAssembly below.
                var p = new CompilerParameters
                {
                    GenerateInMemory = true,
                    GenerateExecutable = false,
                    TreatWarningsAsErrors = false
                };
                p.ReferencedAssemblies.Add("System.dll");
                p.ReferencedAssemblies.Add("System.Core.dll");
                p.ReferencedAssemblies.Add("System.Drawing.dll");
                p.ReferencedAssemblies.Add(Path.Combine(redist, "SolidWorks.Interop.sldworks.dll"));
                p.ReferencedAssemblies.Add(Path.Combine(redist, "SolidWorks.Interop.swconst.dll"));

                var result = provider.CompileAssemblyFromSource(p, new[] { full });
                if (result.Errors.HasErrors)
                {
                    // Line numbers from the compiler map back into the body the model wrote.
                    var errs = result.Errors.Cast<CompilerError>()
                        .Where(e => !e.IsWarning)
                        .Select(e => string.Format("line {0}: {1}", e.Line - 16, e.ErrorText));
                    return ToolResult.Error("Compile errors:\n" + string.Join("\n", errs));
                }

                var logLines = new List<string>();
                object ret;
                try
                {
                    var type = result.CompiledAssembly.GetType("AiScript");
                    var mi = type.GetMethod("Entry", BindingFlags.Public | BindingFlags.Static);
                    // Every log call from the script appends to logLines, which is returned on
                    // both the success path and the exception path.
                    ret = mi.Invoke(null, new object[] { ctx.App, ctx.App.ActiveDoc, (Action<string>)(s => logLines.Add(s)) });
                }
                catch (TargetInvocationException tie)
                {
                    // Exceptions raised inside the script arrive wrapped by reflection, so the
                    // inner exception is reported along with any log lines written before it.
                    return ToolResult.Error("Script threw: " + tie.InnerException + (logLines.Count > 0 ? "\nLog:\n" + string.Join("\n", logLines) : ""));
                }

                // Strings pass through unchanged, other values go through Json.Serialize, and null
                // stays null.
                return ToolResult.Data(new Dictionary<string, object>
                {
                    { "result", ret == null ? null : (ret as string ?? Json.Serialize(ret)) },
                    { "log", logLines }
                });
            }
        }

        /// <summary>
        /// Holds the first folder registered. Once it is set, later calls leave the existing
        /// handler and folder in place, so the handler is added only once per AppDomain.
        /// </summary>
        private static string _resolverDir;
        // Point AssemblyResolve at the interop dir.
        private static void EnsureInteropResolver(string redist)
        {
            if (_resolverDir != null) return;
            _resolverDir = redist;
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                var name = new AssemblyName(e.Name).Name;
                // Only SolidWorks.Interop.* requests are answered; returning null lets other names
                // resolve normally, and a missing file also yields null.
                if (!name.StartsWith("SolidWorks.Interop.", StringComparison.OrdinalIgnoreCase)) return null;
                var path = Path.Combine(_resolverDir, name + ".dll");
                return File.Exists(path) ? Assembly.LoadFrom(path) : null;
            };
        }

        private static string FindRedist(ToolContext ctx)
        {
            var exe = ctx.App.GetExecutablePath();
            // GetExecutablePath may give either the executable file or a folder; a file is reduced
            // to its directory, and anything else is used as the folder.
            var dir = File.Exists(exe) ? Path.GetDirectoryName(exe) : exe;
            // The api\redist subfolder is tried first, then the folder itself; the first one
            // holding SolidWorks.Interop.sldworks.dll is used.
            foreach (var candidate in new[] { Path.Combine(dir ?? "", "api", "redist"), dir ?? "" })
                if (File.Exists(Path.Combine(candidate, "SolidWorks.Interop.sldworks.dll"))) return candidate;
            throw new ToolException("SOLIDWORKS interop assemblies not found; scripts are unavailable.");
        }
    }
}
