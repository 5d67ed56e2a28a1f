using System.Text.Json;
using System.Text.RegularExpressions;

namespace SwAssistant.Host.Agent;

/// <summary>Server-side conversation metadata. The API does not have a server-side history id;
/// the messages array belongs to this app.</summary>
public sealed class ConversationState
{
    /// <summary>The id the client echoes with every request.</summary>
    public string Id { get; set; } = "";

    /// <summary>A short sidebar title, taken from the first message.</summary>
    public string Title { get; set; } = "";

    /// <summary>When created.</summary>
    public DateTime Created { get; set; }

    /// <summary>When last used, on which an idle timeout is measured.</summary>
    public DateTime Updated { get; set; }

    /// <summary>The active project folder, where the engineer's terms live.</summary>
    public string? Project { get; set; }

    /// <summary>What the assistant said last, so a follow-up can refer to it ("agree"
    /// after "I suggest turning 0.05 into the heating power") and be understood.</summary>
    public List<string[]> Digest { get; set; } = [];

    /// <summary>A plan awaiting its explicit confirmation.</summary>
    public PendingState? Pending { get; set; }

    /// <summary>Where an agreed task stopped, so a reply can take it up at the step it was on instead of back at the start.</summary>
    public ResumeState? Resume { get; set; }

    /// <summary>A visual task waiting for the engineer's approval of the concrete before/after proof.</summary>
    public VisionState? Vision { get; set; }

    /// <summary>What this model was seen to get wrong in this conversation, kept so the same
    /// mistake is not paid for twice over a long task. Survives trimming and loading.</summary>
    public List<string> Mistakes { get; set; } = [];

    /// <summary>How many messages are in this conversation's request.</summary>
    public int Messages { get; set; }
}

/// <summary>A generated-script editor's pixel examination, persisted with its concrete artifacts.
/// Visual review determines acceptance; this is only a human summary of that stored proof.</summary>
public sealed class VisionState
{
    public string Id { get; set; } = "";
    public string Request { get; set; } = "";
    public List<UserImage> Images { get; set; } = [];
    public List<UserImage> Shots { get; set; } = [];
    public List<UserImage> Versions { get; set; } = [];
    public List<string> Feedback { get; set; } = [];
    public List<UserImage> Angles { get; set; } = [];
    public List<string> AngleLabels { get; set; } = [];
    public bool AnglesShown { get; set; }
}

/// <summary>Exactly where a dialogue stopped, so the reply resumes it.
///   review  - the plan was shown and not confirmed; its findings stand until the work changes.
///   blocked - the build could not finish (a tool block, an unlicensed feature) and is waiting on the engineer.
///   stopped - paused on request; context and the host's current state are kept.</summary>
public sealed class ResumeState
{
    /// <summary>The stage above.</summary>
    public string Stage { get; set; } = "";
    /// <summary>Withheld when a conversation copy is shared; the stage alone is enough to resume.</summary>
    public string Request { get; set; } = "";
    /// <summary>Only if vision attached one to the interrupted turn.</summary>
    public List<UserImage> Images { get; set; } = [];
    /// <summary>The plan to resume from, when there is one.</summary>
    public JsonElement? Plan { get; set; }
    /// <summary>Present-tense trace lines at the moment it stopped.</summary>
    public List<string> Log { get; set; } = [];
    /// <summary>The summary text shown with a review.</summary>
    public string Summary { get; set; } = "";
    /// <summary>Remembered for new_cad_session, modify_part and new_assembly.</summary>
    public string? ApprovalNotes { get; set; }
    /// <summary>Why it stopped, as the engineer saw it.</summary>
    public string Reason { get; set; } = "";
    /// <summary>Reference images confirmed while this step was blocked, restored on the retry.</summary>
    public UserImage? Vision { get; set; }
    public List<UserImage> VisionAngles { get; set; } = [];
}

/// <summary>A proposed job held between "here is what I propose to do" and the engineer's
/// <c>confirm</c>, so an answer about the current model is never mistaken for permission.</summary>
public sealed class PendingState
{
    /// <summary>Withheld when a conversation copy is shared; status, count and plan stay.</summary>
    public string Request { get; set; } = "";
    /// <summary>Only when vision attached one to the original request.</summary>
    public List<UserImage> Images { get; set; } = [];

    /// <summary>The proposed plan, so an edit runs against what the engineer saw.</summary>
    public JsonElement Plan { get; set; }

    /// <summary>How many revisions this proposal has had (1 is the first).</summary>
    public int Version { get; set; } = 1;

    /// <summary>The reasoning chain of the revision behind this card, so a further revision
    /// sees what was said and why, rather than starting (or answering) like a first time.</summary>
    public List<string> Discussion { get; set; } = [];

    /// <summary>Reviewer findings recorded against this exact plan or execution history.</summary>
    public List<string> Findings { get; set; } = [];

    /// <summary>The reference image, retained so a confirmation later in the conversation can
    /// build the right thing without an extra step.</summary>
    public UserImage? Vision { get; set; }
    public List<UserImage> VisionAngles { get; set; } = [];

    public string Id { get; set; } = "";
}

/// <summary>Conversation persistence: one day of work survives a window close or crash.</summary>
public static class ConversationStore
{
    public static string Folder => Path.Combine(SettingsStore.Dir, "conversations");

    /// <summary>
    /// Append, Save and Delete share this lock. List and Load read without it, and Save's rename is
    /// what keeps them from seeing a partial metadata file.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Web defaults write camelCase names and read property names case-insensitively. Writing and
    /// reading must use these same options.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = false };

    /// <summary>
    /// Keeps only letters, digits, '-' and '_', so an id cannot reach outside the folder. Ids that
    /// differ only in dropped characters share one file.
    /// </summary>
    private static string Safe(string id) => new(id.Where(c => char.IsLetterOrDigit(c) || c is '-' or '_').ToArray());

    /// <summary>Append events. One line each, so an interrupted write costs at most one line.</summary>
    public static void Append(string id, IEnumerable<string> events)
    {
        lock (Gate)
        {
            Directory.CreateDirectory(Folder);
            // Each event gets a trailing newline. An event that itself contains a line break would
            // be read back as several lines.
            File.AppendAllLines(Path.Combine(Folder, Safe(id) + ".jsonl"), events);
        }
    }

    /// <summary>Write the metadata file: write-then-rename, so it is never half-written.</summary>
    public static void Save(ConversationState state)
    {
        lock (Gate)
        {
            Directory.CreateDirectory(Folder);
            string path = Path.Combine(Folder, Safe(state.Id) + ".json");
            // A crash here leaves only the .tmp file, and the previous .json stays whole.
            File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(state, Options));
            File.Move(path + ".tmp", path, overwrite: true);
        }
    }

    /// <summary>The past conversations, most recently used first.</summary>
    public static List<ConversationState> List(int max = 50)
    {
        if (!Directory.Exists(Folder)) return [];
        var directory = new DirectoryInfo(Folder);
        var found = new List<ConversationState>();
        // Files are chosen by write time, and max is applied before parsing. Unreadable files
        // still use up slots, so fewer than max may come back.
        foreach (var file in directory.GetFiles("*.json").OrderByDescending(f => f.LastWriteTimeUtc).Take(max))
        {
            try
            {
                var s = JsonSerializer.Deserialize<ConversationState>(File.ReadAllText(file.FullName), Options);
                // Files that fail to parse or lack an Id are skipped rather than failing the whole
                // list.
                if (s is null || s.Id.Length == 0) continue;
                // This is a trimmed copy. Digest, mistakes, resume and vision are dropped, and
                // Pending keeps only Id and Version, so no request text, plan or image leaves
                // through the list.
                found.Add(new ConversationState { Id = s.Id, Title = s.Title, Created = s.Created, Updated = s.Updated, Project = s.Project, Messages = s.Messages, Pending = s.Pending is null ? null : new PendingState { Id = s.Pending.Id, Version = s.Pending.Version } });
            }
            catch {}
        }
        // Ordered by Updated, which can differ from the write-time order used to choose the files.
        return found.OrderByDescending(s => s.Updated).ToList();
    }

    /// <summary>One conversation's metadata and its event lines, or null.</summary>
    public static (ConversationState Conversation, List<string> Events)? Load(string id)
    {
        string metaPath = Path.Combine(Folder, Safe(id) + ".json");
        if (!File.Exists(metaPath)) return null;
        // Unlike List, a corrupt metadata file throws here instead of being skipped, and no lock
        // is taken.
        ConversationState? state = JsonSerializer.Deserialize<ConversationState>(File.ReadAllText(metaPath), Options);
        if (state is null) return null;
        string log = Path.Combine(Folder, Safe(id) + ".jsonl");
        // A missing log gives an empty list, and blank lines are dropped.
        var lines = File.Exists(log) ? File.ReadAllLines(log).Where(l => l.Length > 0).ToList() : [];
        return (state, lines);
    }

    /// <summary>Remove one conversation from the list. The event log is moved, not deleted,
    /// so an accidental click is recoverable.</summary>
    public static void Delete(string id)
    {
        lock (Gate)
        {
            // The trash sits inside Folder, but GetFiles searches only the top folder, so List
            // never shows deleted conversations.
            string trash = Path.Combine(Folder, "deleted");
            Directory.CreateDirectory(trash);
            foreach (string ext in new[] { ".json", ".jsonl" })
            {
                string path = Path.Combine(Folder, Safe(id) + ext);
                // Because of overwrite, deleting an id a second time replaces the earlier trash
                // copy.
                if (File.Exists(path)) File.Move(path, Path.Combine(trash, Safe(id) + ext), overwrite: true);
            }
        }
    }

    /// <summary>A sidebar title from the first user message.</summary>
    public static string TitleFrom(string text)
    {
        // Null counts as empty. Every run of spaces, tabs or line breaks becomes one space.
        var one = string.Join(" ", (text ?? "").Split([' ', '\n', '\r', '\t'], StringSplitOptions.RemoveEmptyEntries));
        // When nothing is left, the title is "(attachments)". Longer text keeps the first 70
        // characters, trims trailing spaces and appends an ellipsis, so a 100-character message
        // becomes at most 71 characters.
        return one.Length == 0 ? "(attachments)" : one.Length <= 70 ? one : one[..70].TrimEnd() + "…";
    }
}

/// <summary>Where approved work lands. Stored on the plan; a plan without one leaves document creation unrestricted.</summary>
public static class DocumentTarget
{
    public const string EditExisting = "edit_existing";
    public const string NewDocument = "new_document";
    public const string ComparisonCopy = "comparison_copy";
    /// <summary>
    /// Of accepts only these values, and any other string counts as no target.
    /// </summary>
    public static readonly string[] All = [EditExisting, NewDocument, ComparisonCopy];

    /// <summary>Script calls that would mint a document. Moving or renaming a file on disk is not one,
    /// so this looks for the callable form - a name followed by an argument list.</summary>
    private static readonly Regex ScriptCreates = new(@"\b(NewDocument|NewPart|NewAssembly|NewDrawing2?|SaveAs\d*|CopyDocument|CopyFile|File\.Copy)\s*\(", RegexOptions.Compiled);

    /// <summary>The plan's target, or null when the planner did not state one (an old conversation).</summary>
    public static string? Of(JsonElement? plan)
    {
        // A null or non-object plan has no target.
        if (plan is not { ValueKind: JsonValueKind.Object } p) return null;
        // A missing, non-string or unknown value gives null, which Refuse treats as unrestricted.
        return p.TryGetProperty("document_target", out var value)
            && value.ValueKind == JsonValueKind.String && All.Contains(value.GetString()) ? value.GetString() : null;
    }

    public static string Describe(string? target) => target switch
    {
        EditExisting => "edit the existing file(s) in place - no new documents, no Save As copies",
        NewDocument => "create new document(s)",
        ComparisonCopy => "keep the original and make a copy to compare against it",
        _ => "not set",
    };

    /// <summary>The plan with its target stated, so the decision is explicit rather than left to the
    /// first tool call that saves.</summary>
    public static JsonElement With(JsonElement plan, string target)
    {
        // Round-trips through raw text because JsonElement is read-only. plan must be an object or
        // AsObject throws. An existing target is overwritten, and the input element is left
        // unchanged.
        var obj = System.Text.Json.Nodes.JsonNode.Parse(plan.GetRawText())!.AsObject();
        obj["document_target"] = target;
        return JsonSerializer.SerializeToElement(obj);
    }

    /// <summary>A reason to refuse a creating tool or save under an approved edit plan, or null.
    /// The call must be stopped before it runs.</summary>
    public static string? Refuse(string? target, string tool, JsonElement input)
    {
        // Only an edit_existing plan restricts anything; null and other targets allow every tool.
        if (target != EditExisting) return null;
        // NewDocument here is the constant "new_document", matched as a tool name. save_document
        // is refused only with a non-empty file_name, a Save As, so a plain save passes. Scripts
        // are refused when the case-sensitive pattern finds a creating call.
        bool creates = tool switch
        {
            NewDocument or "create_drawing" or "drawing_build" => true,
            "save_document" => input.ValueKind == JsonValueKind.Object
                && input.TryGetProperty("file_name", out var n) && n.ValueKind == JsonValueKind.String && n.GetString()!.Length > 0,
            "run_csharp_script" => input.ValueKind == JsonValueKind.Object
                && input.TryGetProperty("code", out var code) && code.ValueKind == JsonValueKind.String
                && ScriptCreates.IsMatch(code.GetString()!),
            _ => false,
        };
        // The message names the permitted path, editing in place and then save_document without
        // file_name, so the next call can comply.
        return creates ? "Refused: the approved plan EDITS THE EXISTING FILE(S) - no new documents and no "
            + "Save As copies. Make the change in the open document: edit the existing features/views/annotations, "
            + "delete what is wrong, add what is missing, then save_document without file_name. If a new file is "
            + "truly required, stop and say why - only the engineer can change this on the plan card." : null;
    }
}
