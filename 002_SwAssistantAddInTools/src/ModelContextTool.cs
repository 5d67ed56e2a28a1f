/*
 * Gathers one combined snapshot of a SolidWorks part or assembly: model details, selection,
 * components, features, dimensions, faces, its instances in open assemblies and DimXpert data.
 * Execute resolves the target, builds a cache key from hashed document stamps plus the active
 * title and current selection, and at offset 0 returns a sliced cached copy when the key matches.
 * Otherwise each section runs through Safe under the shared WorkBudget deadline, so a slow section
 * is listed as incomplete instead of failing the call. Fresh offset-0 results are collected at
 * FullLimit, cached, then cut to the requested page by Slice.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
namespace SwAssistant.AddIn.Tools{
 /// <summary>model details, dimensions, faces, selection and mates together, keyed by a model stamp.</summary>
 internal sealed class ModelContextTool:ReadTool{
  /// <summary>
  /// Newest-first cache of at most six entries; the Stamp field holds the full cache key, not just
  /// a model stamp.
  /// </summary>
  readonly List<(string Stamp,DateTime Time,Dictionary<string,object> Result)> _cache=new List<(string,DateTime,Dictionary<string,object>)>();
  /// <summary>
  /// Caps each page, and is the size every offset-0 collection uses so later smaller requests can
  /// be sliced from the cache.
  /// </summary>
  private const int FullLimit=250;

  public override string Name=>"get_model_context";
  public override string Description=>"Collect model details, dimensions, face IDs, selection and mates in OPEN BACKGROUND assemblies in one call. Cached per model state (document/configuration/update stamps change with every edit, so a cached answer is always current - no need to refresh after your own changes). No AI calls. Explicit partial-data flags and offsets; never changes active documents or configurations.";
  public override Dictionary<string,object>Schema=>S.Obj(S.None,("document",S.Str("Optional exact open part/assembly title or path. Default active model, or drawing's referenced model.")),("offset",S.Int("Page offset for features, faces and components, default 0.")),("limit",S.Int("Records per collection, default 80, maximum 250.")),("refresh",S.Bool("Re-collect although the model state is unchanged (only honoured when the cached copy is over a minute old; rarely needed).")),("budget_ms",S.Int("Time limit for the collection (default 20000). Past it the answer comes back with what was collected; the sections that are missing or cut are listed in 'incomplete'.")));
  /// <summary>
  /// A missing, unparsable, zero or negative environment value falls back to 20000 ms.
  /// </summary>
  internal static int DefaultBudgetMs=>int.TryParse(Environment.GetEnvironmentVariable("SYDAVIK_CONTEXT_BUDGET_MS"),out var n)&&n>0?n:20000;

  /// <summary>
  /// Unsaved documents have an empty path, so their title serves as identity.
  /// </summary>
  internal static string Identity(ModelDoc2 doc)=>string.IsNullOrEmpty(doc.GetPathName())?doc.GetTitle():doc.GetPathName();
  /// <summary>
  /// Changes when the document, its active configuration or its update stamp changes, which is what
  /// invalidates cached entries.
  /// </summary>
  internal static string Stamp(ModelDoc2 doc)=>Identity(doc)+"|"+doc.ConfigurationManager.ActiveConfiguration?.Name+"|"+doc.GetUpdateStamp();
  /// <summary>
  /// Gives 64 lowercase hex characters with the dashes from BitConverter removed.
  /// </summary>
  internal static string Hash(string text){using(SHA256 sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-","").ToLowerInvariant();}
  /// <summary>
  /// An unsaved target has no path and so never matches any component.
  /// </summary>
  internal static bool SameModel(ModelDoc2 target,Component2 comp)=>!string.IsNullOrEmpty(target.GetPathName())&&string.Equals(target.GetPathName(),comp.GetPathName(),StringComparison.OrdinalIgnoreCase);

  public override ToolResult Execute(ToolContext ctx,Args a){
   // A null document list from GetDocuments becomes empty rather than failing.
   var docs=(ctx.App.GetDocuments()as object[]??new object[0]).OfType<ModelDoc2>().ToList();var active=ctx.App.ActiveDoc as ModelDoc2;
   // Matches the argument against title or full path, ignoring case; no match leaves target null.
   var target=a.Has("document")?docs.FirstOrDefault(d=>string.Equals(d.GetTitle(),a.Str("document"),StringComparison.OrdinalIgnoreCase)||string.Equals(d.GetPathName(),a.Str("document"),StringComparison.OrdinalIgnoreCase)):active;
   if(target==null)return ToolResult.Data(new{status="no_model",available=docs.Select(Identity),remedy="Open the target model and its parent assembly."});
   if(target is DrawingDoc dd)target=Definition.ModelOf(dd);
   // Example: limit 500 becomes 250, limit 0 becomes 1, offset -3 becomes 0.
   int offset=Math.Max(0,a.Int("offset")),limit=Math.Max(1,Math.Min(FullLimit,a.Int("limit",80)));
   // A cheap peek: the part's DimXpert annotation count goes into the cache key, so tolerance
   // edits regenerate the context.
   int? dimxpertCount=null;
   // Any DimXpert failure is swallowed and leaves the count null, so the key ends in an empty
   // "dimxpert:" part.
   if(target is PartDoc){try{var d=DimXpertTools.Get(target, false);dimxpertCount=d==null?(int?)null:d.GetAnnotationCount();}catch{}}
   // Stamps are sorted so the order GetDocuments returns does not change the hash.
   string generation=Hash(string.Join("\n",docs.Select(Stamp).OrderBy(x=>x))+"|"+Stamp(target)+"|dimxpert:"+dimxpertCount);
   var sel=new GetSelectionTool().Execute(new ToolContext(ctx.App,ctx.Entities,target),new Args());
   // Adding the active title and serialized selection means a new selection or active window
   // misses the cache even on an unchanged model.
   string key=generation+"|"+active?.GetTitle()+"|"+Json.Serialize(sel.Content);
   // A hit is skipped only when refresh is set and the entry is older than a minute; on a miss the
   // collection widens to FullLimit so the cached copy can serve any later page size.
   if(offset==0){var hit=_cache.FirstOrDefault(c=>c.Stamp==key);if(hit.Result!=null&&(!a.Bool("refresh")||DateTime.UtcNow-hit.Time<=TimeSpan.FromMinutes(1)))return ToolResult.Data(Slice(hit.Result,limit,"cached (model unchanged)"));limit=FullLimit;}
   var issues=new List<string>();var incomplete=new List<string>();var tc=new ToolContext(ctx.App,ctx.Entities,target);Dictionary<string,object>result;
   // A budget already started by a caller is reused and left running; only a budget started here
   // is cleared in finally.
   bool ownBudget=!WorkBudget.Active;if(ownBudget)WorkBudget.Start(Math.Max(1,a.Int("budget_ms",DefaultBudgetMs)));
   try{
    // The issues list is stored by reference, so entries added later still appear in the result.
    result=new Dictionary<string,object>{["generation"]=generation,["source_stamp"]=Stamp(target),["document"]=Identity(target),["configuration"]=target.ConfigurationManager.ActiveConfiguration?.Name,["active_document"]=active?.GetTitle(),["offset"]=offset,["limit"]=limit,["open_documents"]=docs.Select(d=>new{title=d.GetTitle(),path=d.GetPathName(),type=U.DocTypeName(d.GetType()),configuration=d.ConfigurationManager.ActiveConfiguration?.Name}).ToList(),["issues"]=issues};
    // A section that is over the budget or whose SolidWorks call times out is named 'incomplete'
    // and the collection carries on with the next one.
    void Safe(string name,Func<object>f){if(WorkBudget.Expired){incomplete.Add(name);return;}try{result[name]=f();}catch(TimeoutException){incomplete.Add(name);}catch(Exception e){issues.Add(name+": "+e.Message);}}
    // Runs another tool on the same target and parses the JSON text of its first content item.
    object Run(SwTool tool)=>Json.ParseObject((string)tool.Execute(tc,new Args()).Content[0]["text"]);
    // When a walk was cut the true count is unknown, so total becomes null and the section is
    // named incomplete.
    Dictionary<string,object>Page(string name,Dictionary<string,object>page,bool cut){if(!cut)return page;incomplete.Add(name);page["total"]=null;page["incomplete"]=true;return page;}
    // Reuses the selection read for the cache key instead of querying SolidWorks again.
    Safe("model",()=>Run(new GetActiveDocTool()));result["selection"]=Json.ParseObject((string)sel.Content[0]["text"]);
    // Bounded, paged reads: enough for a reliable part-mapping pass, but never a full tree/component dump.
    var assembly=target as AssemblyDoc;PartDoc part=target as PartDoc;var interfaces=new List<object>();
    // The component list is read in full, so total stays the true count even when the page
    // projection is cut.
    if(assembly!=null)Safe("components",()=>{var all=Asm.Components(assembly,false).ToList();bool cut;var items=Take(all.Skip(offset).Take(limit).Select(c=>(object)new{name=c.Name2,path=c.GetPathName(),configuration=c.ReferencedConfiguration,suppression=c.GetSuppression2(),loaded=c.GetModelDoc2()!=null,transform=U.Arr(c.Transform2?.ArrayData)}),out cut);var page=ModelContextTool.Page(all.Count,offset,limit,items);if(cut){incomplete.Add("components");page["incomplete"]=true;}return page;});
    // Both the tree walk and the page projection can be cut; either one nulls the total.
    Safe("features",()=>{bool cut;var allFeatures=Take(Tree.All(target).Where(f=>!Tree.SystemTypes.Contains(f.GetTypeName2())),out cut);bool cut2;var page=Take(allFeatures.Skip(offset).Take(limit).Select(f=>new{f.Name,type=f.GetTypeName2(),suppressed=f.IsSuppressed()}),out cut2);return Page("features",ModelContextTool.Page(allFeatures.Count,offset,limit,page),cut||cut2);});
    // Dimensions come from the dimensions tool's output and are paged without a deadline check per
    // item.
    Safe("dimensions",()=>{var list=((IEnumerable)((Dictionary<string,object>)Run(new GetDimensionsTool()))["dimensions"]).Cast<object>().ToList();return ModelContextTool.Page(list.Count,offset,limit,list.Skip(offset).Take(limit));});
    // Faces of every body are flattened in body order; only the faces on the page are described.
    if(part!=null)Safe("faces",()=>{bool cut;var all=Take((part.GetBodies2((int)swBodyType_e.swAllBodies,false)as object[]??new object[0]).OfType<Body2>().SelectMany(b=>(b.GetFaces()as object[]??new object[0]).OfType<Face2>()),out cut);bool cut2;var items=Take(all.Skip(offset).Take(limit).Select(f=>(object)ctx.Entities.DescribeFace(target,f,null)),out cut2);return Page("faces",ModelContextTool.Page(all.Count,offset,limit,items),cut||cut2);});
    // The interfaces of this model in every open assembly that contains it.
    Safe("assembly_interfaces",()=>{foreach(var asmDoc in docs.Where(d=>d is AssemblyDoc)){var all=Asm.Components((AssemblyDoc)asmDoc,false).Where(c=>SameModel(target,c)).ToList();foreach(var comp in all.Skip(offset).Take(limit)){if(WorkBudget.Expired){if(!incomplete.Contains("assembly_interfaces"))incomplete.Add("assembly_interfaces");break;}try{interfaces.Add(PartInterfacesTool.Collect(ctx,asmDoc,comp));}catch(Exception ex){issues.Add(asmDoc.GetTitle()+"/"+comp.Name2+": "+ex.Message);}}if(all.Count>offset+limit)issues.Add(asmDoc.GetTitle()+": more component instances; continue with offset "+(offset+limit));}return interfaces;});
    // Given only for parts, and not when the interface pass was stopped by the deadline.
    if(target is PartDoc&&interfaces.Count==0&&!incomplete.Contains("assembly_interfaces"))issues.Add("No containing open assembly instance found. Ask the engineer to open/select the parent assembly before inferring functional datums.");
    result["interpretation"]="Mates are evidence of contacts and constraints, not approved tolerances. Compare each instance/configuration. Ask up to three grouped clarification questions about unresolved function, loads/fit/process and standard/tolerance budget. Do not invent numerical limits.";
    Safe("dimxpert",()=>DimXpertTools.Inspect(target,ctx.Entities));
    if(incomplete.Count>0){result["incomplete"]=incomplete.Distinct().ToList();issues.Add("Time limit reached: "+string.Join(", ",incomplete.Distinct())+" not (fully) collected. Work with what is here; read a missing part with its own tool (get_feature_tree, get_dimensions with a feature, find_entities) only when the task needs it.");}
    // Any issue, including the time-limit or missing-assembly notes, turns the status to partial.
    result["status"]=issues.Count==0?"collected":"partial";
   }finally{if(ownBudget)WorkBudget.Clear();}
   // Paged requests skip caching and slicing and return the requested page as collected.
   if(offset!=0)return ToolResult.Data(result);
   // Replaces an older entry with the same key and drops the oldest when more than six remain.
   _cache.RemoveAll(c=>c.Stamp==key);_cache.Insert(0,(key,DateTime.UtcNow,result));if(_cache.Count>6)_cache.RemoveAt(_cache.Count-1);
   // The cached copy was collected at FullLimit; the caller receives the limit they asked for.
   return ToolResult.Data(Slice(result,a.Int("limit",80),"collected"));
  }

  /// <summary>
  /// Example: total 100, offset 0, limit 80 gives next_offset 80; offset 80 gives 160 &gt;= 100, so
  /// null.
  /// </summary>
  private static Dictionary<string,object> Page(int total,int offset,int limit,IEnumerable<object>items)=>new Dictionary<string,object>{["total"]=total,["next_offset"]=offset+limit>=total?(int?)null:offset+limit,["items"]=items.ToList()};

  /// <summary>Pages a large section for a later request without invalidating the full cached collection.</summary>
  internal static Dictionary<string,object> Slice(Dictionary<string,object>full,int requested,string cache){int limit=Math.Max(1,Math.Min(FullLimit,requested));var result=new Dictionary<string,object>(full)as Dictionary<string,object>;result["limit"]=limit;result["cache"]=cache;
   // Each section gets a new dictionary so the cached buckets are untouched; with total null the
   // item count decides next_offset, e.g. 250 cached items at limit 80 give next_offset 80.
   foreach(string name in new[]{"dimensions","features","faces","components"})if(full.TryGetValue(name,out var value)&&value is Dictionary<string,object>bucket&&bucket["items"]is List<object>items){int? total=bucket["total"]as int?;var page=new Dictionary<string,object>{["total"]=total,["next_offset"]=limit>=(total??items.Count)?(int?)null:limit,["items"]=items.Take(limit).ToList()};if(bucket.ContainsKey("incomplete"))page["incomplete"]=true;result[name]=page;}
   // Long interface lists are cut to the page size.
   if(full.TryGetValue("assembly_interfaces",out var ai)&&ai is List<object>list&&list.Count>limit){result["assembly_interfaces"]=list.Take(limit).ToList();
    // The collection used FullLimit, so its continuation notes read offset 250; those are dropped
    // before a note with the sliced limit is added.
    var notes=(full.TryGetValue("issues",out var ni)&&ni is List<string>nl?nl:new List<string>()).Where(i=>!i.EndsWith("more component instances; continue with offset "+FullLimit)).ToList();
    notes.Add("assembly_interfaces: more component instances; continue with offset "+limit);result["issues"]=notes;result["status"]="partial";}
   return result;}
  /// <summary>Materialises a SolidWorks enumeration until the shared deadline passes or a call times
  /// out; <paramref name="cut"/> tells whether the list stopped early.</summary>
  internal static List<T>Take<T>(IEnumerable<T>source,out bool cut){var items=new List<T>();cut=false;
   // The deadline is checked before each item; a timeout raised while enumerating keeps the items
   // already read.
   try{foreach(var item in source){if(WorkBudget.Expired){cut=true;break;}items.Add(item);}}
   catch(TimeoutException){cut=true;}
   return items;}
 }
}
