using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using SwAssistant.Host.AI;
using SwAssistant.Host.Bridge;
using SwAssistant.Host.Config;
using SwAssistant.Host.Engineering;
using SwAssistant.Host.Protocol;
using SwAssistant.Host.Tools;

namespace SwAssistant.Host.Agent;

public sealed partial class AgentSession
{
    /// <summary>
    /// A reading with what belongs to this build's own documents taken out, so only the findings and
    /// interferences on the rest of the model remain; its facts are left empty.
    /// </summary>
    internal CheckReading ForeignBaseline(CheckReading now)
    {
        HashSet<string> own,made;
        lock(_ownFiles){
            // Both sets are copied under the lock so the matching below runs without holding it.
            own=_ownFiles.ToHashSet(StringComparer.OrdinalIgnoreCase);
            made=_madeFiles.Count>0?_madeFiles.ToHashSet(StringComparer.OrdinalIgnoreCase):own;
        }
        // A pair is dropped when either component name contains any made file name, so an own part
        // clashing with a foreign one is removed too; made falls back to all own files when
        // nothing was made.
        var pairs=now.Pairs.Where(p=>!made.Any(m=>p.Contains(m,StringComparison.OrdinalIgnoreCase))).ToList();
        int dropped=now.Pairs.Count-pairs.Count;
        // The interference count shrinks by the pairs dropped and is floored at zero, e.g. 5
        // interferences with 2 own pairs removed leaves 3.
        return new(now.Type,now.Title,now.Findings.Where(f=>!own.Any(o=>f.Key.Contains(o,StringComparison.OrdinalIgnoreCase))).ToList(),new List<string>(),pairs,Math.Max(0,now.Interferences-dropped),now.SketchesListed);
    }

    private async Task<CheckReading?> ReadChecksAsync(CancellationToken ct, bool baseline = false)
    {
        var active=Unwrap(await Dispatch("get_active_doc",new{},ct));
        var type=active?["type"]?.GetValue<string>();
        if(type is null) return null;
        var title=active?["title"]?.GetValue<string>()??"the active document";
        // rebuild first (a baseline skips it): its errors and the under-defined sketches it lists feed the checks below
        var rebuilt=baseline?null:Unwrap(await Dispatch("rebuild",new{},ct));
        var findings=new List<(string Key,string Text)>();   // Key identifies the finding so a fix can be seen in the next reading
        var facts=new List<string>();
        var pairs=new List<string>();   // component pairs that interfere, not just how many
        int interferences=0;
        if(rebuilt?["rebuild_errors"] is JsonArray errs){
            // The error text, cut to 400 characters, is the key, so changed wording reads as a new
            // finding even if the count is the same.
            if(errs.Count>0) findings.Add(("rebuild:"+Cut(errs.ToJsonString(),400),$"{title}: {errs.Count} rebuild error(s) - {Cut(errs.ToJsonString(),400)}"));
            else facts.Add(title+" rebuilds without errors");
        }
        if(type=="assembly"){
            var components=Unwrap(await Dispatch("list_components",new{},ct));
            if(components?["components"] is JsonArray cs){
                facts.Add($"{cs.Count} components");
                foreach(var c in cs.Where(c=>c?["is_fixed"]?.GetValue<bool>()==true))
                    findings.Add(("fixed:"+c?["name"],$"component {c?["name"]} is FIXED - the modelling standard wants it mated (base part: origin to origin; others: to the base part)"));
            }
            var mates=Unwrap(await Dispatch("get_mates",new{},ct));
            if(mates?["mates"] is JsonArray ms){
                facts.Add($"{ms.Count} mates");
                foreach(var m in ms.Where(m=>m?["error"]!=null))
                    findings.Add(("mate:"+m?["name"],$"mate {m?["name"]} has an error: {m?["error"]}"));
            }
            // a baseline of a large assembly skips the interference check: asking SolidWorks for every pair
            // is where the long minutes went
            var n=components?["components"] as JsonArray;
            // Only a baseline skips it, and only above 60 components; a null count afterwards adds
            // neither an interference nor a "no interference" fact.
            bool cheaper=baseline && n!=null && n.Count>60;
            var inter=cheaper?null:Unwrap(await Dispatch("check_interference",new{all=false},ct));
            var count=inter?["interference_count"]?.GetValue<int>();
            if(count is >0){
                interferences=count.Value;
                if(inter?["interferences"] is JsonArray pj)
                    foreach(var pair in pj) if(pair?["components"] is JsonArray c) pairs.Add(string.Join(" / ",c.Select(x=>x?.ToString()??"").OrderBy(x=>x,StringComparer.OrdinalIgnoreCase)));
            }else if(count==0) facts.Add("no interference");
        }
        bool sketchesListed=false;
        // With a baseline there is no rebuild result, so sketchesListed stays false and no sketch
        // findings are recorded.
        if(rebuilt?["under_defined_sketches"] is JsonArray us){
            sketchesListed=true;
            foreach(var s in us) findings.Add(("sketch:"+s,$"sketch {s} is under-defined (the standard: fully defined from the origin by relations and dimensions)"));
            if(us.Count==0) facts.Add("all sketches fully defined");
        }
        return new(type,title,findings,facts,pairs,interferences,sketchesListed);
    }

    /// <summary>
    /// Whether a sketch finding belongs to this build. True when nothing has been tracked yet; otherwise true
    /// only for a sketch in a file this build made or a sketch this build made. A bare sketch name is taken
    /// to be in the active document.
    /// </summary>
    internal bool OwnSketch(string key, string activeTitle)
    {
        var s=key.StartsWith("sketch:",StringComparison.Ordinal) ? key["sketch:".Length..] : key;
        // The last " in " splits name from document, so a sketch name that itself contains " in "
        // still keeps its full name.
        var i=s.LastIndexOf(" in ",StringComparison.Ordinal);
        var name=(i<0 ? s : s[..i]).Trim();
        var doc=System.IO.Path.GetFileNameWithoutExtension((i<0 ? activeTitle : s[(i+4)..]).Trim());
        lock(_ownFiles)
            if(_madeFiles.Count==0 && _madeSketches.Count==0 && _changedDocs.Count==0) return true;  // no tracking recorded
            else return _madeFiles.Contains(doc) || _madeSketches.Contains(name);
    }

    /// <summary>
    /// Remember the document the request started on and, the first time a document comes up, read its
    /// checks as they were before the build, so findings that were already there are not counted against it.
    /// </summary>
    private async Task EnsureBaselineAsync(CancellationToken ct)
    {
        if(!SolidWorksToolsAvailable) return;
        try{
            var a=FromBridge(await _bridge.CallToolAsync("get_active_doc",JsonSerializer.SerializeToElement(new{}),"approved",ct));
            if(a.IsError) return;
            var a2=JsonNode.Parse(string.Join("\n",a.Content.OfType<TextItem>().Select(t=>t.Text)));
            var title=a2?["title"]?.GetValue<string>();
            if(string.IsNullOrEmpty(title)) return;
            _requestDoc=(title,a2?["type"]?.GetValue<string>()??"");
            // The baseline is fixed by the first pass on a title; later passes only update
            // _requestDoc.
            lock(_baselines) if(_baselines.ContainsKey(title)) return;  // already have one, decided on the first pass
            // The title stored is the one this reading returns, which may differ from the title
            // checked above if the active document changed in between.
            var pre=await ReadChecksAsync(ct,baseline:true);   // baseline: no rebuild, and no interference check on a large assembly
            if(pre is null) return;
            lock(_baselines) _baselines.TryAdd(pre.Title,pre);
            if(pre.Findings.Count+pre.Interferences>0) RunTrace.Append(ConversationId,"app","measured",0,"(baseline)",false,0,$"{pre.Title}: {pre.Findings.Count} finding(s) and {pre.Interferences} interference(s) were there before this build - not counted against it");
        }catch(OperationCanceledException){throw;}catch{ /* best effort - checks bracket what they can see */ }
    }

    internal static (List<string> Findings, List<string> Facts) NewFindings(CheckReading now, CheckReading? before)
    {
        var findings=new List<string>();
        var facts=now.Facts.ToList();
        // With no baseline every finding counts as new.
        var known=before?.Findings.Select(f=>f.Key).ToHashSet(StringComparer.OrdinalIgnoreCase)??[];
        findings.AddRange(now.Findings.Where(f=>!known.Contains(f.Key)).Select(f=>f.Text));
        int preExisting=now.Findings.Count(f=>known.Contains(f.Key));
        // a blocking interference is a NEW finding only when its pair is not already there or the count grew
        if(now.Interferences>0){
            var knownPairs=before?.Pairs.ToHashSet(StringComparer.OrdinalIgnoreCase)??[];
            var appeared=now.Pairs.Where(p=>!knownPairs.Contains(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // A count that grew flags new interferences even when every pair name was seen before;
            // the larger of the two numbers is reported.
            int delta=now.Interferences-(before?.Interferences??0);
            if(before is null || appeared.Count>0 || delta>0)
                findings.Add((before is null ? $"{now.Interferences} interference(s) between components - " : $"{System.Math.Max(appeared.Count,delta)} NEW interference(s) between components since the build started - ") + Cut(string.Join("; ",before is not null && appeared.Count>0?appeared:now.Pairs.Distinct()),500));
            else facts.Add($"no new interference ({now.Interferences} were there before the build)");
        }
        if(preExisting>0) facts.Add($"{preExisting} finding(s) that were there before the build are not counted (fixed components / sketches / mates of the existing model)");
        return (findings,facts);
    }

    /// <summary>Back to the document the request came in on: the model may have closed it or left a new one open, and then its own later tools (and rectify) target that instead.</summary>
    private async Task ReturnToRequestDocAsync(CancellationToken ct)
    {
        // Only a request that began on an existing assembly is returned to; a request that made a
        // new assembly stays where it ends.
        if(!SolidWorksToolsAvailable || _newAssemblyThisRequest || _requestDoc is not {} asked || asked.Type!="assembly") return;
        try{
            var cur=FromBridge(await _bridge.CallToolAsync("get_active_doc",JsonSerializer.SerializeToElement(new{}),"approved",ct));
            var now=cur.IsError?null:JsonNode.Parse(string.Join("\n",cur.Content.OfType<TextItem>().Select(t=>t.Text)))?["title"]?.GetValue<string>();
            if(now is null || string.Equals(now,asked.Title,StringComparison.OrdinalIgnoreCase)) return;
            // The result is ignored; a failure to reopen leaves the current document in front.
            await _bridge.CallToolAsync("open_document",JsonSerializer.SerializeToElement(new{title=asked.Title}),"approved",ct);
        }catch(OperationCanceledException){throw;}catch{ /* best effort */ }
    }

    /// <summary>Sketches measured findings name as open, grouped by the document they are in.</summary>
    internal static Dictionary<string,List<string>> OpenSketches(IEnumerable<string> findings)
    {
        var r=new Dictionary<string,List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach(var f in findings){
            var m=OpenSketch.Match(f);
            if(!m.Success) continue;
            // A finding without a file goes under the empty key, which later means the active
            // document.
            var file=m.Groups["file"].Success?m.Groups["file"].Value.Trim():"";
            if(!r.TryGetValue(file,out var list)) r[file]=list=[];
            list.Add(m.Groups["name"].Value.Trim());
        }
        return r;
    }

    /// <summary>
    /// Fully define the sketches the measured checks named as under-defined, one document at a time, then go
    /// back to the document that was in front. Returns true when at least one sketch was defined.
    /// </summary>
    private async Task<bool> DefineSketchesAsync(Measured measured,IAgentUi ui,CancellationToken ct)
    {
        async Task<(JsonNode? Node,string Text,bool Error)> Call(string tool,object args)
        {
            var output=FromBridge(await _bridge.CallToolAsync(tool,JsonSerializer.SerializeToElement(args),"approved",ct));
            var text=string.Join("\n",output.Content.OfType<TextItem>().Select(t=>t.Text));
            if(output.IsError) return (null,text,true);
            try{ return (JsonNode.Parse(text),text,false); }catch(JsonException){ return (null,text,false); }
        }
        if(_noDefineTool || !SolidWorksToolsAvailable || !measured.Ran) return false;
        var open=OpenSketches(measured.Findings);
        if(open.Count==0) return false;
        var id="define_"+Guid.NewGuid().ToString("N")[..8];
        // only the count goes into the tool call
        int n=open.Values.Sum(v=>v.Count);
        ui.Emit(new{type="tool_call",id,name="define_sketches",input=new{sketches=n},source="app"});
        ui.Emit(new{type="activity",text=$"Fully defining {n} sketch(es) from the origin (no AI)"});
        var active=await Call("get_active_doc",new{});
        var front=active.Node?["title"]?.GetValue<string>();
        var lines=new List<string>();int defined=0;
        var cur=front;
        foreach(var (file,names) in open){
            // The document (the original front one for a bare sketch) is opened only when it is not already in front.
            var target=file.Length>0?file:front;
            bool swapped=target!=null && !string.Equals(target,cur,StringComparison.OrdinalIgnoreCase);
            if(swapped && (await Call("open_document",new{title=target})).Error) {lines.Add(target+": could not be opened");continue;}
            if(swapped) cur=target;
            var (r,call,err)=await Call("define_sketches",new{sketches=names});
            if(err){
                // an old bridge build has no define_sketches at all: stop asking for a tool that is not there,
                // and let edit_model do it with the measured geometry
                if(call.Contains("define_sketches",StringComparison.OrdinalIgnoreCase) && (call.Contains("nknown",StringComparison.Ordinal)||call.Contains("not found",StringComparison.OrdinalIgnoreCase))) _noDefineTool=true;
                lines.Add((file.Length>0?file:"active part")+": "+call);
                // Once the tool is known to be missing the remaining documents are skipped; any
                // other error moves on to the next document.
                if(_noDefineTool) break;continue;
            }
            // A result without a count is taken as none defined, so a document never adds more
            // than it was asked for.
            int left=r?["still_under_defined"]?.GetValue<int>()??names.Count;
            defined+=names.Count-left;
            lines.Add((file.Length>0?file:(r?["document"]?.GetValue<string>()??"active part"))+": "+(names.Count-left)+" of "+names.Count+" sketch(es) fully defined");
            // recorded as a document this build changed, by its file-name stem
            lock(_ownFiles) _changedDocs.Add(System.IO.Path.GetFileNameWithoutExtension(file.Length>0?file:(r?["document"]?.GetValue<string>()??"")));
        }
        // Returns to the front document even when it was never left, which is harmless since it is
        // already open.
        if(front!=null) await Call("open_document",new{title=front});
        var summary=string.Join("; ",lines);
        ui.Emit(new{type="tool_result",id,is_error=defined==0,content=summary,files=Array.Empty<string>()});
        RunTrace.Append(ConversationId,"app","-",0,"define_sketches",defined==0,0,summary);
        lock(_buildLog)_buildLog.Add("- define_sketches (app) → "+summary);
        // Saving happens only when something changed.
        if(defined>0) await SaveOwnDocumentsAsync(ui,ct);
        return defined>0;
    }


    // ---- small helpers ------------------------------------------------------------

    private static string Cut(string s,int n)=>s.Length>n?s[..n]+"…":s;

    /// <summary>The plan's assumed parameters and its answered questions, as a list the user can correct.</summary>
    private static string Assumptions(JsonElement plan)
    {
        var lines=Params(plan).Where(p=>p.Item4=="assumed")
            .Select(p=>$"- {p.Item1}: {p.Item2} {p.Item3}{(p.Item5.Length>0?" - "+p.Item5:"")}".TrimEnd()).ToList();
        lines.AddRange(Questions(plan).Select(q=>"- "+q.Item1+" I went with: "+(q.Item2.Length>0?q.Item2:"my own judgement")));
        // An empty plan gives an empty string so nothing is appended to the reply.
        return lines.Count==0?"":"\n\n**Assumptions I made** (tell me which to change):\n"+string.Join("\n",lines);
    }

    private string Timing()
    {
        var t=_clock.Render();
        return string.IsNullOrEmpty(t)?"":"\n\n"+t;
    }

    /// <summary>
    /// The two named providers get a 64000 cap; every other provider gets 32000.
    /// </summary>
    internal static int QuickCap(ModelInfo model)=>model.Provider is "anthropic" or "openai" ? 64000 : 32000;

    /// <summary>The first other builder model whose provider is usable and that is not known to be unhealthy.</summary>
    private ModelInfo? AnotherQuickModel(ModelInfo current)=>
        TaskProfiles.StrongBuilder.Concat(TaskProfiles.Builder)
            .Where(id=>id!=current.Id && Usable(Models.ProviderOf(id)) && (!ModelHealth.Known(id,out var healthy) || healthy))
            .Select(id=>Models.Get(id))
            .FirstOrDefault();

    /// <summary>
    /// The facts block of a finished calculation: a title line and labelled lines (inputs, reasoning,
    /// calculation, result, how it is used in the design), with empty ones left out.
    /// </summary>
    internal static string CalculationBlock(int number,string title,string inputs,string reasoning,string equation,string result,string decision)
    {
        // A trailing period is cut from the title so the bold heading does not end in ".".
        var sb=new StringBuilder($"**Calculation {number}: {title.Trim().TrimEnd('.')}**\n");
        void Line(string label,string text){if(!string.IsNullOrWhiteSpace(text)) sb.Append($"- **{label}:** {text.Trim()}\n");}
        Line("Inputs",inputs);
        Line("Reasoning",reasoning);
        Line("Calculation",equation);
        Line("Result",result);
        Line("Used in the design",decision);
        // TrimEnd drops the last newline; a calculation with only a title yields just the heading.
        return sb.ToString().TrimEnd();
    }
}
