/*
 * Holds a fixed catalogue of drawing-convention parameters and the list of process family
 * identifiers they can be scoped by. Each parameter is a Param record with a dotted Id, a
 * one-sentence description and a Scoped flag; Group derives a grouping key from the Id's text.
 * Find looks a parameter up by exact Id over the All array, so the array's order and contents are
 * the whole lookup table. Both arrays are static readonly: the fields cannot be reassigned, but
 * their elements can still be replaced at run time.
 */
namespace SwAssistant.Host.Engineering;

/// <summary>
/// The parameter list the drawing-convention profiler fills in. A parameter is an OBSERVABLE FACT
/// about how a sheet does something ("title block is bottom-right", "holes are dimensioned
/// 4X Ø6.6 THRU ALL"). One sentence per row.
/// </summary>
public static class ConventionParameters
{
  /// <summary>Process families the process plugins cover; the profiler scopes per identified process.</summary>
  public static readonly string[] Processes =
  [
    "machined_cnc", "turned", "die_cast", "sand_cast", "investment_cast", "injection_molded",
    "compression_molded", "sheet_metal", "stamped", "extruded", "forged", "welded",
    "fsw_friction_stir", "additive_3d_print", "pcb", "label_print", "assembly",
    "cable_harness", "surface_treatment", "other"
  ];

  /// <summary>
  /// Scoped defaults to false, so only entries written with Scoped: true in All carry the flag.
  /// Group takes the text before the first dot, or the whole Id when there is none:
  /// "title_block.field.title" gives "title_block", and an Id of "other" gives "other". Because
  /// Group is computed on each read from Id, renaming an Id's prefix silently moves it to another
  /// group. Being a record, two Params with the same Id, Description and Scoped compare equal.
  /// </summary>
  public sealed record Param(string Id, string Description, bool Scoped = false)
  {
    /// <summary>Grouping for the templates: "title_block", "marks", "process", ... first dotted prefix.</summary>
    public string Group => Id.Contains('.') ? Id[..Id.IndexOf('.')] : Id;
  }

  /// <summary>
  /// Scans All front to back with an exact, case-sensitive string comparison and returns the first
  /// match, or null when no entry has that Id. For example, "Numbering.title_case" or a trailing
  /// space returns null. If two entries ever shared an Id, only the earlier one could be found.
  /// Each call walks the array, so the cost grows with the number of parameters.
  /// </summary>
  public static Param? Find(string id) => All.FirstOrDefault(p => p.Id == id);

  /// <summary>
  /// Entries are grouped by Id prefix and the dashed header comments only mirror that grouping; the
  /// code reads the group from the Id itself, not from these headers. Ids must stay unique for Find
  /// to reach every entry, and similar-looking pairs such as "title_block.date_format" and
  /// "revision.date_format", or "sheet.language" and "marks.language", are distinct parameters.
  /// Descriptions hold examples in parentheses as plain text; nothing here parses them. The Scoped
  /// flag is set per entry, so it must be added explicitly to any new parameter that needs it.
  /// </summary>
  public static readonly Param[] All =
  [
    // ---- numbering ----
    new("numbering.drawing_number_pattern", "Drawing number pattern (e.g. 2 letters + 7 digits)"),
    new("numbering.part_number_pattern", "Part number pattern"),
    new("numbering.prefix_meaning", "Meaning of number prefixes (ME=part, AS=assembly...)"),
    new("numbering.part_equals_drawing_number", "Part number identical to drawing number (yes/no)"),
    new("numbering.revision_in_number", "Revision embedded in the number (e.g. [01])"),
    new("numbering.file_name_pattern", "File name pattern (number, revision, title)"),
    new("numbering.title_case", "Title capitalisation (UPPER / Title Case)"),
    new("numbering.title_structure", "Title structure (product - part name, noun first...)"),
    new("numbering.project_code", "Project/product code in the number or title"),
    new("numbering.sheet_numbering", "Sheet numbering format (SHEET 1 OF 3)"),
    // ---- title block ----
    new("title_block.position", "Title block position"),
    new("title_block.layout", "Title block layout/zones"),
    new("title_block.company_name", "Company name as printed"),
    new("title_block.logo", "Logo present"),
    new("title_block.field.drawing_number", "Drawing number field label/format"),
    new("title_block.field.title", "Title field"),
    new("title_block.field.revision", "Revision field"),
    new("title_block.field.material", "Material field"),
    new("title_block.field.finish", "Finish/treatment field"),
    new("title_block.field.weight", "Weight/mass field and unit"),
    new("title_block.field.scale", "Scale field"),
    new("title_block.field.sheet_size", "Sheet size field"),
    new("title_block.field.projection", "Projection field/symbol in the title block"),
    new("title_block.field.units", "Units field"),
    new("title_block.field.general_tolerance", "General tolerance field in the title block"),
    new("title_block.field.drawn_by", "Drawn by field format (name/initials)"),
    new("title_block.field.checked_by", "Checked by field"),
    new("title_block.field.approved_by", "Approved by field"),
    new("title_block.field.date", "Date field format"),
    new("title_block.field.project", "Project/product field"),
    new("title_block.field.customer", "Customer field"),
    new("title_block.field.surface_treatment", "Surface treatment field"),
    new("title_block.field.color", "Colour field"),
    new("title_block.field.supplier", "Supplier/vendor field"),
    new("title_block.field.classification", "Confidentiality/classification field"),
    new("title_block.field.cad_reference", "CAD file / model reference field"),
    new("title_block.field.do_not_scale", "'Do not scale drawing' text"),
    new("title_block.field.other", "Other title block fields (label list)"),
    new("title_block.date_format", "Date format (DD/MM/YYYY, YYYY-MM-DD...)"),
    new("title_block.name_format", "Name format in approvals (full name, initials)"),
    // ---- revision ----
    new("revision.scheme", "Revision scheme (A,B,C / 01,02 / A1...)"),
    new("revision.first_release", "First released revision label"),
    new("revision.prerelease", "How prototype/pre-release revisions are marked"),
    new("revision.table_position", "Revision table position"),
    new("revision.table_columns", "Revision table columns in order"),
    new("revision.history_kept", "All revisions listed or only the latest"),
    new("revision.change_description_style", "Change description wording style"),
    new("revision.markers", "Change markers on the sheet (triangle, cloud...)"),
    new("revision.approval_in_table", "Approver/date in the revision table"),
    new("revision.eco_reference", "ECO/ECN number referenced"),
    new("revision.date_format", "Revision date format"),
    new("revision.zone_column", "Zone column used"),
    // ---- sheet ----
    new("sheet.size", "Sheet size", Scoped: true),
    new("sheet.orientation", "Orientation"),
    new("sheet.border_zones", "Zoned border (rows/columns)"),
    new("sheet.count_typical", "Typical number of sheets", Scoped: true),
    new("sheet.first_sheet_content", "What sheet 1 carries (iso, notes, BOM...)"),
    new("sheet.later_sheets_content", "What sheets 2+ carry"),
    new("sheet.scale_part", "Main view scale for parts", Scoped: true),
    new("sheet.scale_assembly", "Main view scale for assemblies"),
    new("sheet.scale_detail", "Detail/section view scales"),
    new("sheet.format_name", "Sheet format / template identity"),
    new("sheet.language", "Drawing language"),
    new("sheet.font", "Lettering font/style"),
    // ---- standards ----
    new("standards.drafting", "Drafting standard (ISO, ASME...)"),
    new("standards.gps", "GPS/GD&T standard cited (ISO 1101, ASME Y14.5...)"),
    new("standards.projection", "Projection method (first/third angle)"),
    new("standards.projection_symbol_position", "Where the projection symbol is shown"),
    new("standards.cited_external", "External standards cited (MIL, ASTM, DIN, VW...)", Scoped: true),
    new("standards.welding", "Welding standard/symbols", Scoped: true),
    new("standards.threads", "Thread standard (ISO metric, UNC...)"),
    new("standards.surface_texture", "Surface texture standard (ISO 1302/21920...)"),
    new("standards.casting_tolerance", "Casting tolerance standard (ISO 8062-3 DCTG/GCTG)", Scoped: true),
    new("standards.molding_tolerance", "Molding tolerance standard (DIN 16742, ISO 20457...)", Scoped: true),
    // ---- units ----
    new("units.length", "Length unit"),
    new("units.stated", "Units stated in a note (e.g. 'Dimensions in millimeters')"),
    new("units.decimals_default", "Typical decimal places", Scoped: true),
    new("units.decimals_toleranced", "Decimal places on toleranced dimensions", Scoped: true),
    new("units.trailing_zeros", "Trailing zeros shown (42.00) or removed"),
    new("units.leading_zero", "Leading zero (0.5 vs .5)"),
    new("units.angle_format", "Angle format (45°, 45°00')"),
    new("units.dual", "Dual dimensioning"),
    // ---- tolerance ----
    new("tolerance.general_linear", "General tolerance for linear dimensions", Scoped: true),
    new("tolerance.general_angular", "General tolerance for angles", Scoped: true),
    new("tolerance.general_geometric", "General geometric tolerance class (ISO 2768-2 H/K/L...)", Scoped: true),
    new("tolerance.general_note_wording", "General tolerance note wording (verbatim)", Scoped: true),
    new("tolerance.class_row_format", "How the tolerance class row is printed (e.g. 'Tolerance class: f m c v')"),
    new("tolerance.casting_grade", "Casting tolerance grade (DCTG5...)", Scoped: true),
    new("tolerance.molding_grade", "Molding tolerance grade", Scoped: true),
    new("tolerance.symmetric_format", "Symmetric tolerance format (3.6 ±0.1)"),
    new("tolerance.limit_format", "Deviation/limit format (+0.15/0, stacked)"),
    new("tolerance.zero_deviation", "How a zero deviation is written (0 / 0.00)"),
    new("tolerance.fits", "ISO fits used (H7, g6...)"),
    new("tolerance.all_around_suffix", "'ALL AROUND' / 'TYP' / 'THK' suffix habits"),
    // ---- dimensioning ----
    new("dimensioning.missing_dims_rule", "Rule for undimensioned geometry ('per 3D model')"),
    new("dimensioning.critical_only", "Only critical features dimensioned"),
    new("dimensioning.reference_dims", "Reference dimension style ((375.6))"),
    new("dimensioning.boxed_dims", "Boxed (basic) dimensions use"),
    new("dimensioning.ordinate", "Ordinate dimensioning use", Scoped: true),
    new("dimensioning.baseline_vs_chain", "Baseline vs chain dimensioning"),
    new("dimensioning.hole_callout_format", "Hole callout format (4X Ø6.6 THRU ALL)"),
    new("dimensioning.pattern_count_format", "Pattern count format (4X / 4 x / 4 PLCS)"),
    new("dimensioning.thread_callout_format", "Thread callout format (M3x0.5 - 6H)"),
    new("dimensioning.thread_depth_format", "Thread/hole depth format (↧, DEEP)"),
    new("dimensioning.countersink_format", "Countersink/counterbore callout format"),
    new("dimensioning.chamfer_format", "Chamfer callout format (0.5X45°)"),
    new("dimensioning.radius_format", "Radius callout format (R3.0 TYP)"),
    new("dimensioning.diameter_symbol", "Diameter symbol usage"),
    new("dimensioning.thickness_format", "Thickness callout ((3.00) THK)"),
    new("dimensioning.text_orientation", "Dimension text orientation (aligned/unidirectional)"),
    new("dimensioning.arrow_style", "Arrow/terminator style"),
    new("dimensioning.hole_table", "Hole table use (TAG | X | Y | SIZE)"),
    new("dimensioning.critical_characteristics", "Critical/significant characteristic marks ([CC]/[SC])"),
    new("dimensioning.inspection_marks", "Inspection balloons/marks"),
    new("dimensioning.fit_callouts", "Fit/mating callouts naming the mating drawing"),
    new("dimensioning.draft_angle_callout", "Draft angle callouts", Scoped: true),
    new("dimensioning.parting_line", "Parting line shown", Scoped: true),
    new("dimensioning.flat_pattern", "Flat pattern / bend notes", Scoped: true),
    // ---- GD&T ----
    new("gdt.used", "GD&T used at all", Scoped: true),
    new("gdt.datum_letters", "Datum letter sequence (A, B, C...)"),
    new("gdt.datum_symbol_style", "Datum symbol style (triangle/flag)"),
    new("gdt.datum_definition_table", "Datum definition table in plain language"),
    new("gdt.datum_targets", "Datum targets used", Scoped: true),
    new("gdt.position_typical", "Typical position tolerance on hole patterns", Scoped: true),
    new("gdt.position_datums", "Datums referenced by position frames"),
    new("gdt.flatness_typical", "Typical flatness value", Scoped: true),
    new("gdt.parallelism_typical", "Typical parallelism value", Scoped: true),
    new("gdt.perpendicularity_typical", "Typical perpendicularity value", Scoped: true),
    new("gdt.profile_typical", "Typical surface profile use/value", Scoped: true),
    new("gdt.runout", "Runout use", Scoped: true),
    new("gdt.material_modifiers", "MMC/LMC modifiers used"),
    new("gdt.zone_diameter_symbol", "Ø on position zones"),
    new("gdt.composite_frames", "Composite frames"),
    new("gdt.cad_datum_note", "Note that datums carry to the next assembly"),
    new("gdt.cmm_note", "CMM/inspection note"),
    new("gdt.basic_dimension_style", "Basic dimension style"),
    // ---- surface ----
    new("surface.general_roughness", "General roughness requirement", Scoped: true),
    new("surface.roughness_format", "Roughness value format (N6, Ra 1.6, Rz25)", Scoped: true),
    new("surface.symbol_style", "Surface texture symbol style"),
    new("surface.local_callouts", "Local roughness callouts", Scoped: true),
    new("surface.machining_highlight", "Machined surfaces highlighted (colour/shading, 'SECONDARY MACHINING')", Scoped: true),
    new("surface.cosmetic_classes", "Cosmetic surface classes (A/B/C sides)", Scoped: true),
    new("surface.texture_finish", "Texture/finish spec (VDI, SPI, MT)", Scoped: true),
    new("surface.edge_break", "Edge break rule", Scoped: true),
    // ---- material & finish ----
    new("material.callout_location", "Where material is called out (title block/note)"),
    new("material.format", "Material callout format (EN AW-6061-T6, ADC12...)", Scoped: true),
    new("material.standard_cited", "Material standard cited", Scoped: true),
    new("finish.coating", "Coating/plating callout", Scoped: true),
    new("finish.coating_standard", "Coating standard (MIL-DTL-5541F...)", Scoped: true),
    new("finish.color", "Colour callout (RAL...)", Scoped: true),
    new("finish.heat_treatment", "Heat treatment callout", Scoped: true),
    new("finish.masking", "Masking areas callout", Scoped: true),
    new("finish.cleanliness", "Cleanliness/contamination note", Scoped: true),
    new("finish.marking", "Part marking (laser, stamp, label) callout", Scoped: true),
    // ---- notes ----
    new("notes.location", "Where general notes sit"),
    new("notes.heading", "Notes heading (NOTES:)"),
    new("notes.numbering", "Note numbering style (1., 1-)"),
    new("notes.case", "Notes case (UPPER / sentence)"),
    new("notes.standard_block", "Standard note block wording (verbatim template)", Scoped: true),
    new("notes.process_block", "Process-specific note block (verbatim)", Scoped: true),
    new("notes.deburr", "Deburr / sharp edges note", Scoped: true),
    new("notes.rohs", "RoHS/REACH/compliance note"),
    new("notes.inspection", "Inspection / first article note"),
    new("notes.packaging", "Packaging note"),
    new("notes.flag_notes", "Flag notes (numbered triangles)"),
    new("notes.references", "References to other documents/drawings"),
    // ---- views & layout ----
    new("views.iso_on_sheet1", "Isometric/shaded view on sheet 1"),
    new("views.shaded", "Shaded views used"),
    new("views.main_view_choice", "Which view is the main view"),
    new("views.section_label_format", "Section label format (SECTION A-A / SCALE 2 : 1)"),
    new("views.detail_label_format", "Detail label format (DETAIL B / SCALE 4:1)"),
    new("views.label_letters_skipped", "Letters skipped (I, O, Q...)"),
    new("views.letters_continue_across_sheets", "Section letters continue across sheets"),
    new("views.hidden_lines", "Hidden lines shown"),
    new("views.centerlines", "Centre marks/lines habit"),
    new("views.broken_views", "Broken views used"),
    new("views.auxiliary_views", "Auxiliary views used"),
    new("views.exploded_views", "Exploded views (assemblies)"),
    new("views.process_zone_callouts", "Named process zones with leaders (DISPENSING AREA...)", Scoped: true),
    new("views.view_scale_labels", "Scale shown under every view"),
    // ---- assembly ----
    new("assembly.bom_position", "BOM position"),
    new("assembly.bom_columns", "BOM columns in order"),
    new("assembly.bom_sort", "BOM item order"),
    new("assembly.balloon_style", "Balloon style (circle, split, qty)"),
    new("assembly.balloon_quantity", "Quantity in balloons"),
    new("assembly.fastener_torque", "Fastener torque callouts"),
    new("assembly.adhesive_callouts", "Adhesive/threadlocker callouts"),
    new("assembly.process_steps", "Assembly process steps/notes on the drawing"),
    new("assembly.mass_column", "Mass column in BOM"),
    new("assembly.sub_assembly_marking", "Sub-assembly identification"),
    new("assembly.interface_dims", "Interface/installation dimensions on assemblies"),
    new("assembly.local_tolerances", "Local tolerances instead of a general block"),
    // ---- marks ----
    new("marks.proprietary_notice", "Proprietary/confidentiality notice wording"),
    new("marks.export_control", "Export control marking"),
    new("marks.company_logo", "Company logo"),
    new("marks.template_typos", "Recurring template spelling as printed"),
    new("marks.language", "Language(s) on the drawing"),
    new("marks.stamps", "Stamps (released, preliminary, obsolete)"),
    new("marks.qr_codes", "QR/DataMatrix codes"),
    new("marks.cad_generated_note", "CAD-generated / do-not-edit note"),
    // ---- process evidence ----
    new("process.evidence_casting", "Evidence of casting (ISO 8062, draft, parting line, gate marks)", Scoped: true),
    new("process.evidence_molding", "Evidence of molding (draft, ejector marks, gate, material grade)", Scoped: true),
    new("process.evidence_machining", "Evidence of machining (ISO 2768, roughness N6, secondary machining)", Scoped: true),
    new("process.evidence_sheet_metal", "Evidence of sheet metal (bends, K-factor, flat pattern)", Scoped: true),
    new("process.secondary_operations", "Secondary operations after a primary process (machining after casting...)", Scoped: true),
    new("process.stock_allowance", "Machining stock allowance on castings/moldings", Scoped: true),
    new("process.separate_drawings_per_state", "Separate drawings/sheets for raw (cast/molded) and machined states", Scoped: true),
  ];
}
