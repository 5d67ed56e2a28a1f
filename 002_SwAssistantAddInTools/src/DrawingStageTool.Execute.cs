/*
 * Runs one named stage of drawing a part from a plan ("spec") on the active SOLIDWORKS drawing,
 * then checks the drawing against that stage's gate and returns a report. A local `call` helper
 * runs other registered tools and sorts each outcome into steps, problems, placed or not-placed
 * items. Before the stage work, the code may rename sheet one and fill missing datum origins into
 * the plan items. Those plan items, the report lists and the drawing are then held in one StageRun
 * that the stage methods share. A switch does the stage's work unless `check_only` is set, and a
 * check-only pass instead runs the post-agent repairs. Last, the drawing is saved, optionally
 * copied to a checkpoint, and gated; the gate passes only when both failures and problems are
 * empty.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using SolidWorks.Interop;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
namespace SwAssistant.AddIn.Tools
{
	
	internal sealed partial class DrawingStageTool : SwTool
	{
		
		/// <summary>
		/// Reads `stage`, `spec`, `check_only`, `dimxpert`, `extents_mm` and `checkpoint_path` from
		/// the arguments. Within this method, only an unknown stage is thrown; each error the
		/// method catches becomes a problem or a gate failure in the returned data.
		/// </summary>
		public override ToolResult Execute(ToolContext ctx, Args a)
		{
			DrawingDoc drw = Dwg.Active(ctx);
			// The same document seen as a ModelDoc2, used below for selection, custom properties
			// and saving.
			ModelDoc2 doc = (ModelDoc2)drw;
			string stage = a.ReqStr("stage");
			// "views" is accepted alongside the Stages set; any other name stops here, before the
			// drawing is changed.
			if (!Stages.Contains(stage) && stage != "views")
			{
				throw new ToolException("Unknown stage: " + stage);
			}
			// A missing spec becomes an empty Args, so the many spec lookups below never run on
			// null.
			Args spec = a.Obj("spec") ?? new Args(null);
			// These four lists are captured by `call` and by StageRun. `steps` records what was
			// done, `problems` records errors that fail the gate, and `placed`/`notPlaced` record
			// per-tool outcomes.
			List<string> steps = new List<string>();
			List<string> problems = new List<string>();
			List<object> placed = new List<object>();
			List<object> notPlaced = new List<object>();
			// Indexes every catalogued tool by name so `call` can find it; ToDictionary throws if
			// two tools share a name.
			Dictionary<string, SwTool> tools = ToolCatalog.All().ToDictionary((SwTool t) => t.Name);
			StepClock clock = new StepClock("drawing_stage " + stage);
			// Runs the named tool with `obj` as its arguments. It returns the tool's result
			// dictionary (or an empty one) on success and null on every other outcome. The checks
			// run in a fixed order: a queued dialog, then data that is not a string-keyed
			// dictionary, then an error result, and only then a placed item.
			Func<string, Dictionary<string, object>, string, Dictionary<string, object>> call = delegate(string name, Dictionary<string, object> obj, string what)
			{
				SwTool tool;
				if (tools.TryGetValue(name, out tool))
				{
					try
					{
						ToolResult toolResult = tool.Execute(ctx, new Args(obj));
						object data = DataOf(toolResult);
						Dictionary<string, object> dictionary = data as Dictionary<string, object>;
						string requestId = null;
						// A `request_id` in the data means the tool queued a dialog rather than
						// acting, so it is logged as a step and counts as neither placed nor
						// failed.
						if (dictionary != null && dictionary.TryGetValue("request_id", out object value))
						{
							requestId = value as string;
						}
						if (requestId != null)
						{
							steps.Add($"{name} queued (request {requestId}) - dialog without a handler");
							return null;
						}
						// Data of another shape is tagged with the tool name and purpose when it
						// is an IDictionary (a failed cast is ignored), then kept in `notPlaced`.
						// Each such entry later becomes a `not_placed` gate failure.
						if (dictionary == null && data != null)
						{
							try
							{
								((IDictionary)data)["tool"] = name;
								((IDictionary)data)["for"] = what;
							}
							catch
							{
							}
							notPlaced.Add(data);
							return null;
						}
						if (toolResult.IsError)
						{
							// An error result is recorded with the purpose `what`, so the report
							// says which step the failing tool served.
							problems.Add($"{name} (for {what}): error - {TextOf(toolResult)}");
							return null;
						}
						// `on` takes the first of the `scheme`, `sheet`, `entity` and `name`
						// arguments that is present, to say what the tool acted on.
						placed.Add(new
						{
							step = what,
							tool = name,
							on = U.Str(obj, "scheme") ?? U.Str(obj, "sheet") ?? U.Str(obj, "entity") ?? U.Str(obj, "name"),
							result = data
						});
						try
						{
							// Leaves no selected items behind, so the next tool call starts from
							// an empty selection; a failure here is ignored.
							if (doc.SelectedFeatureCount > 0)
							{
								doc.ClearSelection2(true);
							}
						}
						catch
						{
						}
						// A success with no dictionary data still returns a non-null empty
						// dictionary, so callers can tell success (non-null) from any failure
						// (null).
						return dictionary ?? new Dictionary<string, object>();
					}
					catch (Exception ex)
					{
						// An exception thrown by the tool is reported as a problem instead of
						// ending the stage.
						problems.Add($"{name} (for {what}): {ex.Message}");
						return null;
					}
				}
				// A name missing from the catalogue is a problem, not an exception.
				problems.Add(name + ": not registered");
				return null;
			};
			try
			{
				// When no view on the current sheet references a model, the first sheet whose name
				// does not end in NOTES is activated. Any failure here is ignored.
				if (!Dwg.Views(drw).Any((View v) => v.ReferencedDocument != null))
				{
					string secondSheet = ((drw.GetSheetNames() as string[]) ?? new string[0]).FirstOrDefault((string n) => !n.EndsWith("NOTES", StringComparison.OrdinalIgnoreCase));
					if (secondSheet != null)
					{
						drw.ActivateSheet(secondSheet);
					}
				}
			}
			catch
			{
			}
			// `model` may be null; the later requirement recording runs only when it is not.
			ModelDoc2 model = Definition.ModelOf(drw);
			ToolContext runCtx = DrawingBuildTool.Pinned(ctx, doc);
			try
			{
				// Collects every sheet name the plan uses (from `dimension_plan` items and
				// `sheets` entries), trimmed and de-duplicated without regard to case.
				List<string> names = ((drw.GetSheetNames() as string[]) ?? new string[0]).ToList();
				List<string> wanted = (from n in spec.Objects("dimension_plan").Select((Args i) => i.Str("sheet")).Concat(from s in spec.Objects("sheets")
					select s.Str("name"))
					where !string.IsNullOrWhiteSpace(n)
					select n.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
				// Takes the first planned name that reads as sheet one and is not yet a sheet.
				// "SHEET 1 - GENERAL", "01: BODY" and "1" match; "10 - DETAILS" does not, because
				// the 1 must be followed by a space, the end, or one of - – — : or a period.
				string first = wanted.FirstOrDefault((string n) => Regex.IsMatch(n, "^\\s*(SHEET\\s*)?0?1(\\s|$|[-–—:.])", RegexOptions.IgnoreCase) && !names.Contains(n, StringComparer.OrdinalIgnoreCase));
				if (first == null)
				{
					// Next choice is the plan's `sheet_name`, trimmed, when it is not blank and
					// not already used by a sheet.
					string fallback = spec.Str("sheet_name");
					if (fallback != null && fallback.Trim().Length > 0 && !names.Contains(fallback.Trim(), StringComparer.OrdinalIgnoreCase))
					{
						first = fallback.Trim();
					}
				}
				// Last choice: when any sheet after the first is named like "2 - SECTIONS", sheet
				// one becomes "1 - GENERAL" so the set numbers alike. For example, ["Sheet1", "2 -
				// SECTIONS"] leads here.
				if (first == null && names.Skip(1).Any((string n) => Regex.IsMatch(n, "^\\d+\\s*-\\s*\\S")) && !names.Contains("1 - GENERAL", StringComparer.OrdinalIgnoreCase))
				{
					first = "1 - GENERAL";
				}
				// Renames only a first sheet that still has a default name such as "Sheet1", and
				// only when the plan does not itself use that name.
				if (first != null && names.Count > 0 && Regex.IsMatch(names[0], "^Sheet\\d+$", RegexOptions.IgnoreCase) && !wanted.Contains(names[0], StringComparer.OrdinalIgnoreCase))
				{
					// The current sheet is remembered so it can be made active again after the
					// rename.
					string current = ((Sheet)drw.GetCurrentSheet())?.GetName();
					drw.ActivateSheet(names[0]);
					((Sheet)drw.GetCurrentSheet()).SetName(first);
					// The step is logged only when reading the name back shows the rename took
					// effect.
					if (string.Equals(((Sheet)drw.GetCurrentSheet()).GetName(), first, StringComparison.OrdinalIgnoreCase))
					{
						steps.Add("sheet 1 named '" + first + "' as the plan calls it");
					}
					if (current != null && current != names[0])
					{
						drw.ActivateSheet(current);
					}
				}
			}
			catch (Exception ex)
			{
				// Any error in the renaming becomes a problem and so fails the gate.
				problems.Add("sheet 1 name: " + ex.Message);
			}
			if (stage == "notes" && !a.Bool("check_only"))
			{
				// The notes sheet is made unless the plan's `company.notes_sheet` is false; a
				// missing `company` object counts as true.
				if (spec.Obj("company")?.Bool("notes_sheet", true) ?? true)
				{
					try
					{
						string notes = NotesSheet(drw, call);
						if (notes != null)
						{
							steps.Add(notes);
						}
					}
					catch (Exception ex)
					{
						problems.Add("notes sheet: " + ex.Message);
					}
				}
			}
			// Sheet names are read again here, after a possible rename and a new notes sheet, so
			// the list reflects those changes.
			string[] sheets = (drw.GetSheetNames() as string[]) ?? new string[0];
			string original = ((Sheet)drw.GetCurrentSheet())?.GetName();
			// When the drawing reports no sheet names, the current sheet stands in as the first
			// sheet.
			string firstSheet = ((sheets.Length != 0) ? sheets[0] : original);
			// The main sheet is the first one whose name does not end in NOTES, or else the first
			// sheet.
			string mainSheet = sheets.FirstOrDefault((string n) => !n.EndsWith("NOTES", StringComparison.OrdinalIgnoreCase)) ?? firstSheet;
			List<Args> items = spec.Objects("dimension_plan");
			// Maps each datum label, trimmed and upper-cased, to the entity of the first datum
			// item with that label. Items labelled "a" and "A " both map to key "A", and the first
			// item's entity wins.
			Dictionary<string, string> datumEntity = (from i in items
				where i.Str("kind") == "datum" && i.Str("label") != null && i.Str("entity") != null
				group i by i.Str("label").Trim().ToUpperInvariant()).ToDictionary((IGrouping<string, Args> g) => g.Key, (IGrouping<string, Args> g) => g.First().Str("entity"));
			// Plan items of kind locate or heights that have no origin get one from the datums.
			// Heights use only datum A; locate prefers B and falls back to A.
			foreach (Args item in from i in items
				where (i.Str("kind") == "locate" || i.Str("kind") == "heights") && string.IsNullOrWhiteSpace(i.Str("origin"))
				select i)
			{
				// For example, with datums A and B in the plan, a locate item starts at B's entity
				// and a heights item at A's. With only A, both start at A.
				string[] candidates = (item.Str("kind") == "heights") ? new string[1] { "A" } : new string[2] { "B", "A" };
				string pick = candidates.Select(delegate(string d)
				{
					string value;
					return datumEntity.TryGetValue(d, out value) ? value : null;
				}).FirstOrDefault((string e) => e != null);
				if (pick != null)
				{
					// This writes into the plan item itself, so the placement below sees the
					// filled origin.
					item.Raw["origin"] = pick;
					steps.Add(item.Str("kind") + " '" + item.Str("feature") + "' starts at datum " + candidates.First((string d) => datumEntity.ContainsKey(d)) + " (" + pick + ")");
				}
			}
			// When both B and C exist, each locate item without a second origin gets C's entity,
			// and it gets the datum reference "B|C" if it has none. When B is missing, `bEntity`
			// is left null and is passed on as null.
			if (datumEntity.TryGetValue("B", out var bEntity) && datumEntity.TryGetValue("C", out var cEntity))
			{
				foreach (Args locate in items.Where((Args i) => i.Str("kind") == "locate" && string.IsNullOrWhiteSpace(i.Str("origin_2"))))
				{
					locate.Raw["origin_2"] = cEntity;
					if (string.IsNullOrWhiteSpace(locate.Str("datum")))
					{
						locate.Raw["datum"] = "B|C";
					}
				}
			}
			// The plan item kinds that StageRun treats as feature items.
			string[] featureKinds = new string[6] { "hole", "locate", "size", "heights", "callout", "hatch" };
			// DimXpert is used only when asked for and only when the drawing's model is a part.
			bool dimxpert = a.Bool("dimxpert") && model is PartDoc;
			List<Args> sheetSpecs = spec.Objects("sheets");
			// StageRun fills this during the stage work, and its entries are appended to the gate
			// failures later.
			List<object> emptyCuts = new List<object>();
			// The stage's shared state and its steps (StageRun), for the calls below.
			StageRun run = new StageRun { drw = drw, tools = tools, runCtx = runCtx, clock = clock, steps = steps, problems = problems, sheets = sheets, original = original, firstSheet = firstSheet, datumEntity = datumEntity, bEntity = bEntity, items = items, placed = placed, notPlaced = notPlaced, model = model, ctx = ctx, spec = spec, dimxpert = dimxpert, sheetSpecs = sheetSpecs, doc = doc, emptyCuts = emptyCuts, featureKinds = featureKinds, mainSheet = mainSheet, stage = stage, env = a.Obj("extents_mm") ?? new Args(null), call = call, failures = new List<object>(), codes = new HashSet<string>(), reported = new HashSet<string>() };
			// These local wrappers give the stage switch short names for StageRun's methods.
			// EachSheet runs an action once per sheet through `run.ForEachSheet`.
			void EachSheet(Action<string> act) => run.ForEachSheet(act);
			void RunCriteria(string[] categories, bool sheetOneOnly) => run.ApplyDimXpert(categories, sheetOneOnly);
			void PlaceItems(Func<Args, bool> mine, string what) => run.PlaceItems(mine, what);
			void CheckItems(Func<Args, bool> mine) => run.RecoverUnselected(mine);
			void FeatureViews() => run.DetailSmallSizes();
			void SectionCuts() => run.DimensionSectionContents();
			void SectionDetails() => run.DetailSmallSizes();
			void Tidy(string why) => run.ApplyOnSheets(why);
			// Basic locations are added before the nominal sizes are fixed; both run each time.
			void Tolerances() { run.AddBasicLocations(); run.FixNominalSizes(); }
			void CheckPointOn(string why) => run.FinishViews(why);
			string KindOf(Args i) => ItemKind(i);
			bool IsFeatureItem(Args i) => run.IsFeatureItem(i);
			bool IsFeatureCheck(Args i) => run.IsFeatureCheck(i);
			bool IsSectionItem(Args i) => run.IsSectionItem(i);
			bool IsSectionCheck(Args i) => run.IsSectionCheck(i);
			bool OverallCandidate(Layout.Ann x) => run.IsOverallCandidate(x);
			void MergeRepeatedRadiiOn(string s) => run.MergeRepeatedRadiiOn(s);
			void ArrangeFeaturesOn(string s) => run.ArrangeFeaturesOn(s);
			void ArrangeSectionsOn(string s) => run.ArrangeSectionsOn(s);
			void HoleTableTitleOn(string s) => run.HoleTableTitleOn(s);
			void ProfileTableTitleOn(string s) => run.ProfileTableTitleOn(s);
			void MergeSizesAndLabelsOn(string s) => run.MergeSizesAndLabelsOn(s);
			void ArrangeLayoutOn(string s) => run.ArrangeLayoutOn(s);
			void SheetScaleFromMainViewOn(string s) => run.SheetScaleFromMainViewOn(s);
			void UnalignDatumsOn(string s) => run.UnalignDatumsOn(s);
			void LayoutCheckedOn(string s) => run.LayoutCheckedOn(s);
			void DraftFramesOn(string s) => run.DraftFramesOn(s);
			void GateOn(string s) => run.GateOn(s);
			// These wrappers bind the drawing, the plan and the report lists, so the static
			// helpers fit the per-sheet action that EachSheet expects.
			void ProposeFrames(string s, bool generalNote, List<string> proposed) => ApplySpecTolerancesOnSheet(drw, spec, dimxpert, sheets.Length, generalNote, steps, problems, proposed, s);
			void TolerancesAfter(string s, bool general, List<(double plus, double minus)> tols, List<(string mark, double tol)> frames) => ReapplySpecTolerances(drw, spec, general, tols, frames, steps, s);
			void FitTitleBlock(string s, List<string> fitted) => DrawingStageTool.FitTitleBlock(drw, fitted);
			void SheetSize(string s, List<(string sheet, string size)> sizes) => AddSheetSize(drw, sizes, s);
			void BlankTitleFields(string s, List<string> blank) => CollectBlankTitleFields(drw, blank);
			// A check-only call skips all of the stage's own work and goes straight to the
			// post-agent repairs and the gate.
			if (!a.Bool("check_only"))
			{
				switch (stage)
				{
				case "datums":
					// Datums run DimXpert criteria on sheet one only, and then place the plan's
					// datum items.
					RunCriteria(new string[1] { "datums" }, true);
					PlaceItems((Args i) => KindOf(i) == "datum", "datum features");
					break;
				case "overall":
					RunCriteria(new string[1] { "overall" }, true);
					PlaceItems((Args i) => KindOf(i) == "overall", "overall sizes");
					break;
				case "features":
				{
					// Features apply DimXpert on every sheet. The steps then run in order: merge
					// repeated radii, place the items, recover the unselected checks, detail small
					// sizes, add centre marks, and arrange.
					RunCriteria(new string[3] { "sizes", "distances", "hole_callouts" }, false);
					EachSheet(MergeRepeatedRadiiOn);
					PlaceItems(IsFeatureItem, "feature sizes and positions");
					CheckItems(IsFeatureCheck);
					FeatureViews();
					int marksAdded = 0;
					// Centre marks go only on part views that are neither detail nor section
					// views.
					foreach (View view in Dwg.AllViews(drw).Where((View v) => v.ReferencedDocument is PartDoc && v.Type != (int)swDrawingViewTypes_e.swDrawingDetailView && v.Type != (int)swDrawingViewTypes_e.swDrawingSectionView))
					{
						try
						{
							double[] transform = U.Arr(view.ModelToViewTransform.ArrayData);
							// A view is skipped unless one of the array values at indices 2, 5 and
							// 8 has magnitude 1 within 0.001. For example, 0.9995 passes and
							// 0.7071 fails.
							if (transform == null || !new double[3] { transform[2], transform[5], transform[8] }.Any((double z) => Math.Abs(Math.Abs(z) - 1.0) < 0.001))
							{
								continue;
							}
							// The view's sheet must be active before marks can be inserted in it.
							drw.ActivateSheet(DrawingDimensionPlanTool.SheetOf(view));
							int before = view.GetCenterMarkCount();
							view.AutoInsertCenterMarks2(5, 0, true, true, true, 0.0025, 0.0005, true, false, 0.0);
							// Only the net number of new marks is counted; Max keeps a drop in the
							// count from subtracting.
							marksAdded += Math.Max(0, view.GetCenterMarkCount() - before);
							// Duplicate marks are removed after each insert, so the count above
							// can include marks that are later deduplicated.
							Layout.DedupeCenterMarks(drw, view);
						}
						catch
						{
						}
					}
					try
					{
						// Returns to the first sheet after the loop may have switched sheets; a
						// failure is ignored.
						drw.ActivateSheet(firstSheet);
					}
					catch
					{
					}
					if (marksAdded > 0)
					{
						steps.Add($"centre marks on {marksAdded} hole(s) and slot(s)");
					}
					EachSheet(ArrangeFeaturesOn);
					break;
				}
				case "sections":
					// Sections place what the cuts show, recover checks, dimension the section
					// contents, detail small sizes, tidy, and then arrange per sheet.
					PlaceItems(IsSectionItem, "what the sections and details show");
					CheckItems(IsSectionCheck);
					SectionCuts();
					SectionDetails();
					Tidy("sections");
					EachSheet(ArrangeSectionsOn);
					break;
				case "gdt":
				{
					RunCriteria(new string[2] { "geometric", "basic" }, false);
					PlaceItems((Args i) => KindOf(i) == "frame", "feature control frames");
					Tolerances();
					List<string> planNotes = spec.StrList("notes");
					// The plan has a general tolerance note when any note mentions "GENERAL TOL",
					// "2768" or "22081".
					bool generalNote = planNotes.Any((string n) => n.IndexOf("GENERAL TOL", StringComparison.OrdinalIgnoreCase) >= 0 || n.Contains("2768") || n.Contains("22081"));
					List<string> proposed = new List<string>();
					EachSheet((string s) => ProposeFrames(s, generalNote, proposed));
					try
					{
						// The frames proposed for the sheets are stored in the drawing's custom
						// property, joined by "|". When there are none, the property is deleted so
						// earlier proposals do not remain.
						CustomPropertyManager props = doc.Extension.CustomPropertyManager[""];
						if (proposed.Count > 0)
						{
							props.Add3(ProposedProperty, (int)swCustomInfoType_e.swCustomInfoText, string.Join("|", proposed), (int)swCustomPropertyAddOption_e.swCustomPropertyReplaceValue);
						}
						else
						{
							props.Delete2(ProposedProperty);
						}
					}
					catch
					{
					}
					break;
				}
				case "tables":
					PlaceItems((Args i) => KindOf(i) == "hole_table", "hole positions (ordinates from the walls)");
					Tolerances();
					EachSheet(HoleTableTitleOn);
					try
					{
						// Entities of locate items that list six or more entities are treated as
						// holes given by the positions table.
						HashSet<string> tabledIds = new HashSet<string>(items.Where((Args i) => KindOf(i) == "locate" && i.StrList("entities").Count >= 6).SelectMany((Args i) => i.StrList("entities")), StringComparer.Ordinal);
						// The profile table title is added only when a planned profile frame names
						// one of those entities and a visible surface-profile frame is actually on
						// the drawing.
						bool profiled = items.Any((Args i) => KindOf(i) == "frame" && Regex.IsMatch(i.Str("characteristic") ?? "", "profile", RegexOptions.IgnoreCase) && new string[1] { i.Str("entity") }.Concat(i.StrList("entities")).Any((string e) => e != null && tabledIds.Contains(e)));
						if (profiled && Layout.AllSheets(drw, null, false).Annotations.Any((Layout.Ann x) => x.Kind == "gtol" && !x.Hidden && x.A.GetSpecificAnnotation() is Gtol iso && SpecTolerances.Characteristic(iso) == "surface_profile"))
						{
							EachSheet(ProfileTableTitleOn);
						}
					}
					catch (Exception ex)
					{
						problems.Add("positions table title: " + ex.Message);
					}
					break;
				case "notes":
					Notes(ctx, drw, doc, model, spec, dimxpert, sheets, firstSheet, steps, problems, call, placed, notPlaced, items);
					try
					{
						string allNotes = string.Join("\n", spec.StrList("notes"));
						// Reads the general tolerance from the notes. "ISO 2768-mK" gives linear
						// "ISO 2768-mK" and angular "ISO 2768-m".
						Match m = Regex.Match(allNotes, "ISO\\s*2768\\s*-?\\s*([fmcv])([HKL])?", RegexOptions.IgnoreCase);
						Match m2 = Regex.Match(allNotes, "ISO\\s*8062[-\\s\\d]*\\s*(D?CTG\\s*\\d+)", RegexOptions.IgnoreCase);
						// Without an ISO 2768 class, an ISO 8062 grade is used for both. For
						// example, "ISO 8062-3 DCTG 8" gives "ISO 8062-3 DCTG 8". With neither,
						// the title block is left as it is.
						string linear = (m.Success ? ("ISO 2768-" + m.Groups[1].Value.ToLowerInvariant() + m.Groups[2].Value.ToUpperInvariant()) : (m2.Success ? ("ISO 8062-3 " + m2.Groups[1].Value.ToUpperInvariant()) : null));
						string angular = (m.Success ? ("ISO 2768-" + m.Groups[1].Value.ToLowerInvariant()) : linear);
						if (linear != null)
						{
							List<string> filled = TitleBlock.FillGeneralTolerance(drw, linear, angular);
							if (filled.Count > 0)
							{
								steps.Add($"general tolerance in the title block: LINEAR {linear}, ANGULAR {angular} ({filled.Count} sheet(s))");
							}
						}
					}
					catch (Exception ex)
					{
						problems.Add("general tolerance block: " + ex.Message);
					}
					break;
				case "layout":
					// Layout merges sizes with labels, tidies, arranges, spaces the views, and
					// then tidies again, because the spacing moves the views.
					EachSheet(MergeSizesAndLabelsOn);
					Tidy("layout");
					EachSheet(ArrangeLayoutOn);
					call("drawing_space_views", new Dictionary<string, object>(), "views spaced - nothing overlaps");
					Tidy("after the spacing");
					try
					{
						// Title-block values printed twice are cleared to one; a failure here is
						// ignored.
						List<string> cleared = TitleBlock.ClearDoubled(drw);
						if (cleared.Count > 0)
						{
							steps.Add("title-block values printed once: " + string.Join(", ", cleared));
						}
					}
					catch
					{
					}
					if (model != null)
					{
						DrawingBuildTool.RecordRequirements(ctx, drw, model, new Dictionary<string, object>(), spec, steps, problems, call);
					}
					break;
				}
				// After the work of any stage, including views, which has no switch case, the
				// annotations are inked black and the screen is redrawn.
				call("drawing_ink", new Dictionary<string, object>(), "annotations in black");
				doc.GraphicsRedraw2();
			}
			// A frame is free when it has no attached entities, does not ride on another
			// annotation, and, if it is a Gtol, is not attached.
			bool Free(Layout.Ann x)
			{
				if (((x.A.GetAttachedEntities3() as object[]) ?? new object[0]).Length == 0 && !x.Riding)
				{
					Gtol specificAnnotation = x.A.GetSpecificAnnotation() as Gtol;
					return specificAnnotation == null || !specificAnnotation.IsAttached();
				}
				return false;
			}
			// Gives "" for anything that is not a datum tag or that throws, so the callers drop
			// blank labels.
			string LabelOf(Layout.Ann x)
			{
				try
				{
					return (x.A.GetSpecificAnnotation() as DatumTag)?.GetLabel()?.Trim().ToUpperInvariant() ?? "";
				}
				catch
				{
					return "";
				}
			}
			if (stage == "views" || stage == "layout")
			{
				// Sheet scale is set from the main view in both normal and check-only calls.
				EachSheet(SheetScaleFromMainViewOn);
			}
			if (stage == "notes" || stage == "layout")
			{
				// The title block is fitted only in the check-only pass. Row heights are first
				// copied from the main sheet to every sheet not named NOTES.
				if (a.Bool("check_only"))
				{
					try
					{
						List<string> fitted = new List<string>();
						foreach (string sheetName in sheets.Where((string n) => !n.EndsWith("NOTES", StringComparison.OrdinalIgnoreCase)))
						{
							fitted.AddRange(TitleBlock.CopyHeights(drw, mainSheet, sheetName));
						}
						EachSheet((string s) => FitTitleBlock(s, fitted));
						if (fitted.Count > 0)
						{
							steps.Add("title block fitted after the agent: " + string.Join("; ", fitted.Distinct()));
						}
					}
					catch (Exception ex)
					{
						problems.Add("title block fit: " + ex.Message);
					}
				}
			}
			if (stage == "gdt" && a.Bool("check_only"))
			{
				// In the gdt check-only pass, the datum symbols are unaligned on each sheet.
				EachSheet(UnalignDatumsOn);
			}
			if (stage == "gdt" || stage == "layout")
			{
				if (a.Bool("check_only") && spec.Has("tolerances"))
				{
					try
					{
						List<string> afterNotes = spec.StrList("notes");
						bool generalAfter = afterNotes.Any((string n) => n.IndexOf("GENERAL TOL", StringComparison.OrdinalIgnoreCase) >= 0 || n.Contains("2768") || n.Contains("22081"));
						// Collects the plan's tolerances. A missing `minus_mm` equals `plus_mm`
						// for a symmetric tolerance and is 0 otherwise, so {plus 0.1, symmetric}
						// gives (0.1, 0.1). Pairs with both values at zero are dropped.
						List<(double plus, double minus)> tolsAfter = spec.Objects("dimension_plan").Select((Args i) => i.Obj("tolerance"))
							.Where((Args t) => t != null)
							.Select((Args t) => (plus: t.Num("plus_mm"), minus: t.Num("minus_mm", (t.Str("type") == "symmetric") ? t.Num("plus_mm") : 0.0)))
							.Where(((double plus, double minus) t) => t.plus > 0.0 || t.minus > 0.0)
							.ToList();
						// Collects each planned frame with a positive tolerance, as its
						// characteristic mark and tolerance value.
						List<(string mark, double tol)> framesAfter = (from i in spec.Objects("dimension_plan")
							where (i.Str("kind") ?? "") == "frame" && i.Str("characteristic") != null && i.Num("tolerance_mm") > 0.0
							select (mark: DrawingDimensionPlanTool.Characteristic(i.Str("characteristic")), tol: i.Num("tolerance_mm"))).ToList();
						EachSheet((string s) => TolerancesAfter(s, generalAfter, tolsAfter, framesAfter));
					}
					catch (Exception ex)
					{
						problems.Add("tolerances after the agent: " + ex.Message);
					}
				}
			}
			if (stage == "tables" || stage == "layout")
			{
				try
				{
					List<Layout.Ann> annot = Layout.AllSheets(drw, null, false).Annotations;
					// The SIZE column is removed only when a visible diameter dimension carries a
					// count, as in "4X Ø6" or "2 x Ø8", in its text.
					if (annot.Any((Layout.Ann x) => x.Kind == "dimension" && !x.Hidden && x.DimType == "diameter" && x.A.GetSpecificAnnotation() is DisplayDimension specificAnnotation && Regex.IsMatch(specificAnnotation.GetText(1) + " " + specificAnnotation.GetText(0), "\\d+\\s*[X×x]")))
					{
						foreach (Layout.Ann tab in annot.Where((Layout.Ann x) => x.Kind == "tableannotation" && !x.Hidden))
						{
							try
							{
								// Only four-column tables titled "HOLES - LOCATIONS" with "SIZE"
								// in row 1, column 3 qualify. DeleteColumn(3) removes that fourth
								// column.
								if (!(tab.A.GetSpecificAnnotation() is TableAnnotation tableAnnotation) || tableAnnotation.ColumnCount != 4)
								{
									continue;
								}
								string title = (tableAnnotation[0, 0] ?? "").Trim();
								if (title.StartsWith("HOLES - LOCATIONS", StringComparison.OrdinalIgnoreCase) && string.Equals((tableAnnotation[1, 3] ?? "").Trim(), "SIZE", StringComparison.OrdinalIgnoreCase))
								{
									bool deleted = tableAnnotation.DeleteColumn(3);
									if (deleted)
									{
										steps.Add(tab.Name + " (" + tab.Sheet + "): SIZE column removed - the hole callout gives the size");
									}
								}
							}
							catch
							{
							}
						}
					}
					// When any visible frame controls position, each holes table title is marked
					// TED. The IndexOf guard appends the suffix only once across repeated runs.
					if (annot.Any((Layout.Ann x) => x.Kind == "gtol" && !x.Hidden && x.A.GetSpecificAnnotation() is Gtol specificAnnotation2 && SpecTolerances.Characteristic(specificAnnotation2) == "position"))
					{
						foreach (Layout.Ann tab in annot.Where((Layout.Ann x) => x.Kind == "tableannotation" && !x.Hidden))
						{
							if (!(tab.A.GetSpecificAnnotation() is TableAnnotation table))
							{
								continue;
							}
							string title = (table[0, 0] ?? "").Trim();
							if (title != null && title.StartsWith("HOLES - LOCATIONS FROM", StringComparison.OrdinalIgnoreCase) && title.IndexOf("THEORETICALLY EXACT", StringComparison.OrdinalIgnoreCase) < 0)
							{
								((ITableAnnotation)table)[0, 0] = title + " - THEORETICALLY EXACT (TED)";
								steps.Add(tab.Name + " (" + tab.Sheet + "): the holes table says TED (their position frame is on the drawing)");
							}
						}
					}
				}
				catch (Exception ex)
				{
					problems.Add("TED table title: " + ex.Message);
				}
			}
			if (stage == "notes" || stage == "layout")
			{
				// When the check-only pass finds no general-notes block, the plan's notes are
				// written again on the first sheet.
				if (a.Bool("check_only") && !NotesPresent(drw, spec))
				{
					try
					{
						drw.ActivateSheet(firstSheet);
						GeneralNotes(drw, spec, steps, problems, call);
						steps.Add($"the plan's general notes put back on {firstSheet} (no notes block was left)");
					}
					catch (Exception ex)
					{
						problems.Add("general notes restore: " + ex.Message);
					}
				}
			}
			if (stage == "layout" && a.Bool("check_only"))
			{
				// After the layout agent, the views are spaced, tidied, checked and re-gated per
				// sheet.
				call("drawing_space_views", new Dictionary<string, object>(), "views spaced after the layout agent");
				Tidy("after the layout agent");
				CheckPointOn("after the layout agent");
				EachSheet(LayoutCheckedOn);
				try
				{
					// Draft frames are drawn only when the drawing's RAVE_DRAFT custom property
					// has a value.
					doc.Extension.CustomPropertyManager[""].Get4("RAVE_DRAFT", false, out string draftValue, out string draftResolved);
					if (!string.IsNullOrEmpty(draftValue))
					{
						EachSheet(DraftFramesOn);
					}
				}
				catch (Exception ex)
				{
					problems.Add("draft frames: " + ex.Message);
				}
				if (model != null)
				{
					try
					{
						DrawingBuildTool.RecordRequirements(ctx, drw, model, new Dictionary<string, object>(), spec, steps, problems, call);
					}
					catch (Exception ex)
					{
						problems.Add("requirements: " + ex.Message);
					}
				}
			}
			if (stage == "features" || stage == "sections")
			{
				CheckPointOn(stage + (a.Bool("check_only") ? " after the agent" : ""));
			}
			// A drawing that has never been saved has no path, so the saving is skipped.
			if (!string.IsNullOrEmpty(doc.GetPathName()))
			{
				try
				{
					int errors = 0;
					int warnings = 0;
					// The file time is taken before saving, so a save that reports success but
					// writes nothing can be caught below.
					DateTime now = File.GetLastWriteTimeUtc(doc.GetPathName());
					// A false return or any nonzero error code counts as a failed save.
					if (!doc.Save3((int)swSaveAsOptions_e.swSaveAsOptions_Silent, ref errors, ref warnings) || errors != 0)
					{
						problems.Add($"save failed (SOLIDWORKS error {errors}) - the drawing on disk is older than this stage");
					}
					else if (File.GetLastWriteTimeUtc(doc.GetPathName()) <= now && doc.GetSaveFlag())
					{
						problems.Add("save did not write the file - the drawing on disk is older than this stage");
					}
				}
				catch (Exception ex)
				{
					problems.Add("save failed: " + ex.Message);
				}
			}
			clock.Mark("stage work");
			string cp = a.Str("checkpoint_path");
			if (cp != null && cp.Length > 0)
			{
				try
				{
					// The checkpoint's folder is created, and the saved file is copied over any
					// earlier checkpoint at that path.
					Directory.CreateDirectory(Path.GetDirectoryName(cp));
					string path = doc.GetPathName();
					if (!string.IsNullOrEmpty(path) && File.Exists(path))
					{
						File.Copy(path, cp, overwrite: true);
						steps.Add("checkpoint " + cp);
					}
					else
					{
						problems.Add("checkpoint: the drawing is not saved yet");
					}
				}
				catch (Exception ex)
				{
					problems.Add("checkpoint: " + ex.Message);
				}
			}
			List<object> failures = new List<object>();
			// A stage with no entry in GateCodes gates on no codes.
			GateCodes.TryGetValue(stage, out var gate);
			HashSet<string> codes = new HashSet<string>(gate ?? new string[0]);
			int annotations = 0;
			HashSet<string> reported = new HashSet<string>();
			// The gate collections are put into StageRun, so GateOn adds to the same failure list
			// as the checks below. GateOn also sets the annotation count.
			run.failures = failures; run.codes = codes; run.reported = reported;
			EachSheet(GateOn);
			annotations = run.annotations;
			// Each tool result that could not be placed fails the gate as `not_placed`, with its
			// data serialised into the message.
			foreach (object x in notPlaced)
			{
				failures.Add(new
				{
					code = "not_placed",
					what = Json.Serialize(x)
				});
			}
			failures.AddRange(emptyCuts);
			if (stage == "features" || stage == "sections")
			{
				try
				{
					// Scale is looked up by view name, and the first view wins when names repeat.
					Dictionary<string, double> scaleOf = Dwg.AllViews(drw).GroupBy((View v) => v.GetName2()).ToDictionary((IGrouping<string, View> g) => g.Key, (IGrouping<string, View> g) => g.First().ScaleDecimal);
					foreach (Layout.Ann dim in from x in Layout.AllSheets(drw, null, false).Annotations
						where x.Kind == "dimension" && !x.Hidden && x.ValueMm.HasValue && x.DimType != "angular" && x.DimType != "diameter" && x.DimType != "radial" && scaleOf.ContainsKey(x.View)
						select x)
					{
						// The size on paper is the model value times the view scale. A 1 mm step
						// at scale 0.5 is 0.5 mm on paper, which is under the 2.5 mm limit and
						// fails. Diameter, radial and angular dimensions are not checked.
						double onPaper = dim.ValueMm.Value * scaleOf[dim.View];
						if (dim.ValueMm.Value > 0.0 && onPaper < 2.5)
						{
							failures.Add(new
							{
								sheet = dim.Sheet,
								code = "dimension_too_small",
								what = $"{dim.Name} ({dim.View}) {dim.ValueMm.Value:0.###} mm is {onPaper:0.##} mm on paper at this view's scale - dimension it in a detail at a larger scale (2:1, 5:1, 10:1)."
							});
						}
					}
				}
				catch (Exception ex)
				{
					failures.Add(new
					{
						code = "size_check_failed",
						what = ex.Message
					});
				}
			}
			if (stage == "gdt" || stage == "layout")
			{
				try
				{
					// Planned frames are grouped by characteristic and compared with the number of
					// visible frames of that characteristic. For example, three planned position
					// frames against two drawn gives one `frame_missing` failure.
					List<IGrouping<string, Args>> plannedFrames = items.Where((Args i) => KindOf(i) == "frame" && i.Str("characteristic") != null)
						.GroupBy((Args i) => DrawingDimensionPlanTool.Characteristic(i.Str("characteristic")))
						.ToList();
					Dictionary<string, int> drawnFrames = Layout.AllSheets(drw, null, false).Annotations
						.Where((Layout.Ann x) => x.Kind == "gtol" && !x.Hidden)
						.Select(delegate(Layout.Ann x)
						{
							try
							{
								Gtol gtol = x.A.GetSpecificAnnotation() as Gtol;
								// A frame whose characteristic cannot be read counts under "",
								// which matches no planned group.
								return (gtol != null) ? SpecTolerances.Characteristic(gtol) : "";
							}
							catch
							{
								return "";
							}
						})
						.GroupBy((string c) => c ?? "")
						.ToDictionary((IGrouping<string, string> g) => g.Key, (IGrouping<string, string> g) => g.Count());
					foreach (IGrouping<string, Args> frames in plannedFrames)
					{
						int drawn = drawnFrames.TryGetValue(frames.Key, out int count) ? count : 0;
						if (drawn < frames.Count())
						{
							failures.Add(new
							{
								code = "frame_missing",
								what = string.Format("The plan has {0} {1} frame(s) ({2}); the drawing has {3} - add the missing ones (drawing_add_gtol on the face in a view where it shows edge-on).", frames.Count(), frames.Key, string.Join(", ", frames.Select((Args i) => i.Str("feature") ?? "?")), drawn)
							});
						}
					}
				}
				catch (Exception ex)
				{
					failures.Add(new
					{
						code = "frame_check_failed",
						what = ex.Message
					});
				}
			}
			if (stage == "features" || stage == "sections" || stage == "layout")
			{
				try
				{
					List<Layout.Ann> annots = Layout.AllSheets(drw, null, false).Annotations;
					List<(string label, double[] plane)> datumPlanes = DrawingDimensionPlanTool.DatumPlanes(drw);
					foreach (Layout.Ann tab in annots.Where((Layout.Ann x) => x.Kind == "tableannotation" && !x.Hidden))
					{
						if (!(tab.A.GetSpecificAnnotation() is TableAnnotation table))
						{
							continue;
						}
						string title = (table[0, 0] ?? "").Trim();
						// Only tables titled exactly "LEVELS FROM DATUM" plus one or two letters
						// are checked, and only when that datum's plane is known.
						Match m = Regex.Match(title, "^LEVELS FROM DATUM\\s+([A-Z]{1,2})$", RegexOptions.IgnoreCase);
						if (!m.Success)
						{
							continue;
						}
						double[] plane = datumPlanes.FirstOrDefault(((string label, double[] plane) p) => string.Equals(p.label, m.Groups[1].Value, StringComparison.OrdinalIgnoreCase)).plane;
						if (plane == null)
						{
							continue;
						}
						List<(string name, double level)> levels = new List<(string name, double level)>();
						// The first two rows are skipped. Each later row gives its name from
						// column 0 and the leading number from column 1, so "12.5 mm" gives 12.5.
						// Rows without a number are dropped.
						for (int r = 2; r < table.RowCount; r++)
						{
							Match level = Regex.Match(table[r, 1] ?? "", "^\\s*(\\d+(?:\\.\\d+)?)");
							if (level.Success && double.TryParse(level.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
							{
								levels.Add(((table[r, 0] ?? "").Trim(), value));
							}
						}
						// Every visible linear dimension in the drawing is compared with the
						// levels, on any sheet. A match is a value within 0.005 of a level.
						foreach (Layout.Ann d in annots.Where((Layout.Ann x) => x.Kind == "dimension" && !x.Hidden && x.ValueMm.HasValue && x.DimType != "diameter" && x.DimType != "radial" && x.DimType != "angular"))
						{
							(string name, double level) row = levels.FirstOrDefault(((string name, double level) l) => Math.Abs(l.level - d.ValueMm.Value) < 0.005);
							if (row.name == null)
							{
								continue;
							}
							// The dimension repeats the level only when one of its attached faces,
							// or a face beside an attached edge, lies on the datum's plane.
							bool onPlane = ((d.A.GetAttachedEntities3() as object[]) ?? new object[0])
								.SelectMany((object e) => (e is Face2 face) ? new Face2[1] { face } : ((e is Edge edge) ? ((edge.GetTwoAdjacentFaces2() as object[]) ?? new object[0]).OfType<Face2>().ToArray() : new Face2[0]))
								.Any(delegate(Face2 f)
								{
									try
									{
										return f.GetSurface() is Surface surface && surface.IsPlane() && U.Arr(surface.PlaneParams) is double[] planeParams && DrawingDimensionPlanTool.SamePlane(plane, planeParams);
									}
									catch
									{
										return false;
									}
								});
							if (onPlane)
							{
								failures.Add(new
								{
									sheet = d.Sheet,
									code = "duplicate_level",
									what = string.Format("{0} ({1}) {2:0.##} repeats level {3} = {4:0.00} of the table '{5}' - delete the dimension, the table defines it.", d.Name, d.View, d.ValueMm, row.name, row.level, title)
								});
							}
						}
					}
				}
				catch (Exception ex)
				{
					failures.Add(new
					{
						code = "level_check_failed",
						what = ex.Message
					});
				}
			}
			if (stage == "notes" || stage == "layout")
			{
				try
				{
					// View letters come from names such as "Section View A-A" (gives A) or "Detail
					// View B" (gives B). The match is case-sensitive.
					HashSet<string> viewLetters = new HashSet<string>(Dwg.AllViews(drw).Select((View v) => v.GetName2())
						.Select((string n) => Regex.Match(n, "^(Section|Detail) View ([A-Z]{1,2})\\b").Groups[2].Value)
						.Where((string l) => l.Length > 0));
					foreach (Layout.Ann note in Layout.AllSheets(drw, null, false).Annotations.Where((Layout.Ann x) => x.Kind == "note" && !x.Hidden && (x.Text ?? "").Length > 20))
					{
						// Notes longer than 20 characters are scanned for references like "SECTION
						// B-B" or "DETAIL C". Only the first letter is looked up among the view
						// letters.
						foreach (Match reference in Regex.Matches(note.Text, "\\b(SECTION|DETAIL)\\s+([A-Z]{1,2})(?:-([A-Z]{1,2}))?\\b"))
						{
							if (!viewLetters.Contains(reference.Groups[2].Value))
							{
								failures.Add(new
								{
									sheet = note.Sheet,
									code = "note_names_missing_view",
									what = note.Name + ": '" + reference.Value + "' - the drawing has no such " + reference.Groups[1].Value.ToLowerInvariant() + " (it has " + string.Join(", ", viewLetters.OrderBy((string l) => l)) + "); name the right one."
								});
							}
						}
					}
				}
				catch (Exception ex)
				{
					failures.Add(new
					{
						code = "note_reference_check_failed",
						what = ex.Message
					});
				}
			}
			if (stage == "datums")
			{
				try
				{
					// Each planned datum label missing from the visible tags fails the gate, and
					// so does each letter shown more than once.
					List<string> planned = items.Where((Args i) => KindOf(i) == "datum" && i.Str("label") != null)
						.Select((Args i) => i.Str("label").Trim().ToUpperInvariant())
						.Distinct()
						.ToList();
					HashSet<string> shown = new HashSet<string>(Layout.AllSheets(drw, null, false).Annotations
						.Where((Layout.Ann x) => x.Kind == "datumtag" && !x.Hidden)
						.Select(LabelOf));
					foreach (string label in planned.Where((string l) => !shown.Contains(l)))
					{
						failures.Add(new
						{
							code = "datum_missing",
							what = "Datum " + label + " of the plan is not on the drawing - put its symbol on its feature (a hole's on its size: drawing_add_datum attach_to_dimension)."
						});
					}
					List<string> doubled = Layout.AllSheets(drw, null, false).Annotations
						.Where((Layout.Ann x) => x.Kind == "datumtag" && !x.Hidden)
						.Select(LabelOf)
						.Where((string l) => l.Length > 0)
						.GroupBy((string l) => l)
						.Where((IGrouping<string, string> g) => g.Count() > 1)
						.Select((IGrouping<string, string> g) => $"{g.Key} ×{g.Count()}")
						.ToList();
					if (doubled.Count > 0)
					{
						failures.Add(new
						{
							code = "datum_duplicate",
							what = "Each datum letter belongs on one feature, once: " + string.Join(", ", doubled) + " - delete the extra symbols."
						});
					}
					// A plan with no datums still fails when the drawing has no labelled datum tag
					// at all.
					if (planned.Count == 0 && !shown.Any((string s) => s.Length > 0))
					{
						failures.Add(new
						{
							code = "datum_missing",
							what = "The drawing has no datum feature symbol - choose A (the seating or mounting face) and B, C (the locating holes or edge faces) and place them."
						});
					}
				}
				catch (Exception ex)
				{
					failures.Add(new
					{
						code = "datum_check_failed",
						what = ex.Message
					});
				}
			}
			if (stage == "views")
			{
				try
				{
					List<(string sheet, string kind, List<string> labels)> plan = new List<(string sheet, string kind, List<string> labels)>();
					void Want(string sheetName, Args s)
					{
						// Each sheet wants as many section and detail views as its spec lists. A
						// label that is not given shows as "?".
						plan.Add((sheetName, "section", s.Objects("sections").Select((Args c) => c.Str("label") ?? "?").ToList()));
						plan.Add((sheetName, "detail", s.Objects("details").Select((Args c) => c.Str("label") ?? "?").ToList()));
					}
					Want(mainSheet, spec);
					int mainIndex = Array.IndexOf(sheets, mainSheet);
					for (int k = 0; k < sheetSpecs.Count; k++)
					{
						// A sheet spec without a name maps to the sheet k+1 places after the main
						// sheet. With the main sheet at index 0, spec 0 maps to sheets[1]. Past
						// the end, it maps to null and is skipped.
						Want(sheetSpecs[k].Str("name") ?? ((mainIndex + k + 1 < sheets.Length) ? sheets[mainIndex + k + 1] : null), sheetSpecs[k]);
					}
					List<View> allViews = Dwg.AllViews(drw).ToList();
					foreach ((string sheet, string kind, List<string> labels) in plan.Where(((string sheet, string kind, List<string> labels) p) => p.sheet != null && p.labels.Count > 0))
					{
						int type = (kind == "section") ? (int)swDrawingViewTypes_e.swDrawingSectionView : (int)swDrawingViewTypes_e.swDrawingDetailView;
						// Views are counted by type on the planned sheet only; their labels are
						// not compared.
						int have = allViews.Count((View v) => v.Type == type && DrawingDimensionPlanTool.SameSheet(DrawingDimensionPlanTool.SheetOf(v), sheet));
						if (have < labels.Count)
						{
							failures.Add(new
							{
								sheet = sheet,
								code = "planned_view_missing",
								what = string.Format("{0} of the planned {1}s ({2}) are not on sheet {3}: create them from the plan ", labels.Count - have, kind, string.Join(", ", labels), sheet) + "(drawing_view action=" + kind + ", from the sheet's parent view, through_model_mm of the plan; a cut that misses: move the point onto the feature) - the sections stage dimensions what they show."
							});
						}
					}
				}
				catch (Exception ex)
				{
					failures.Add(new
					{
						code = "planned_view_check_failed",
						what = ex.Message
					});
				}
			}
			if (stage == "views" && sheets.Length > 1)
			{
				try
				{
					List<(string sheet, string size)> sizes = new List<(string sheet, string size)>();
					EachSheet((string s) => SheetSize(s, sizes));
					// The main size is the most common one. In a tie, the size of the earliest
					// sheet listed wins, because GroupBy keeps first-seen order and the sort is
					// stable. An empty list throws here and is reported as `sheet_check_failed`.
					string main = sizes.GroupBy(((string sheet, string size) s) => s.size).OrderByDescending((IGrouping<string, (string sheet, string size)> g) => g.Count()).First().Key;
					foreach ((string sheet, string size) big in sizes.Where(((string sheet, string size) s) => s.size != main))
					{
						failures.Add(new
						{
							sheet = big.sheet,
							code = "sheet_size_mismatch",
							what = "Sheet " + big.sheet + " is " + big.size + " mm while the set is " + main + " mm - one paper size for every sheet (drawing_setup on that sheet)."
						});
					}
				}
				catch (Exception ex)
				{
					failures.Add(new
					{
						code = "sheet_check_failed",
						what = ex.Message
					});
				}
			}
			if (stage == "notes")
			{
				try
				{
					List<string> blank = new List<string>();
					EachSheet((string s) => BlankTitleFields(s, blank));
					if (blank.Count > 0)
					{
						failures.Add(new
						{
							code = "title_block_blank",
							what = "Title-block fields show nothing: " + string.Join(", ", blank.Distinct()) + " - fill them (PENDING on a DRAFT)."
						});
					}
				}
				catch (Exception ex)
				{
					failures.Add(new
					{
						code = "title_block_check_failed",
						what = ex.Message
					});
				}
			}
			if (stage == "gdt")
			{
				try
				{
					List<Layout.Ann> cfg = (from x in Layout.AllSheets(drw, null, false).Annotations
						where !x.Hidden
						select x).ToList();
					// Datums with no feature control frame at all fail the gdt gate.
					if (cfg.Any((Layout.Ann x) => x.Kind == "datumtag") && !cfg.Any((Layout.Ann x) => x.Kind == "gtol"))
					{
						failures.Add(new
						{
							code = "gdt_missing",
							what = "The drawing has datums but no feature control frame - at least flatness of the A seat and position of the fastening and locating holes to the datums."
						});
					}
					List<string> dup = cfg.Where((Layout.Ann x) => x.Kind == "datumtag")
						.Select(LabelOf)
						.Where((string l) => l.Length > 0)
						.GroupBy((string l) => l)
						.Where((IGrouping<string, string> g) => g.Count() > 1)
						.Select((IGrouping<string, string> g) => $"{g.Key} ×{g.Count()}")
						.ToList();
					if (dup.Count > 0)
					{
						failures.Add(new
						{
							code = "datum_duplicate",
							what = "Each datum letter belongs on one feature, once: " + string.Join(", ", dup) + " - delete the extra symbols."
						});
					}
				}
				catch (Exception ex)
				{
					failures.Add(new
					{
						code = "gdt_check_failed",
						what = ex.Message
					});
				}
			}
			if (stage == "overall")
			{
				Args extents = a.Obj("extents_mm");
				if (extents != null && extents.Raw.Count > 0)
				{
					try
					{
						List<double> values = Layout.AllSheets(drw, null, false).Annotations
							.Where((Layout.Ann x) => x.Kind == "dimension" && !x.Hidden && x.ValueMm.HasValue && x.DimType != "angular")
							.Select((Layout.Ann x) => x.ValueMm.Value)
							.ToList();
						foreach (string axis in extents.Raw.Keys)
						{
							double size = extents.Num(axis);
							// Each positive envelope size needs a non-angular dimension within 0.1
							// mm of it. A size of zero or less is skipped.
							if (size <= 0.0 || values.Any((double v) => Math.Abs(v - size) <= 0.1))
							{
								continue;
							}
							// The nearest value is shown only when it is within 5% of the envelope
							// size. For a 120 mm envelope, 118 is shown as a hint, but 100 is not.
							double? closest = (values.Count != 0) ? new double?(values.OrderBy((double v) => Math.Abs(v - size)).First()) : null;
							failures.Add(new
							{
								code = "overall_missing",
								what = string.Format("No dimension reads the part's {0} envelope {1:0.##} mm", axis, size) + ((closest.HasValue && Math.Abs(closest.Value - size) < size * 0.05) ? string.Format(" (closest: {0:0.###} - measured between the wrong entities?)", closest.Value) : "")
							});
						}
					}
					catch (Exception ex)
					{
						failures.Add(new
						{
							code = "overall_check_failed",
							what = ex.Message
						});
					}
				}
			}
			if (stage == "features" || stage == "sections" || stage == "layout")
			{
				Args env = a.Obj("extents_mm");
				// The check runs only on drawings with more than one sheet. A candidate that is
				// within 0.05 mm of an envelope size fails as a repeat of the main sheet's overall
				// size.
				if (env != null && env.Raw.Count > 0 && sheets.Length > 1)
				{
					try
					{
						List<double> overall = env.Raw.Keys.Select((string k) => env.Num(k)).Where((double v) => v > 0.0).ToList();
						foreach (Layout.Ann x in Layout.AllSheets(drw, null, false).Annotations.Where(OverallCandidate))
						{
							if (overall.Any((double s) => Math.Abs(x.ValueMm.Value - s) <= 0.05))
							{
								failures.Add(new
								{
									sheet = x.Sheet,
									code = "overall_repeated",
									what = string.Format("{0} ({1}) {2:0.##} repeats an overall size of sheet {3} - delete it here (each dimension once, ISO 129-1).", x.Name, x.View, x.ValueMm.Value, mainSheet)
								});
							}
						}
					}
					catch (Exception ex)
					{
						failures.Add(new
						{
							code = "overall_repeat_check_failed",
							what = ex.Message
						});
					}
				}
			}
			// Builds a geometry key: an edge's own key, a vertex's point, or a face's bounding
			// box, with coordinates rounded to 6 decimals. Other entities give null.
			string Key(object e)
			{
				if (e is Edge edge)
				{
					return Dwg.EdgeKey(edge);
				}
				if (e is Vertex vertex && U.Arr(vertex.GetPoint()) is double[] point)
				{
					return "v" + string.Join(",", point.Select((double c) => Math.Round(c, 6)));
				}
				if (e is Face2 face && U.Arr(face.GetBox()) is double[] box)
				{
					return "f" + string.Join(",", box.Select((double c) => Math.Round(c, 6)));
				}
				return null;
			}
			if (stage == "features" || stage == "sections" || stage == "layout")
			{
				try
				{
					Dictionary<string, Layout.Ann> byGeometry = new Dictionary<string, Layout.Ann>();
					// Ordinate dimensions are left out, and so is any dimension with an entity
					// that has no key.
					foreach (Layout.Ann dim in Layout.AllSheets(drw, null, false).Annotations.Where((Layout.Ann x) => x.Kind == "dimension" && !x.Hidden && x.Dim != null && !Layout.Ordinate(x)))
					{
						List<string> keys = ((dim.A.GetAttachedEntities3() as object[]) ?? new object[0]).Select(Key).ToList();
						if (keys.Count == 0 || keys.Any((string k) => k == null))
						{
							continue;
						}
						// Keys are sorted, so one pair of entities picked in either order gives
						// one key. The dimension class (round, angle or linear) is part of the
						// key, so a diameter and a linear size on the same edges do not clash.
						keys = keys.OrderBy((string k) => k, StringComparer.Ordinal).ToList();
						string geometry = ((dim.DimType == "diameter" || dim.DimType == "radial") ? "round" : ((dim.DimType == "angular") ? "angle" : "linear")) + "|" + string.Join("|", keys);
						// The first dimension seen on a geometry is kept, and each later one fails
						// as `duplicate_feature`.
						if (byGeometry.TryGetValue(geometry, out Layout.Ann other))
						{
							failures.Add(new
							{
								sheet = dim.Sheet,
								code = "duplicate_feature",
								what = dim.Name + " (" + dim.View + ", " + dim.Sheet + ") dimensions the same geometry as " + other.Name + " (" + other.View + ", " + other.Sheet + ") - one dimension per feature: delete one."
							});
						}
						else
						{
							byGeometry[geometry] = dim;
						}
					}
				}
				catch (Exception ex)
				{
					failures.Add(new
					{
						code = "duplicate_feature_check_failed",
						what = ex.Message
					});
				}
			}
			if (stage == "gdt" || stage == "layout")
			{
				try
				{
					// Frames are grouped by sheet and text, so the message can say whether a free
					// frame repeats another one or stands alone.
					foreach (IGrouping<string, Layout.Ann> same in Layout.AllSheets(drw, null, false).Annotations
						.Where((Layout.Ann x) => x.Kind == "gtol" && !x.Hidden)
						.GroupBy((Layout.Ann x) => x.Sheet + "|" + (x.Text ?? "").Trim()))
					{
						foreach (Layout.Ann frame in same.Where(Free))
						{
							failures.Add(new
							{
								sheet = frame.Sheet,
								code = "free_frame",
								what = (same.Count() > 1) ? (frame.Name + " (" + frame.View + ") repeats the frame '" + frame.Text + "' and controls nothing (no leader, not under a dimension) - delete it.") : (frame.Name + " (" + frame.View + ") controls nothing (no leader, not under a dimension) - attach it to its feature or under the feature's size dimension.")
							});
						}
					}
				}
				catch (Exception ex)
				{
					failures.Add(new
					{
						code = "free_frame_check_failed",
						what = ex.Message
					});
				}
			}
			if (stage == "notes" || stage == "layout")
			{
				// The notes block is required only when the plan has more than one note.
				if (spec.StrList("notes").Count > 1)
				{
					try
					{
						if (!NotesPresent(drw, spec))
						{
							failures.Add(new
							{
								code = "notes_missing",
								what = string.Format("No numbered general-notes block on any sheet - the plan has {0} notes: put them back as one numbered block above the title block of sheet 1 (never delete it).", spec.StrList("notes").Count)
							});
						}
					}
					catch (Exception ex)
					{
						failures.Add(new
						{
							code = "notes_check_failed",
							what = ex.Message
						});
					}
				}
			}
			if (stage == "sections" || stage == "layout")
			{
				try
				{
					Layout.SheetSet set = Layout.AllSheets(drw, null, false);
					foreach (View view in Dwg.AllViews(drw).Where((View x) => x.Type == (int)swDrawingViewTypes_e.swDrawingSectionView || x.Type == (int)swDrawingViewTypes_e.swDrawingDetailView))
					{
						// The view outline and label box are both read as [left, bottom, right,
						// top] in metres.
						double[] o = Layout.Outline(view);
						Layout.Ann label = set.Annotations.FirstOrDefault((Layout.Ann x) => x.View == view.GetName2() && Layout.IsViewLabel(x) && x.Box != null);
						if (o == null || label == null)
						{
							continue;
						}
						double[] box = label.Box;
						double bottom = o[1];
						// The outline's bottom is extended down over the annotations that sit
						// within 0.04 m below it and overlap it across. The label's gap is then
						// measured from that larger box.
						foreach (Layout.Ann below in set.Annotations.Where((Layout.Ann x) => x.View == view.GetName2() && x != label && x.Box != null && x.Box[3] <= o[1] + 0.002 && o[1] - x.Box[3] < 0.04 && x.Box[2] > o[0] && x.Box[0] < o[2]))
						{
							bottom = Math.Min(bottom, below.Box[1]);
						}
						o = new double[4] { o[0], bottom, o[2], o[3] };
						// The gap is the distance between the two boxes, and 0 when they overlap.
						// A label 0.010 m to the side and 0.012 m below is about 0.0156 m away,
						// which is over 0.015 and fails.
						double dx = Math.Max(0.0, Math.Max(o[0] - box[2], box[0] - o[2]));
						double dy = Math.Max(0.0, Math.Max(o[1] - box[3], box[1] - o[3]));
						if (Math.Sqrt(dx * dx + dy * dy) > 0.015)
						{
							failures.Add(new
							{
								sheet = label.Sheet,
								code = "label_far_from_view",
								what = string.Format("'{0}' ({1}) is {2:0} mm from its view {3} - put it centred under the view.", label.Text, label.Name, U.Mm(Math.Sqrt(dx * dx + dy * dy)), view.GetName2())
							});
						}
					}
				}
				catch (Exception ex)
				{
					failures.Add(new
					{
						code = "label_check_failed",
						what = ex.Message
					});
				}
			}
			clock.Mark("gate");
			// The gate passes only with no failures and no problems. The item list is capped at 60
			// and the failure list at 40, while `placed` and `count` keep the full totals.
			Dictionary<string, object> result = new Dictionary<string, object>
			{
				["stage"] = stage,
				["steps"] = steps,
				["problems"] = problems,
				["placed"] = placed.Count,
				["items"] = placed.Take(60).ToList(),
				["not_placed"] = notPlaced,
				["sheets"] = sheets,
				["annotations"] = annotations,
				["gate"] = new Dictionary<string, object>
				{
					["pass"] = failures.Count == 0 && problems.Count == 0,
					["failures"] = failures.Take(40).ToList(),
					["count"] = failures.Count
				}
			};
			if (StepClock.Enabled)
			{
				// Timing is added to the result only when step timing is enabled.
				result["timing_ms"] = clock.Summary;
			}
			clock.Done();
			return ToolResult.Data(result);
		}
	}
}
