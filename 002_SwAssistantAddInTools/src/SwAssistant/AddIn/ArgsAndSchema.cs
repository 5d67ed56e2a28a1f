/*
 * Turns the loosely typed argument dictionary a tool receives into typed values, and builds the
 * JSON-Schema dictionaries that describe a tool's input. Args wraps one dictionary. Every getter
 * looks the key up, returns the caller's default when the key is absent or holds null, and
 * otherwise converts with the invariant culture. Nested objects and lists are rewrapped as Args or
 * plain lists when asked for. S builds plain nested dictionaries: Obj gathers property schemas
 * made by Str, Num, Int, Bool, Arr and Vec3 and attaches the required names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SwAssistant.AddIn.Tools;

namespace SwAssistant.AddIn
{
    /// <summary>Convenience wrapper over the JSON argument bag given to a tool.</summary>
    public sealed class Args
    {
        private readonly Dictionary<string, object> _d;
        /// <summary>
        /// _d is never null, because a null argument becomes an empty dictionary, so every getter
        /// can call TryGetValue without a check.
        /// </summary>
        public Args(Dictionary<string, object> d = null) { _d = d ?? new Dictionary<string, object>(); }
        /// <summary>
        /// Raw hands out the wrapped dictionary itself, so entries added through it are visible to
        /// every getter afterwards.
        /// </summary>
        public Dictionary<string, object> Raw { get { return _d; } }

        /// <summary>
        /// A key that is present but holds null counts as absent, which matches the getters falling
        /// back to their default in that case.
        /// </summary>
        public bool Has(string key) { object v; return _d.TryGetValue(key, out v) && v != null; }

        /// <summary>
        /// Explicit conversions, never Convert.ToString(object) — that overload defaults to the
        /// current culture, so a German user's Num() call would choke on "0,5".
        /// </summary>
        public string Str(string key, string def = null)
        {
            object v;
            // Only a missing or null value yields def; any other value is converted, so the number
            // 3 comes back as "3".
            if (!_d.TryGetValue(key, out v) || v == null) return def;
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }
        public string ReqStr(string key)
        {
            // Str returns null only when the key is missing or null, so this throws exactly then;
            // an empty string is accepted.
            return Str(key) ?? throw new ToolException("Missing required argument '" + key + "'.");
        }
        public double Num(string key, double def = 0)
        {
            object v;
            if (!_d.TryGetValue(key, out v) || v == null) return def;
            // A value that cannot be converted throws here rather than falling back to def, so
            // callers see the conversion error.
            return Convert.ToDouble(v, CultureInfo.InvariantCulture);
        }
        public double ReqNum(string key)
        {
            // Has runs first so that a missing required number throws instead of quietly becoming
            // the 0 default.
            if (!Has(key)) throw new ToolException("Missing required argument '" + key + "'.");
            return Num(key, 0);
        }
        public int Int(string key, int def = 0)
        {
            object v;
            if (!_d.TryGetValue(key, out v) || v == null) return def;
            // Convert.ToInt32 rounds a double to the nearest even integer on ties, so 2.5 gives 2
            // and 3.5 gives 4.
            return Convert.ToInt32(v, CultureInfo.InvariantCulture);
        }
        public bool Bool(string key, bool def = false)
        {
            object v;
            if (!_d.TryGetValue(key, out v) || v == null) return def;
            // Strings must read "true" or "false" (in any case), and numbers convert as non-zero
            // meaning true.
            return Convert.ToBoolean(v, CultureInfo.InvariantCulture);
        }
        public List<object> List(string key)
        {
            object v;
            // A string is itself IEnumerable (of chars), so it is excluded explicitly; a missing
            // key, a scalar or a string all give an empty list, never null.
            if (!_d.TryGetValue(key, out v) || !(v is System.Collections.IEnumerable) || v is string)
                return new List<object>();
            return ((System.Collections.IEnumerable)v).Cast<object>().ToList();
        }
        public List<string> StrList(string key)
        {
            return List(key).Select(o => Convert.ToString(o, CultureInfo.InvariantCulture)).ToList();
        }
        public double[] Vec(string key, double[] def = null)
        {
            var l = List(key);
            // An empty or missing list returns def, which may be null; the length is not checked,
            // so a two-element list gives a two-element array.
            if (l.Count == 0) return def;
            return l.Select(o => Convert.ToDouble(o, CultureInfo.InvariantCulture)).ToArray();
        }
        /// <summary>
        /// Shorthand for a three-component default, e.g. Vec("origin", 0, 0, 0) returns {0, 0, 0}
        /// when "origin" is absent.
        /// </summary>
        public double[] Vec(string key, double x, double y, double z) { return Vec(key, new[] { x, y, z }); }
        public List<Args> Objects(string key)
        {
            // Elements that are not JSON objects are dropped without error.
            return List(key).OfType<Dictionary<string, object>>().Select(d => new Args(d)).ToList();
        }
        public Args Obj(string key)
        {
            object v;
            // Unlike List and Objects, this returns null rather than an empty value when the key
            // is missing or not an object.
            return _d.TryGetValue(key, out v) && v is Dictionary<string, object> d ? new Args(d) : null;
        }
    }

}

namespace SwAssistant.AddIn.Tools
{
    /// <summary>JSON-Schema property builders used by every tool's InputSchema.</summary>
    internal static class S
    {
        /// <summary>
        /// Shared empty array for callers that need a zero-length names array.
        /// </summary>
        public static readonly string[] None = new string[0];

        /// <summary>A property given as a named field; same as the (name, schema) pair.</summary>
        public sealed class Field
        {
            public readonly string Name; public readonly object Schema;
            public Field(string name, object schema) { Name = name; Schema = schema; }
        }
        /// <summary>
        /// P and Prop are identical; both produce the (name, schema) tuple that Obj recognises
        /// through ITuple.
        /// </summary>
        public static (string, object) P(string name, object schema) { return (name, schema); }
        public static (string, object) Prop(string name, object schema) { return (name, schema); }

        /// <summary>required: null, one name or names; props: (name, schema) pairs, Fields, or name, schema in turn.</summary>
        public static Dictionary<string, object> Obj(object required = null, params object[] props)
        {
            var p = new Dictionary<string, object>();
            // A single non-string collection argument is unpacked, so a prebuilt list of
            // properties can be passed in place of separate params.
            if (props.Length == 1 && props[0] is System.Collections.IEnumerable list && !(props[0] is string)) props = list.Cast<object>().ToArray();
            for (int i = 0; i < props.Length; i++)
            {
                // Each slot is a tuple, a Field or a bare name whose schema is the next slot; e.g.
                // Obj(null, "x", Num(), P("y", Num())) consumes two slots for x and one for y.
                if (props[i] is System.Runtime.CompilerServices.ITuple t) p[(string)t[0]] = t[1];
                else if (props[i] is Field f) p[f.Name] = f.Schema;
                else p[(string)props[i]] = props[++i];
            }
            // required may be a string[] or a single string; any other type is ignored and no
            // required list is emitted.
            var req = required as string[] ?? (required is string one ? new[] { one } : null);
            var s = new Dictionary<string, object> { { "type", "object" }, { "properties", p } };
            // An empty required array is left out rather than written as [].
            if (req != null && req.Length > 0) s["required"] = req;
            return s;
        }
        public static Dictionary<string, object> Str(string desc, params string[] enumValues)
        {
            var s = new Dictionary<string, object> { { "type", "string" }, { "description", desc } };
            // The enum constraint is added only when at least one value is given.
            if (enumValues != null && enumValues.Length > 0) s["enum"] = enumValues;
            return s;
        }
        public static Dictionary<string, object> Num(string desc = null)
        {
            var s = new Dictionary<string, object> { { "type", "number" } };
            // Unlike the other builders, Num leaves description out entirely when it is null.
            if (desc != null) s["description"] = desc;
            return s;
        }
        public static Dictionary<string, object> Int(string desc) { return new Dictionary<string, object> { { "type", "integer" }, { "description", desc } }; }
        public static Dictionary<string, object> Bool(string desc) { return new Dictionary<string, object> { { "type", "boolean" }, { "description", desc } }; }
        public static Dictionary<string, object> Arr(object items, string desc) { return new Dictionary<string, object> { { "type", "array" }, { "items", items }, { "description", desc } }; }
        public static Dictionary<string, object> Vec3(string desc)
        {
            // The length is fixed at exactly three numbers, matching the x, y, z arrays that
            // Args.Vec reads.
            return new Dictionary<string, object> {
                { "type", "array" }, { "items", new Dictionary<string, object> { { "type", "number" } } },
                { "minItems", 3 }, { "maxItems", 3 }, { "description", desc } };
        }
    }
}
