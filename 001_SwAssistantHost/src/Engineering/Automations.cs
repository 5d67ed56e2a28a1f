using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SwAssistant.Host.Engineering;

/// <summary>An input an automation declares: its C# name, label, type, default value and unit.</summary>
public record AutomationInput(string Name, string Label, string Type, string? Default, string? Unit);

/// <summary>Parameterized, shareable SolidWorks automations: the user's library, the parser for portable `.mcauto` files, and the renderer that turns one into a script.</summary>
public static class Automations
{
    public const string FileExtension = ".mcauto";

    public static readonly string[] Categories = { "Export", "Part", "Assembly", "Drawing", "Properties", "Checks", "Utilities" };

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
    private static readonly object Gate = new();
    public static readonly string[] InputTypes = { "number", "integer", "text", "bool" };

    private static string FilePath => Path.Combine(SettingsStore.Dir, "automations.json");

    /// <summary>The user's own automations, newest first.</summary>
    public static List<Automation> Mine()
    {
        // Delete and Ran call this while already holding Gate; C# lock is re-entrant, so the
        // nesting does not block.
        lock (Gate)
        {
            // A missing file, a JSON null or an unreadable file all read as an empty list.
            try { return Read(); }
            catch { return new(); }
        }
    }

    private static List<Automation> Read() =>
        File.Exists(FilePath) ? JsonSerializer.Deserialize<List<Automation>>(File.ReadAllText(FilePath), Json) ?? new() : new();

    private static void Write(List<Automation> list)
    {
        Directory.CreateDirectory(SettingsStore.Dir);
        var tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(list, Json));
        // Writing to a temp file and moving it over the old one means a reader never sees a
        // half-written list.
        File.Move(tmp, FilePath, overwrite: true);
    }

    /// <summary>Save as the user's own.</summary>
    public static Automation Save(Automation a)
    {
        lock (Gate)
        {
            a.Name = Clean(a.Name, 80, "Automation");
            a.Description = Clean(a.Description, 400, "");
            // The match ignores case but stores the canonical spelling, so "export" is saved as
            // "Export".
            a.Category = Categories.FirstOrDefault(c => c.Equals(a.Category, StringComparison.OrdinalIgnoreCase)) ?? "Utilities";
            // Invalid names are dropped, the first of any duplicate name is kept, unknown types
            // become "text", a blank label falls back to the name, and at most 12 inputs remain.
            a.Inputs = (a.Inputs ?? new())
                .Where(i => IsIdentifier(i.Name))
                .GroupBy(i => i.Name)
                .Select(g => g.First())
                .Select(i => i with { Type = InputTypes.Contains(i.Type) ? i.Type : "text", Label = Clean(i.Label, 60, i.Name) })
                .Take(12)
                .ToList();
            if (a.Source is not ("chat" or "library" or "import")) a.Source = "chat";
            a.Updated = DateTime.Now;
            var list = Read();
            var i2 = list.FindIndex(x => x.Id == a.Id);
            // New automations go to the front, which keeps the list newest first; an edited one
            // keeps its place.
            if (i2 >= 0) list[i2] = a; else list.Insert(0, a);
            Write(list);
            return a;
        }
    }

    public static bool Delete(string id)
    {
        lock (Gate)
        {
            var list = Mine();
            var removed = list.RemoveAll(x => x.Id == id) > 0;
            if (removed) Write(list);
            return removed;
        }
    }

    /// <summary>Count a run and remember how it ended, so the pane can show whether yesterday's still works.</summary>
    public static void Ran(string id, bool ok)
    {
        lock (Gate)
        {
            var list = Mine();
            var a = list.FirstOrDefault(x => x.Id == id);
            // An id that is not in the user's list is ignored and nothing is written.
            if (a is null) return;
            a.Runs++;
            a.LastRun = DateTime.Now;
            a.LastOk = ok;
            Write(list);
        }
    }

    private static string Clean(string? s, int max, string fallback)
    {
        var t = (s ?? "").Trim();
        if (t.Length == 0) return fallback;
        // The cut is trimmed again so it never ends in a space: "abc def" with max 4 gives "abc".
        return t.Length <= max ? t : t[..max].TrimEnd();
    }

    /// <summary>C# names only: these become declarations in the compiled script.</summary>
    private static bool IsIdentifier(string? name) =>
        !string.IsNullOrEmpty(name) && (char.IsLetter(name![0]) || name[0] == '_') && name.All(c => char.IsLetterOrDigit(c) || c == '_') && name.Length <= 40;

    /// <summary>
    /// Shipped automations, one `.mcauto` file each in an `Automations` folder next to the executable,
    /// ordered by category, then by name.
    /// </summary>
    public static List<Automation> Library()
    {
        var folder = Path.Combine(AppContext.BaseDirectory, "Automations");
        if (!Directory.Exists(folder)) return new();
        var found = new List<Automation>();
        foreach (var file in Directory.EnumerateFiles(folder, "*" + FileExtension).OrderBy(f => f))
        {
            try
            {
                // The "lib-" prefix is what Find uses to look an id up here rather than in the
                // user's list.
                var a = Parse(File.ReadAllText(file), "lib-" + Path.GetFileNameWithoutExtension(file));
                if (a is not null) found.Add(a);
            }
            catch { }
        }
        // Categories missing from the list sort after all known ones.
        return found.OrderBy(a => { var i = Array.IndexOf(Categories, a.Category); return i < 0 ? Categories.Length : i; }).ThenBy(a => a.Name).ToList();
    }

    /// <summary>
    /// A `.mcauto` file is `// key: value` header lines, then the script body. A header line that is not
    /// a known `// key: value` ends the headers, so a script that happens to start with a comment still imports.
    /// </summary>
    public static Automation? Parse(string text, string id)
    {
        var a = new Automation { Id = id, Source = "library" };
        var body = new StringBuilder();
        var inHeader = true;
        foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.TrimEnd();
            if (inHeader && line.StartsWith("// ", StringComparison.Ordinal))
            {
                var colon = line.IndexOf(':');
                // The colon must come after the "// " prefix, so the key is never empty. IndexOf
                // finds the first colon, so a value may contain colons: "// name: A: B" gives key
                // "name" and value "A: B".
                if (colon > 3)
                {
                    var key = line[3..colon].Trim().ToLowerInvariant();
                    var val = line[(colon + 1)..].Trim();
                    switch (key)
                    {
                        case "name": a.Name = val; continue;
                        case "category": a.Category = val; continue;
                        case "description": a.Description = (a.Description + " " + val).Trim(); continue;
                        case "input":
                            // name | type | label | default | unit
                            var parts = val.Split('|').Select(p => p.Trim()).ToArray();
                            if (parts.Length >= 3 && IsIdentifier(parts[0]))
                                a.Inputs.Add(new AutomationInput(parts[0],
                                    parts[2],
                                    parts[1],
                                    parts.Length > 3 && parts[3].Length > 0 ? parts[3] : null,
                                    parts.Length > 4 && parts[4].Length > 0 ? parts[4] : null));
                            continue;
                    }
                }
            }
            // A line that is not a known header ends the headers and is kept as the first line of
            // the body, unknown "// key:" lines included.
            inHeader = false;
            body.AppendLine(raw);
        }
        a.Code = body.ToString().Trim();
        return a.Name.Length > 0 && a.Code.Length > 0 ? a : null;
    }

    /// <summary>The script to run: the inputs declared first, with their values, then the body.</summary>
    public static string Script(Automation a, IReadOnlyDictionary<string, string> values)
    {
        var script = new StringBuilder();
        foreach (var input in a.Inputs)
        {
            values.TryGetValue(input.Name, out var raw);
            var v = (raw ?? input.Default ?? "").Trim();
            switch (input.Type)
            {
                case "number":
                    // An unparsable, NaN or infinite value falls back to the default, then to 0.
                    // "R" with the invariant culture always writes a '.' decimal point, so 2.5
                    // becomes "2.5" on every locale.
                    var num = double.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) && double.IsFinite(d)
                        ? d : (double.TryParse(input.Default ?? "0", System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d2) && double.IsFinite(d2) ? d2 : 0);
                    script.Append("double ").Append(input.Name).Append(" = ").Append(num.ToString("R", System.Globalization.CultureInfo.InvariantCulture)).AppendLine(";");
                    break;
                case "integer":
                    // A value outside the int range fails to parse and falls back the same way.
                    var n = int.TryParse(v, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var i1) ? i1
                        : (int.TryParse(input.Default ?? "0", System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var i2) ? i2 : 0);
                    script.Append("int ").Append(input.Name).Append(" = ").Append(n.ToString(System.Globalization.CultureInfo.InvariantCulture)).AppendLine(";");
                    break;
                case "bool":
                    // The match is exact and case-sensitive: "True", "on" or an empty value all
                    // give false.
                    script.Append("bool ").Append(input.Name).Append(" = ").Append(v is "true" or "1" or "yes" ? "true" : "false").AppendLine(";");
                    break;
                default:
                    // Verbatim string, doubled quotes, so a value cannot close the literal early.
                    script.Append("string ").Append(input.Name).Append(" = @\"").Append(v.Replace("\"", "\"\"")).AppendLine("\";");
                    break;
            }
        }
        return script.Append(a.Code).ToString();
    }

    /// <summary>
    /// Lifts the code's own declaration of each input out of the code: the line is removed, the input takes the
    /// declared type, and the declared value becomes its default if it had none. Inputs the code does not
    /// declare on a line of their own are kept as they are.
    /// </summary>
    public static (string Code, List<AutomationInput> Inputs) WithoutDeclarations(string code, IEnumerable<AutomationInput> inputs)
    {
        var kept = new List<AutomationInput>();
        foreach (var input in inputs.Where(i => IsIdentifier(i.Name)))
        {
            // The name goes into the pattern unescaped; IsIdentifier admits only letters, digits
            // and underscores, so it adds no regex syntax. Only the first declaration on a line of
            // its own is matched, and its trailing // comment and line break are removed with it.
            var m = Regex.Match(code,
                @"^[ \t]*(?:const[ \t]+)?(?<type>double|float|decimal|int|long|string|bool|var)[ \t]+" + input.Name +
                @"[ \t]*=[ \t]*(?<value>@?""(?:[^""]|"""")*""|[^;\r\n]*?)[ \t]*;[ \t]*(?://[^\r\n]*)?(?:\r?\n|$)",
                RegexOptions.Multiline);
            if (!m.Success) { kept.Add(input); continue; }
            code = code.Remove(m.Index, m.Length);
            var raw = m.Groups["value"].Value.Trim();
            if (raw.StartsWith("@\"")) raw = raw[2..^1].Replace("\"\"", "\"");
            else if (raw.StartsWith("\"")) raw = Regex.Unescape(raw[1..^1]);
            var type = m.Groups["type"].Value switch
            {
                "bool" => "bool", "int" or "long" => "integer", "string" => "text", "var" => input.Type, _ => "number",
            };
            var lifted = input with { Type = type };
            // Numeric suffixes are dropped so the default parses in Script: "2.5f" becomes "2.5"
            // and "10L" becomes "10".
            if (type is "number" or "integer") raw = raw.TrimEnd('d', 'D', 'f', 'F', 'm', 'M', 'L', 'l');
            // A default the input already has wins over the one in the code.
            if (lifted.Default is null && raw.Length > 0) lifted = lifted with { Default = raw };
            kept.Add(lifted);
        }
        return (code.Trim(), kept);
    }

    /// <summary>By id wherever it lives: the shipped library for `lib-` ids, otherwise the user's own.</summary>
    public static Automation? Find(string? id) =>
        string.IsNullOrEmpty(id) ? null : id.StartsWith("lib-", StringComparison.Ordinal) ? Library().FirstOrDefault(a => a.Id == id) : Mine().FirstOrDefault(a => a.Id == id);

    /// <summary>The result and log of a successful run, or the first lines of a failure.</summary>
    public static (string Result, List<string> Log) Output(string text, bool ok)
    {
        if (!ok) // a failure is the first non-empty lines of the output
        {
            // A failure keeps at most four non-blank lines, joined with spaces and cut at 400
            // characters.
            var lines = text.Replace("\r", "").Split('\n').Where(l => l.Trim().Length > 0).Take(4).ToList();
            var joined = string.Join(" ", lines);
            return (joined.Length > 400 ? joined[..400] + "…" : joined, new());
        }
        try
        {
            using var doc = JsonDocument.Parse(text);
            var result = doc.RootElement.TryGetProperty("result", out var o) && o.ValueKind == JsonValueKind.String ? o.GetString() ?? "" : "";
            var log = doc.RootElement.TryGetProperty("log", out var l) && l.ValueKind == JsonValueKind.Array
                ? l.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() ?? "" : x.ToString()).Where(x => x.Length > 0).ToList()
                : new List<string>();
            return (result, log);
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException) { return (text.Length > 600 ? text[..600] + "…" : text, new List<string>()); }
    }

    /// <summary>One header per line, the script after a blank line: a text file someone can read and a model can write.</summary>
    public static string ToFile(Automation a)
    {
        var s = new StringBuilder();
        s.Append("// name: ").AppendLine(OneLine(a.Name));
        s.Append("// category: ").AppendLine(OneLine(a.Category));
        if (OneLine(a.Description).Length > 0) s.Append("// description: ").AppendLine(OneLine(a.Description));
        foreach (var input in a.Inputs)
            s.Append("// input: ").Append(input.Name).Append(" | ").Append(input.Type).Append(" | ").Append(OneLine(input.Label).Replace('|', '/')).Append(" | ")
             .Append(OneLine(input.Default).Replace('|', '/')).Append(" | ").AppendLine(OneLine(input.Unit).Replace('|', '/'));
        // The blank line ends the headers; Parse trims it off the body.
        return s.AppendLine().AppendLine(a.Code).ToString();
    }

    /// <summary>A shared file becomes the user's own automation, not a shipped one.</summary>
    public static Automation? FromFile(string text)
    {
        // Twelve hex characters can never begin with "lib-", so Find always routes an imported id
        // to the user's list.
        var a = Parse(text, Guid.NewGuid().ToString("N")[..12]);
        if (a is null) return null;
        a.Source = "import";
        a.Created = a.Updated = DateTime.Now;
        return a;
    }

    /// <summary>Whitespace collapsed to single spaces, so a value fits on one header line.</summary>
    internal static string OneLine(string? s) => Regex.Replace(s ?? "", @"\s+", " ").Trim();
}
