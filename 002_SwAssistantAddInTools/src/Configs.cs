/*
 * Reads and writes per-configuration values of a SOLIDWORKS document, each addressed by a string
 * key: the configuration description, custom properties, feature or component suppression, a
 * component's referenced configuration, and dimension values. Targets turns tool arguments into
 * exact configuration names, Apply writes one key across those names, and Read returns one key in
 * one configuration. Table and DifferingKeys are built on Read to compare configurations. Get is
 * the shared name lookup and throws ToolException for unknown names. SetComponent switches the
 * active configuration while it works and restores the starting one in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SwAssistant.AddIn.Tools
{
    internal static class Configs
    {
        /// <summary>
        /// ThreadStatic gives each thread its own copy, which is null until set on that thread;
        /// SetComponent only checks a requested component configuration against the component's
        /// file when it is set.
        /// </summary>
        [ThreadStatic] public static ISldWorks App;

        /// <summary>
        /// A null or non-array result gives an empty list, and null or empty entries are dropped.
        /// </summary>
        public static List<string> Names(ModelDoc2 doc)
        {
            return (doc.GetConfigurationNames() as object[] ?? new object[0])
                .Select(Convert.ToString).Where(n => !string.IsNullOrEmpty(n)).ToList();
        }

        /// <summary>
        /// Gives null when the document has no configuration manager or no active configuration.
        /// </summary>
        public static string Active(ModelDoc2 doc)
        {
            return doc.ConfigurationManager?.ActiveConfiguration?.Name;
        }

        /// <summary>
        /// The match ignores case and then uses the document's own spelling for the lookup, so
        /// "default" finds "Default". The error lists every configuration name so the caller can
        /// correct the input.
        /// </summary>
        public static Configuration Get(ModelDoc2 doc, string name)
        {
            var cfg = Names(doc).FirstOrDefault(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
            if (cfg == null) throw new ToolException("Configuration '" + name + "' not found. Configurations: " + string.Join(", ", Names(doc)) + ".");
            return doc.GetConfigurationByName(cfg) as Configuration ?? throw new ToolException("Configuration '" + name + "' could not be read.");
        }

        /// <summary>
        /// Used to turn user input into the document's exact spelling; an unknown name throws
        /// through Get.
        /// </summary>
        public static string Exact(ModelDoc2 doc, string name)
        {
            return Get(doc, name).Name;
        }

        // configs = null/empty → active configuration. ["all"] → every one. Else the named ones.
        public static List<string> Targets(ModelDoc2 doc, Args a, string key = "configs")
        {
            // A real list under the key wins; otherwise a single string is read from the key, or
            // from "configuration" when the key is absent.
            var list = a.StrList(key);
            if (list.Count == 0)
            {
                var one = a.Str(key) ?? a.Str("configuration");
                // "this" names the active configuration, the same as giving nothing.
                if (string.IsNullOrEmpty(one) || one.Equals("this", StringComparison.OrdinalIgnoreCase)) return new List<string> { Active(doc) };
                if (one.Equals("all", StringComparison.OrdinalIgnoreCase)) return Names(doc);
                list = new List<string> { one };
            }
            // "all" expands only when it is the sole entry; beside other names it goes through
            // Exact like any name.
            if (list.Count == 1 && list[0].Equals("all", StringComparison.OrdinalIgnoreCase)) return Names(doc);
            // Names are made exact before Distinct, so ["this", "default"] with Default active
            // gives just ["Default"].
            return list.Select(n => n.Equals("this", StringComparison.OrdinalIgnoreCase) ? Active(doc) : Exact(doc, n)).Distinct().ToList();
        }

        public static bool HasDesignTable(ModelDoc2 doc)
        {
            // Any feature whose type name contains "DesignTable" counts; an exception while
            // walking the tree gives false.
            try { return Tree.All(doc).Any(f => (f.GetTypeName2() ?? "").IndexOf("DesignTable", StringComparison.OrdinalIgnoreCase) >= 0); }
            catch { return false; }
        }

        /// <summary>
        /// Returns whether the text is a recognised state word at all; suppressed is true only for
        /// the suppress words. For example, " Off " becomes "off" and gives true with suppressed
        /// true, "R" gives true with suppressed false, and "maybe" gives false.
        /// </summary>
        private static bool IsState(string v, out bool suppressed)
        {
            var s = (v ?? "").Trim().ToLowerInvariant();
            suppressed = s == "s" || s == "suppressed" || s == "suppress" || s == "off" || s == "false" || s == "0";
            return suppressed || s == "u" || s == "unsuppressed" || s == "unsuppress" || s == "r" || s == "resolved" || s == "on" || s == "true" || s == "1";
        }

        // Writes one named value
        // ($STATE@, $PRP@, $DESCRIPTION, $CONFIGURATION@, a dimension name or @feature).
        public static string Apply(ModelDoc2 doc, string key, object value, List<string> configs)
        {
            // Invariant culture makes 12.5 become "12.5" on any locale; null becomes "".
            var text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
            var fallback = configs.ToArray();

            if (key.Equals("$DESCRIPTION", StringComparison.OrdinalIgnoreCase))
            {
                // Each name is resolved while looping, so an unknown name throws after earlier
                // configurations were already changed.
                foreach (var name in configs) Get(doc, name).Description = text;
                return "description '" + text + "'";
            }
            if (key.StartsWith("$PRP@", StringComparison.OrdinalIgnoreCase))
            {
                // 5 is the length of "$PRP@".
                var property = key.Substring(5);
                foreach (var name in configs)
                {
                    // When the configuration has no property manager, the document extension's
                    // manager for that configuration name is used. The replace option overwrites
                    // an existing value, and any result other than AddedOrChanged throws with the
                    // enum name.
                    var manager = Get(doc, name).CustomPropertyManager ?? doc.Extension.CustomPropertyManager[name];
                    var added = manager.Add3(property, (int)swCustomInfoType_e.swCustomInfoText, text, (int)swCustomPropertyAddOption_e.swCustomPropertyReplaceValue);
                    if (added != (int)swCustomInfoAddResult_e.swCustomInfoAddResult_AddedOrChanged) throw new ToolException(string.Format("Property '{0}' could not be set in '{1}' ({2}).", property, name, (swCustomInfoAddResult_e)added));
                }
                return "property " + property + " = '" + text + "'";
            }
            // This branch comes before the feature branch, so in an assembly a $STATE@ name that
            // matches a component is treated as a component, even if a feature has the same name.
            if (key.StartsWith("$CONFIGURATION@", StringComparison.OrdinalIgnoreCase)
                || (key.StartsWith("$STATE@", StringComparison.OrdinalIgnoreCase) && doc is AssemblyDoc && ComponentOrNull(doc, key.Substring(7)) != null))
            {
                // The text after the first '@', so "$STATE@Bolt-1" gives "Bolt-1".
                var component = key.Substring(key.IndexOf('@') + 1);
                var configuration = key.StartsWith("$CONFIGURATION@", StringComparison.OrdinalIgnoreCase);
                // A configuration key passes the text as the configuration and no state; a state
                // key passes no configuration and the parsed state, so bad state text throws
                // before anything changes.
                SetComponent(doc, component, configuration ? text : null, configuration ? (bool?)null : StateOf(text, key), configs);
                return component + (configuration ? " uses '" + text + "'" : (StateOf(text, key) ? " suppressed" : " resolved"));
            }
            if (key.StartsWith("$STATE@", StringComparison.OrdinalIgnoreCase))
            {
                var name = key.Substring(7);
                var feature = Tree.Find(doc, name);
                var suppress = StateOf(text, key);
                // The state is applied only in the listed configurations; a false result throws.
                if (!feature.SetSuppression2(suppress ? (int)swFeatureSuppressionAction_e.swSuppressFeature : (int)swFeatureSuppressionAction_e.swUnSuppressFeature, (int)swInConfigurationOpts_e.swSpecifyConfiguration, fallback))
                    throw new ToolException("SOLIDWORKS did not " + (suppress ? "suppress" : "unsuppress") + " '" + feature.Name + "' in " + string.Join(", ", configs) + " (a feature its parent needs, or a parent that is suppressed).");
                return feature.Name + (suppress ? " suppressed" : " unsuppressed");
            }
            // Looks the key up as a full dimension name such as "D1@Sketch1"; anything that is not
            // a Dimension throws and lists the accepted key forms.
            var dimension = doc.Parameter(key) as Dimension ?? throw new ToolException("'" + key + "' is not a dimension, '$STATE@<feature or component>', '$PRP@<property>', '$DESCRIPTION' or '$CONFIGURATION@<component>'. Use get_dimensions for dimension names.");
            double number;
            // Numeric values convert directly. Strings lose "mm", "deg" and "°" and are parsed
            // with invariant culture, so "25 mm" gives 25 while "1,5" fails.
            if (value is double || value is int || value is long || value is float || value is decimal)
                number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
            else if (!double.TryParse(text.Replace("mm", "").Replace("deg", "").Replace("°", "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                throw new ToolException("'" + key + "': '" + text + "' is not a number.");
            // The cast calls the SOLIDWORKS GetType on the interface. Without it, the call binds
            // to Object.GetType. An angular result takes the angle branch.
            var angle = ((IDimension)dimension).GetType() == (int)swDimensionParamType_e.swDimensionParamTypeDoubleAngular;
            // The number goes through U.Rad for angular dimensions and U.M otherwise, and is set
            // only in the listed configurations. Any status other than 0 throws with the enum
            // name.
            var status = dimension.SetSystemValue3(angle ? U.Rad(number) : U.M(number), (int)swSetValueInConfiguration_e.swSetValue_InSpecificConfigurations, fallback);
            if (status != 0) throw new ToolException(string.Format("SOLIDWORKS rejected {0} = {1} ({2}) in {3}. It may be a driven or reference dimension.", key, number, (swSetValueReturnStatus_e)status, string.Join(", ", configs)));
            return string.Format("{0} = {1} {2}", key, number, angle ? "deg" : "mm");
        }

        /// <summary>
        /// Turns state text into a bool and throws with the accepted words when the text is not
        /// recognised.
        /// </summary>
        private static bool StateOf(string text, string key)
        {
            bool suppressed;
            if (!IsState(text, out suppressed)) throw new ToolException("'" + key + "': use S (suppressed) or U (unsuppressed / resolved), not '" + text + "'.");
            return suppressed;
        }

        /// <summary>
        /// A ToolException anywhere inside, such as an unknown configuration, makes the result null
        /// instead of an error; other exceptions propagate.
        /// </summary>
        public static object Read(ModelDoc2 doc, string key, string config)
        {
            try
            {
                var current = Get(doc, config);
                if (key.Equals("$DESCRIPTION", StringComparison.OrdinalIgnoreCase)) return current.Description;
                if (key.StartsWith("$PRP@", StringComparison.OrdinalIgnoreCase))
                {
                    var manager = current.CustomPropertyManager;
                    if (manager == null) return null;
                    manager.Get6(key.Substring(5), false, out string raw, out string resolved, out bool wasResolved, out bool link);
                    // The resolved text is preferred, and the raw text is returned when nothing
                    // was resolved.
                    return string.IsNullOrEmpty(resolved) ? raw : resolved;
                }
                if (key.StartsWith("$CONFIGURATION@", StringComparison.OrdinalIgnoreCase))
                    return current.GetComponentConfigName(key.Substring(15));
                if (key.StartsWith("$STATE@", StringComparison.OrdinalIgnoreCase))
                {
                    var name = key.Substring(7);
                    // Components report S or R, features report S or U, and null is returned when
                    // no state comes back.
                    if (doc is AssemblyDoc && ComponentOrNull(doc, name) != null) return current.GetComponentSuppressionState(name) ? "S" : "R";
                    List<bool> states = Bools(Tree.Find(doc, name).IsSuppressed2((int)swInConfigurationOpts_e.swSpecifyConfiguration, new[] { config }));
                    return states.Count > 0 ? (states[0] ? "S" : "U") : null;
                }
                var dimension = doc.Parameter(key) as Dimension;
                if (dimension == null) return null;
                var values = U.Arr(dimension.GetSystemValue3((int)swInConfigurationOpts_e.swSpecifyConfiguration, new[] { config }));
                // A missing or empty array reads as 0.
                var value = values != null && values.Length > 0 ? values[0] : 0;
                // A zero in a derived configuration is read again from its parent, recursing up
                // the chain of parents.
                if (value == 0 && current.IsDerived())
                {
                    var parent = current.GetParent();
                    if (parent != null) return Read(doc, key, parent.Name);
                }
                if (value == 0)
                {
                    // If the value is still zero, the configuration's value from GetValue3 is
                    // scaled by the dimension's SystemValue/Value ratio. For example, 20 with
                    // Value 10 and SystemValue 0.01 gives 20 × 0.01 / 10 = 0.02.
                    var overridden = U.Arr(dimension.GetValue3((int)swInConfigurationOpts_e.swSpecifyConfiguration, new[] { config }));
                    if (overridden != null && overridden.Length > 0 && overridden[0] != 0 && dimension.Value != 0)
                        value = overridden[0] * dimension.SystemValue / dimension.Value;
                }
                // The result goes through U.Deg for angular dimensions and U.Mm otherwise,
                // matching the units Apply reports.
                return ((IDimension)dimension).GetType() == (int)swDimensionParamType_e.swDimensionParamTypeDoubleAngular ? U.Deg(value) : U.Mm(value);
            }
            catch (ToolException) { return null; }
        }

        /// <summary>
        /// Accepts a bool[] directly or converts an object[] element by element; any other input
        /// gives an empty list.
        /// </summary>
        public static List<bool> Bools(object o)
        {
            var typed = o as bool[];
            return typed != null ? typed.ToList() : (o as object[] ?? new object[0]).Select(x => Convert.ToBoolean(x, CultureInfo.InvariantCulture)).ToList();
        }

        public static Component2 ComponentOrNull(ModelDoc2 doc, string name)
        {
            var assembly = doc as AssemblyDoc;
            if (assembly == null) return null;
            // A name matches a whole Name2 or its last segment after "/", so "Bolt-1" matches
            // "Sub-1/Bolt-1"; the first match wins, and parts give null.
            return Asm.Components(assembly, false).FirstOrDefault(c => string.Equals(c.Name2, name, StringComparison.OrdinalIgnoreCase) || c.Name2.EndsWith("/" + name, StringComparison.OrdinalIgnoreCase));
        }

        // suppress = true suppresses; false resolves; null resolves only a suppressed component.
        // useConfig = null leaves the reference untouched; it is not applied when suppressing.
        public static void SetComponent(ModelDoc2 doc, string compName, string useConfig, bool? suppress, List<string> configs)
        {
            if (!(doc is AssemblyDoc)) throw new ToolException("Component configurations are set in an assembly.");
            // Saved so the finally block can reactivate it after the loop, even when a step
            // throws.
            string original = Active(doc);
            try
            {
                foreach (var name in configs)
                {
                    // The component calls below take no configuration argument, so each target
                    // configuration is activated first; if activation fails, the method throws.
                    if (!string.Equals(Active(doc), name, StringComparison.OrdinalIgnoreCase) && !doc.ShowConfiguration2(name)) throw new ToolException("Could not activate configuration '" + name + "'.");
                    // The component is looked up again in each configuration after activation.
                    var component = ComponentOrNull(doc, compName) ?? throw new ToolException("Component '" + compName + "' not found. Use list_components.");
                    if (suppress == true)
                    {
                        // Only swSuppressionChangeFailed counts as a failure.
                        if (component.SetSuppression2((int)swComponentSuppressionState_e.swComponentSuppressed) == (int)swSuppressionError_e.swSuppressionChangeFailed) throw new ToolException("Could not suppress " + compName + " in '" + name + "'.");
                    }
                    else
                    {
                        // With suppress null, resolving happens only when the component is
                        // currently suppressed.
                        if (suppress == false || component.GetSuppression2() == (int)swComponentSuppressionState_e.swComponentSuppressed)
                        {
                            if (component.SetSuppression2((int)swComponentSuppressionState_e.swComponentResolved) == (int)swSuppressionError_e.swSuppressionChangeFailed) throw new ToolException("Could not resolve " + compName + " in '" + name + "'.");
                            // Looked up again after resolving, and the earlier reference is kept
                            // if the new lookup finds nothing.
                            component = ComponentOrNull(doc, compName) ?? component;
                        }
                        if (useConfig != null)
                        {
                            var path = component.GetPathName();
                            // When App is null or the file lists no configurations, options is
                            // empty and the requested name is applied unchecked; otherwise it must
                            // match ignoring case, and the file's spelling is used.
                            var options = (App?.GetConfigurationNames(path) as object[] ?? new object[0]).Select(Convert.ToString).ToList();
                            var match = options.FirstOrDefault(n => string.Equals(n, useConfig, StringComparison.OrdinalIgnoreCase));
                            if (options.Count > 0 && match == null) throw new ToolException(compName + " has no configuration '" + useConfig + "'. Its configurations: " + string.Join(", ", options) + ".");
                            component.ReferencedConfiguration = match ?? useConfig;
                            // After the rebuild, the reference is read back; a different name
                            // throws, while a null read is accepted.
                            doc.EditRebuild3();
                            var used = ComponentOrNull(doc, compName)?.ReferencedConfiguration;
                            if (used != null && !string.Equals(used, match ?? useConfig, StringComparison.OrdinalIgnoreCase))
                                throw new ToolException(compName + " still uses '" + used + "' in '" + name + "' (SOLIDWORKS did not switch it).");
                        }
                    }
                }
            }
            finally { if (original != null && !string.Equals(Active(doc), original, StringComparison.OrdinalIgnoreCase)) doc.ShowConfiguration2(original); }
        }

        /// <summary>
        /// Collects "dimension@feature" names of dimensions that are not driven, drops duplicates,
        /// and stops once max names are gathered (600 by default).
        /// </summary>
        public static List<string> DimensionNames(ModelDoc2 doc, int max = 600)
        {
            var names = new List<string>();
            var seen = new HashSet<string>();
            foreach (var feature in Tree.All(doc))
                foreach (DisplayDimension display in Tree.DisplayDims(feature))
                {
                    var dimension = display.GetDimension2(0);
                    if (dimension == null || dimension.DrivenState == (int)swDimensionDrivenState_e.swDimensionDriven) continue;
                    var full = dimension.Name + "@" + feature.Name;
                    if (seen.Add(full)) names.Add(full);
                    if (names.Count >= max) return names;
                }
            return names;
        }

        /// <summary>
        /// Text for callers to report when HasDesignTable is true.
        /// </summary>
        public static readonly string DesignTableWarning = "This document has a SOLIDWORKS design table: values it drives are written back from the table when it updates. Change those in the table (or delete the table) instead.";

        /// <summary>
        /// Returns {columns: keys, rows: [{name, values}]}, and a key that cannot be read gives
        /// null in its cell.
        /// </summary>
        public static Dictionary<string, object> Table(ModelDoc2 doc, List<string> keys, List<string> configs)
        {
            var rows = new List<object>();
            foreach (var config in configs)
            {
                var values = new Dictionary<string, object>();
                foreach (var key in keys) values[key] = Read(doc, key, config);
                rows.Add(new Dictionary<string, object> { ["name"] = config, ["values"] = values });
            }
            return new Dictionary<string, object> { ["columns"] = keys, ["rows"] = rows };
        }

        // Which dimensions, feature states and component settings have more than one value in the set of configurations.
        public static List<string> DifferingKeys(ModelDoc2 doc, List<string> configs)
        {
            var differs = new List<string>();
            // Fewer than two configurations cannot differ, so the result is empty.
            if (configs.Count < 2) return differs;
            foreach (var key in DimensionNames(doc, 600))
            {
                // Values are compared as invariant strings; Convert.ToString turns null into "",
                // so null and "" count as equal.
                var values = configs.Select(c => Read(doc, key, c)).Select(v => Convert.ToString(v, CultureInfo.InvariantCulture)).Distinct();
                if (values.Count() > 1) differs.Add(key);
            }
            foreach (var feature in Tree.All(doc))
            {
                var type = feature.GetTypeName2();
                // System types, reference planes, origin profiles, mate groups and references are
                // skipped, and so is any feature whose suppression query throws.
                if (Tree.SystemTypes.Contains(type) || type == "RefPlane" || type == "OriginProfileFeature" || type == "MateGroup" || type == "Reference") continue;
                List<bool> states;
                try { states = Configs.Bools(feature.IsSuppressed2((int)swInConfigurationOpts_e.swSpecifyConfiguration, configs.ToArray())); }
                catch { continue; }
                if (states.Distinct().Count() > 1) differs.Add("$STATE@" + feature.Name);
            }
            // Each component is checked for both its referenced configuration and its suppression
            // state across the configurations.
            if (doc is AssemblyDoc assembly)
                foreach (var component in Asm.Components(assembly, true))
                {
                    var name = component.Name2;
                    if (configs.Select(c => Convert.ToString(Read(doc, "$CONFIGURATION@" + name, c))).Distinct().Count() > 1) differs.Add("$CONFIGURATION@" + name);
                    if (configs.Select(c => Convert.ToString(Read(doc, "$STATE@" + name, c))).Distinct().Count() > 1) differs.Add("$STATE@" + name);
                }
            return differs;
        }
    }
}
