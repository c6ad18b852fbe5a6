/*
 * These tests run the hook script that is embedded as a string constant in the built control. They
 * read the constant out of the DLL's metadata, fill the directory placeholders and write the
 * result into a fresh temporary folder. Each test then pipes event JSON into PowerShell, run as a
 * dotnet tool. It controls which kinds of event are queued through the digits of the flag file and
 * checks the JSON files left in the queue folder. Run deletes those files after reading them, so
 * each call sees only what the latest invocation wrote.
 */
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Text;
using System.Text.Json;
using Xunit;

namespace ClaudeSpeak.Tests;

// Runs HookScript, as the built ClaudeSpeak.dll holds it, the way Claude Code does: one event's
// JSON on stdin, -Kind final|post|ask; then reads what lands in the queue folder.
public sealed class HookScriptTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own temporary folder and
    /// flag file.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("cspk").FullName;
    /// <summary>
    /// The queue folder is not created here; Run treats a missing folder as an empty queue.
    /// </summary>
    string Queue => Path.Combine(_dir, "queue");
    string State => Path.Combine(_dir, "state");
    string Flag => Path.Combine(_dir, "play_intermediate.flag");
    readonly string _script;

    public HookScriptTests()
    {
        Directory.CreateDirectory(State);
        // Filled as EnsureScopedHook fills it.
        _script = Path.Combine(_dir, "speak-hook.ps1");
        // Doubling each single quote is how PowerShell writes a literal quote inside a
        // single-quoted string. The file is written without a BOM.
        File.WriteAllText(_script, ReadHookScript()
            .Replace("__QUEUEDIR__", Queue.Replace("'", "''"))
            .Replace("__STATEDIR__", State.Replace("'", "''"))
            .Replace("__FLAGFILE__", Flag.Replace("'", "''")), new UTF8Encoding(false));
    }

    public void Dispose() => Directory.Delete(_dir, true);

    static string ReadHookScript()
    {
        // The path of the DLL under test comes from assembly metadata. First throws if the
        // ClaudeSpeakDll key is absent.
        string dll = typeof(HookScriptTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "ClaudeSpeakDll").Value!;
        using var pe = new PEReader(File.OpenRead(dll));
        var md = pe.GetMetadataReader();
        // Reading through PEReader takes the constant's value without loading the assembly.
        var type = md.TypeDefinitions.Select(md.GetTypeDefinition).First(t => md.GetString(t.Name) == "ClaudeSpeakControl");
        var field = type.GetFields().Select(md.GetFieldDefinition).First(f => md.GetString(f.Name) == "HookScript");
        // A string constant's default value is stored as a UTF-16 blob, so the whole blob length
        // is decoded.
        var blob = md.GetBlobReader(md.GetConstant(field.GetDefaultValue()).Value);
        return blob.ReadUTF16(blob.Length);
    }

    // Runs the hook and returns the payloads it queued, oldest first.
    List<JsonElement> Run(string kind, string stdin)
    {
        var psi = new ProcessStartInfo("dotnet", $"pwsh -NoProfile -File \"{_script}\" -Kind {kind}")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = AppContext.BaseDirectory,   // the tool manifest is above it
        };
        using var p = Process.Start(psi)!;
        // Closing stdin marks the end of the event, so the script's read of its input can finish.
        p.StandardInput.Write(stdin);
        p.StandardInput.Close();
        // stderr is read to the end before WaitForExit, and becomes the failure message when the
        // exit code is not 0.
        string err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, err);
        if (!Directory.Exists(Queue)) return new();
        // Files are sorted by name, and that order is what the tests take as queue order.
        var files = Directory.GetFiles(Queue).OrderBy(f => f).ToList();
        // Clone copies each root element out of its parsed document, so it stays usable on its
        // own.
        var res = files.Select(f => JsonDocument.Parse(File.ReadAllText(f)).RootElement.Clone()).ToList();
        files.ForEach(File.Delete);
        return res;
    }

    static string Event(object o) => JsonSerializer.Serialize(o);

    /// <summary>
    /// Writes a JSONL transcript: a user line, then one assistant message per text, each with a
    /// text part and a tool_use part. The file is always t.jsonl, so calling this again replaces
    /// the earlier transcript at the same path.
    /// </summary>
    string Transcript(params string[] assistantTexts)
    {
        string path = Path.Combine(_dir, "t.jsonl");
        File.WriteAllLines(path, assistantTexts.Select(t => Event(new
        {
            message = new { role = "assistant", content = new object[] { new { type = "text", text = t }, new { type = "tool_use", name = "Bash" } } }
        })).Prepend(Event(new { message = new { role = "user", content = "hi" } })));
        return path;
    }

    [Fact]
    public void Final_speaks_the_cleaned_reply()
    {
        string reply = "# Done\nRun `make` now:\n```\nmake all\n```\n- **first** item\n* _second_ item\nA -- B\u2014C";
        var q = Run("final", Event(new { session_id = "s1", last_assistant_message = reply }));
        var p = Assert.Single(q);
        Assert.Equal("final", p.GetProperty("kind").GetString());
        Assert.Equal("s1", p.GetProperty("session").GetString());
        Assert.Equal("Done\nRun make now:\n\nfirst item\nsecond item\nA, B, C", p.GetProperty("text").GetString());
    }

    [Fact]
    public void Final_skips_a_repeat_stop_and_falls_back_to_the_transcript()
    {
        // When stop_hook_active is true, nothing is queued.
        Assert.Empty(Run("final", Event(new { session_id = "s1", stop_hook_active = true, last_assistant_message = "Hello" })));

        string t = Transcript("Older answer", "Latest answer");
        // With an empty last_assistant_message, the text comes from the last assistant entry in
        // the transcript.
        var p = Assert.Single(Run("final", Event(new { session_id = "s1", last_assistant_message = "", transcript_path = t })));
        Assert.Equal("Latest answer", p.GetProperty("text").GetString());
        // The next turn's first intermediate must not replay it.
        File.WriteAllText(Flag, "100");
        Assert.Empty(Run("post", Event(new { session_id = "s1", tool_name = "Bash", transcript_path = t })));
    }

    [Fact]
    public void Post_queues_the_command_when_its_flag_is_on()
    {
        string ev = Event(new { session_id = "s2", tool_name = "Bash", tool_input = new { command = "ls -la" } });
        Assert.Empty(Run("post", ev));                 // no flag file
        File.WriteAllText(Flag, "000");
        Assert.Empty(Run("post", ev));
        File.WriteAllText(Flag, "001");
        // Only the third digit is set, and a Bash call is not a file edit.
        Assert.Empty(Run("post", ev));                 // file edits only
        File.WriteAllText(Flag, "010");
        var p = Assert.Single(Run("post", ev));
        Assert.Equal("command", p.GetProperty("kind").GetString());
        Assert.Equal("Bash", p.GetProperty("tool").GetString());
        Assert.Equal("ls -la", p.GetProperty("text").GetString());
    }

    [Fact]
    public void Post_queues_file_edits_with_their_counts_and_diff()
    {
        File.WriteAllText(Flag, "001");
        var edit = Assert.Single(Run("post", Event(new { session_id = "s3", tool_name = "Edit",
            tool_input = new { file_path = "/src/a.cs", old_string = "x", new_string = "y1\r\ny2" } })));
        // The CRLF in new_string is split as a line break, so one removed line and two added lines
        // come out as "-x\n+y1\n+y2\n".
        Assert.Equal(("edit", "/src/a.cs", 2, 1, "-x\n+y1\n+y2\n"), (edit.GetProperty("action").GetString(), edit.GetProperty("path").GetString(),
            edit.GetProperty("added").GetInt32(), edit.GetProperty("removed").GetInt32(), edit.GetProperty("diff").GetString()));

        var write = Assert.Single(Run("post", Event(new { session_id = "s3", tool_name = "Write", tool_input = new { file_path = "/b.txt", content = "one\ntwo\nthree" } })));
        // Write counts every line of content as added: three lines, none removed.
        Assert.Equal(("write", 3, 0), (write.GetProperty("action").GetString(), write.GetProperty("added").GetInt32(), write.GetProperty("removed").GetInt32()));

        var multi = Run("post", Event(new { session_id = "s3", tool_name = "MultiEdit",
            tool_input = new { file_path = "/c.txt", edits = new[] { new { old_string = "a", new_string = "b" }, new { old_string = "c\nd", new_string = "" } } } }));
        // Each MultiEdit entry is queued on its own. The diffs are sorted before comparing, and an
        // empty new_string adds no "+" lines.
        Assert.Equal(new[] { "-a\n+b\n", "-c\n-d\n" }, multi.Select(m => m.GetProperty("diff").GetString()).Order());

        var read = Assert.Single(Run("post", Event(new { session_id = "s3", tool_name = "Read", tool_input = new { file_path = "/d.txt" } })));
        Assert.Equal(("file", "read", ""), (read.GetProperty("kind").GetString(), read.GetProperty("action").GetString(), read.GetProperty("diff").GetString()));

        // Grep is not treated as a file action even though it carries file_path.
        Assert.Empty(Run("post", Event(new { session_id = "s3", tool_name = "Grep", tool_input = new { file_path = "/d.txt" } })));
    }

    [Fact]
    public void Post_speaks_an_intermediate_once_per_change()
    {
        File.WriteAllText(Flag, "100");
        string t = Transcript("Looking at the **code** now");
        string ev = Event(new { session_id = "s4", tool_name = "Bash", tool_input = new { command = "ls" }, transcript_path = t });
        var p = Assert.Single(Run("post", ev));
        Assert.Equal(("intermediate", "Looking at the code now"), (p.GetProperty("kind").GetString(), p.GetProperty("text").GetString()));
        // The transcript has not changed, so the same intermediate is not spoken again.
        Assert.Empty(Run("post", ev));
        // This rewrites t.jsonl so that its last assistant text is new, and the same event now
        // speaks it.
        Transcript("Looking at the **code** now", "Found it");
        Assert.Equal("Found it", Assert.Single(Run("post", ev)).GetProperty("text").GetString());
    }

    [Fact]
    public void Ask_speaks_the_questions_and_their_choices()
    {
        var questions = new[]
        {
            new { question = "Which database?", options = new[] { new { label = "Postgres" }, new { label = "SQLite" } } },
            new { question = "Add tests?", options = new[] { new { label = "Yes" } } },
        };
        var p = Assert.Single(Run("ask", Event(new { session_id = "s5", tool_name = "AskUserQuestion", tool_input = new { questions } })));
        Assert.Equal("final", p.GetProperty("kind").GetString());
        // Each question is followed by ". Choices: ", its labels joined by ", " and a closing
        // period, and the questions are joined by a space.
        Assert.Equal("Which database?. Choices: Postgres, SQLite. Add tests?. Choices: Yes.", p.GetProperty("text").GetString());
    }

    [Fact]
    public void Input_that_is_not_json_writes_nothing()
    {
        // All three digits are on, yet bad input still queues nothing, and Run also requires exit
        // code 0.
        File.WriteAllText(Flag, "111");
        foreach (var kind in new[] { "final", "post", "ask" })
            Assert.Empty(Run(kind, "not json {"));
    }
}
