using System.Collections.Generic;
using System.IO.Compression;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>
    /// pcb_inspect - READ an IDF ECAD board without changing anything: what the
    /// board is (size, thickness, holes, keepouts, per-side components), the
    /// translation issues that will break or falsify the SOLIDWORKS model, and
    /// the questions to ask the engineer before building.
    ///
    /// The planner may call it - it changes nothing.
    /// </summary>
    internal sealed class PcbInspectTool : SwTool
    {
        public override string Name { get { return "pcb_inspect"; } }

        public override string Description
        {
            get
            {
                return "Read an IDF ECAD board (.emn board file + .emp library; also .bdf/.brd + .ldf/.lib in IDF 3.0 form) without changing anything: board size, THICKNESS IN THE FILE, holes, keepouts, components per side, packages, and the translation issues that break or falsify the SOLIDWORKS model (non-standard thickness = the ECAD stack-up sum, components without a library entry, duplicate designators, zero heights, open outlines, file-name characters ...) with how pcb_build fixes each. Returns the questions to ask the engineer BEFORE pcb_build - always the board thickness. Read-only; the planner may call it.";
            }
        }
        /// <summary>
        /// Read risk is what lets the planner call this tool without asking first; it must stay
        /// true, so Execute writes nothing.
        /// </summary>
        public override ToolRisk Risk { get { return ToolRisk.Read; } }

        public override Dictionary<string, object> Schema
        {
            get
            {
                // Only board_file is required; library_file may be left out.
                return S.Obj(new[] { "board_file" },
                    new (string, object)[]
                    {
                        ("board_file",
                            (object)S.Str("The .emn (board) file, full path.")),
                        ("library_file",
                            (object)S.Str("The .emp (library) file (default: the one beside the board with the same name)."))
                    });
            }
        }

        public override ToolResult Execute(ToolContext ctx, Args a)
        {
            // Loads through the same method pcb_build uses, so the board reported here is the
            // board pcb_build will read.
            var board = PcbBuildTool.Load(a);
            var result = board.Summary();
            // The indexer replaces any "questions" key already in the summary, so the build tool's
            // question list always wins.
            result["questions"] = PcbBuildTool.Questions(board);
            result["next"] = "Ask the engineer these questions (plan ask_user, or let pcb_build ask in SOLIDWORKS), then pcb_build with the answers.";
            return ToolResult.Data(result);
        }
    }
}
