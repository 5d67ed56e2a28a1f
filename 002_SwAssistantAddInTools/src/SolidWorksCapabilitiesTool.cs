/*
 * Reports the installed SOLIDWORKS release and the API members it adds beyond a 2022 baseline, as
 * a read-only tool. Execute takes a snapshot from SwCapabilities, filters its member names by an
 * optional query and counts members per interface. It then returns one dictionary holding the
 * version, counts, the capped member list and usage guidance.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>The installed SOLIDWORKS release's version and the API it adds beyond 2022.</summary>
    internal sealed class SolidWorksCapabilitiesTool : ReadTool
    {
        public override string Name { get { return "get_solidworks_capabilities"; } }
        public override string Description
        {
            get
            {
                return "The installed SOLIDWORKS release (year, service pack) and the API it adds beyond 2022 "
                    + "(new methods, properties and enum values, e.g. newer feature, drawing, MBD or DimXpert calls). "
                    + "Use them in run_csharp_script - scripts compile against the installed API - when the "
                    + "dedicated tools cannot do something. query filters by name (e.g. 'Drawing', 'DimXpert', "
                    + "'Hole', 'Sketch').";
            }
        }

        public override Dictionary<string, object> Schema
        {
            get
            {
                return S.Obj(S.None,
                    new ValueTuple<string, object>("query", S.Str("Only members whose Interface.Member name contains this text.")),
                    new ValueTuple<string, object>("limit", S.Int("Maximum members listed (default 150).")));
            }
        }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            SwCapabilities.Info info = SwCapabilities.Get(ctx.App);
            string query = a.Str("query", null);
            // A null query keeps every member. Otherwise this is an ordinal, case-insensitive
            // substring match on the whole Interface.Member text, so 'hole' also matches 'Hole'.
            var members = info.NewMembers.Where(m => query == null || m.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            // The interface key is the text before the first dot, and a name with no dot groups
            // under itself. Counts come from all new members, not the filtered ones, and only the
            // 25 largest groups are kept. For example, A.x, A.y and B.z give A:2, B:1.
            var byInterface = info.NewMembers.GroupBy(m => m.Split('.')[0]).OrderByDescending(g => g.Count())
                .Take(25).ToDictionary(g => g.Key, g => (object)g.Count());
            // "matching" counts every filtered member, while "members" is cut to limit (default
            // 150), so matching can exceed the list length. A Year of zero or below is reported as
            // "unknown".
            return ToolResult.Data(new Dictionary<string, object>
            {
                { "solidworks", info.Year > 0 ? string.Format("SOLIDWORKS {0} SP{1}", info.Year, info.ServicePack) : "unknown" },
                { "revision", info.Revision },
                { "baseline", "SOLIDWORKS 2022 API (SydaVik's tools)" },
                { "new_api_members", info.NewMembers.Count },
                { "by_interface", byInterface },
                { "members", members.Take(a.Int("limit", 150)).ToList() },
                { "matching", members.Count },
                { "interop_folder", info.InteropFolder },
                { "error", info.Error },
                { "how_to_use",
                    info.NewMembers.Count == 0
                        ? "This is the 2022 API level: use SydaVik's tools (and 2022 API calls in scripts)."
                        : "These members exist in the installed release only. Call them from run_csharp_script (compiled against the installed interop); check return values - some need a document state or license." }
            });
        }
    }
}
