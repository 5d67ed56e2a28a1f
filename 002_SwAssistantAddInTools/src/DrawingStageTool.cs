/*
 * Declares the descriptive half of the drawing_stage tool: its name, that it does not record undo,
 * the fixed set of stage names, the text shown to the caller and the JSON schema of its arguments.
 * The Stages array serves both as a public list and as the allowed values of the "stage" argument,
 * so the two cannot drift apart.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using static SwAssistant.AddIn.Tools.S;

namespace SwAssistant.AddIn.Tools
{
    /// <summary>
    /// Один этап staged-сборки чертежа на уже открытом чертеже. Спецификация
    /// расширяется полями: "stage" — имя этапа, "dimxpert": есть ли у детали
    /// схема размеров DimXpert, "check_only": только гейт, без работы.
    /// Сохранение — в открытый чертеж, потом копия в checkpoint_path.
    /// Гейт этапа — свой; его результат возвращается.
    /// </summary>
    internal sealed partial class DrawingStageTool : SwTool
    {
        private const string ProposedProperty = "MC_PROPOSED_SIZES";

        public override string Name { get { return "drawing_stage"; } }
        public override bool RecordsUndo { get { return false; } }

        /// <summary>
        /// The order here is the order the values appear in the schema's "stage" enum. Adding or
        /// renaming an entry changes which stage names the schema accepts. "views" is absent
        /// because the description assigns it to drawing_build.
        /// </summary>
        public static readonly string[] Stages = new[] {
            "datums", "overall", "features", "sections", "gdt", "tables", "layout", "notes" };

        public override string Description
        {
            get
            {
                // The text is plain concatenation, so each fragment needs its trailing space
                // before the next piece.
                return "One stage of a staged drawing on the active drawing (after drawing_build "
                    + "with stage = views): places this stage's share of the drawing spec without "
                    + "AI - datums, overall, features (sizes, holes, positions in the plain views), "
                    + "sections (what each section and detail shows), gdt (frames and tolerances), "
                    + "tables (hole tables), notes (roughness, general notes, title block, DRAFT "
                    + "marking), layout (arrangement, spacing) - saves, keeps a checkpoint copy "
                    + "and returns the stage's gate (its own check). check_only: only the gate.";
            }
        }

        public override Dictionary<string, object> Schema
        {
            get
            {
                // "spec" and "extents_mm" are written as raw dictionaries rather than through the
                // helpers because both are open objects. "spec" allows any extra properties.
                // "extents_mm" allows any key whose value is a number, e.g. {"X": 120, "Y": 40,
                // "Z": 15}.
                return Obj(new[] { "stage" },
                    ("stage", Str("The stage.",
                        Stages)),
                    ("spec", new Dictionary<string, object>
                    {
                        { "type", "object" }, { "additionalProperties", true },
                        { "description", "The plan's drawing_spec (dimension_plan, tolerances, "
                            + "notes, properties, status, open_items, sheets)." }
                    }),
                    ("dimxpert", Bool("The part has a DimXpert scheme (drawing_build made one): "
                        + "its datums, sizes and frames come in their stages.")),
                    ("check_only", Bool("Only run the gate (after the stage agent's work).")),
                    ("checkpoint_path", Str("Where to keep a copy of the drawing after this "
                        + "stage (.SLDDRW).")),
                    ("extents_mm", new Dictionary<string, object>
                    {
                        { "type", "object" },
                        { "additionalProperties", new Dictionary<string, object> { { "type", "number" } } },
                        { "description", "The part's measured envelope per axis {X, Y, Z} (mm): "
                            + "the overall stage's gate wants a dimension reading each." }
                    }));
            }
        }
    }
}
