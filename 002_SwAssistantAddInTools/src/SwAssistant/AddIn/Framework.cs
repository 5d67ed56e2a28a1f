using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>A tool the assistant can call: a name, a description and a JSON schema for its input.</summary>
    public abstract class SwTool
    {
        public abstract string Name { get; }
        public abstract string Description { get; }
        public abstract Dictionary<string, object> Schema { get; }
        /// <summary>How far the tool reaches when it runs; read-only tools say Read.</summary>
        public virtual ToolRisk Risk { get { return ToolRisk.Modify; } }
        /// <summary>The risk of this very call; tools whose risk depends on the input override it.</summary>
        public virtual ToolRisk AssessRisk(ToolContext ctx, Args args) { return Risk; }
        /// <summary>Whether the host records the call as one undo step named 'AI: tool'.</summary>
        public virtual bool RecordsUndo { get { return true; } }
        /// <summary>Runs on the pipe thread; every SOLIDWORKS call then goes through ctx.OnMain.</summary>
        public virtual bool OffMainThread { get { return false; } }
        public abstract ToolResult Execute(ToolContext ctx, Args args);
    }

    /// <summary>Marks a tool class; the catalog finds every tool class whether marked or not.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ToolAttribute : Attribute { }

    /// <summary>A failure the caller can act on: its message goes back as the tool's error.</summary>
    public sealed class ToolException : Exception
    {
        public ToolException(string message) : base(message) { }
    }

    /// <summary>What a tool works with: SOLIDWORKS, the entity ids, the document and the host's services.</summary>
    public sealed partial class ToolContext
    {
        private readonly ModelDoc2 _doc;
        public ToolContext(ISldWorks app, EntityRegistry entities, ModelDoc2 doc = null)
        {
            App = app; Entities = entities; _doc = doc;
        }
        public ISldWorks App { get; }
        public EntityRegistry Entities { get; }
        public AssistantSettings Settings { get; set; } = AssistantSettings.Load();
        public Func<string, string> PickFolder { get; set; }
        public Func<Func<object>, object> OnMain { get; set; } = f => f();
        public Action<Action> PostToMain { get; set; } = a => a();

        /// <summary>The document given to this context, else the active one.</summary>
        public ModelDoc2 Doc
        {
            get { return _doc ?? App.ActiveDoc as ModelDoc2 ?? throw new ToolException("No document is open. Open or create one first."); }
        }
        public PartDoc Part
        {
            get { return Doc as PartDoc ?? throw new ToolException("The active document is not a part."); }
        }
        public AssemblyDoc Assembly
        {
            get { return Doc as AssemblyDoc ?? throw new ToolException("The active document is not an assembly."); }
        }
    }

    /// <summary>A tool's answer: text and image items, and whether it is an error.</summary>
    public sealed class ToolResult
    {
        public List<Dictionary<string, object>> Content { get; } = new List<Dictionary<string, object>>();
        public bool IsError { get; set; }

        public static ToolResult Text(string text) { return new ToolResult().AddText(text); }
        public static ToolResult Data(object data) { return Text(Json.Serialize(data)); }
        public static ToolResult Error(string message) { var r = Text(message); r.IsError = true; return r; }

        public ToolResult AddText(string text)
        {
            Content.Add(new Dictionary<string, object> { { "type", "text" }, { "text", text } });
            return this;
        }
        public ToolResult AddPng(byte[] png)
        {
            Content.Add(new Dictionary<string, object> { { "type", "image" }, { "mimeType", "image/png" }, { "data", Convert.ToBase64String(png) } });
            return this;
        }
        /// <summary>The call_tool answer: content and isError.</summary>
        public Dictionary<string, object> Wire()
        {
            return new Dictionary<string, object> { { "content", Content }, { "isError", IsError } };
        }
    }

    /// <summary>Every tool of the add-in, one instance each.</summary>
    public static partial class ToolCatalog
    {
        /// <summary>Each tool class with a constructor taking nothing; those taking the host come from <see cref="WithHost"/>.</summary>
        public static IEnumerable<SwTool> All()
        {
            return Classes().Where(t => t.GetConstructor(Flags, null, Type.EmptyTypes, null) != null)
                .Select(t => (SwTool)Activator.CreateInstance(t, true)).ToList();
        }

        const System.Reflection.BindingFlags Flags = System.Reflection.BindingFlags.Instance
            | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;

        static IEnumerable<Type> Classes()
        {
            Type[] all;
            try { all = typeof(SwTool).Assembly.GetTypes(); }
            catch (System.Reflection.ReflectionTypeLoadException e) { all = e.Types.Where(t => t != null).ToArray(); }
            return all
                .Where(t => t.IsSubclassOf(typeof(SwTool)) && !t.IsAbstract && !t.ContainsGenericParameters)
                .OrderBy(t => t.FullName, StringComparer.Ordinal);
        }
    }

    /// <summary>Units and small conversions: SOLIDWORKS works in metres and radians, tools in mm and degrees.</summary>
    internal static class U
    {
        public static double Mm(double m) { return m * 1000.0; }
        public static double[] Mm(double[] m) { return m?.Select(Mm).ToArray(); }
        public static double M(double mm) { return mm / 1000.0; }
        public static double Rad(double deg) { return deg * Math.PI / 180.0; }
        public static double Deg(double rad) { return rad * 180.0 / Math.PI; }
        public static double R(double v, int digits = 3) { return Math.Round(v, digits); }
        /// <summary>The unit vector of (x, y, z).</summary>
        public static double[] N(double x, double y, double z)
        {
            double l = Math.Sqrt(x * x + y * y + z * z);
            return l == 0 ? new[] { x, y, z } : new[] { x / l, y / l, z / l };
        }
        /// <summary>Dot product.</summary>
        public static double D(double[] a, double[] b) { return a[0] * b[0] + a[1] * b[1] + a[2] * b[2]; }

        /// <summary>A COM array (double[], object[] of numbers) as double[]; null stays null.</summary>
        public static double[] Arr(object o)
        {
            if (o == null) return null;
            if (o is double[] d) return d;
            return ((System.Collections.IEnumerable)o).Cast<object>()
                .Select(x => Convert.ToDouble(x, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        }

        public static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            return d != null && d.TryGetValue(key, out v) && v != null ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) : null;
        }

        public static string DocTypeName(int type)
        {
            switch ((swDocumentTypes_e)type)
            {
                case swDocumentTypes_e.swDocPART: return "part";
                case swDocumentTypes_e.swDocASSEMBLY: return "assembly";
                case swDocumentTypes_e.swDocDRAWING: return "drawing";
                default: return "none";
            }
        }
    }
}
