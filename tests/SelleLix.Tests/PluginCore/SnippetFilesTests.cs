/*
 * Tests SnippetFiles, which checks each path, asks a callback before a file access the run has not
 * yet allowed, and throws when the answer is Deny. Files() wires that callback to record every
 * FileAccessRequest in _asked and reply with the next queued decision from _answers. Each test
 * therefore enqueues one answer per ask it expects, and asserts on what was asked. The tests also
 * cover refusals that come before any ask, and show that the callback's wait is not counted by
 * LoopGuard.
 */
using SelleLix.PluginCore.Roslyn;
using Xunit;

namespace SelleLix.Tests.PluginCore;

public class SnippetFilesTests
{
    /// <summary>
    /// The "N" GUID gives each test instance its own empty folder under the temporary profile, so a
    /// file left by one test never shows up in another's checks.
    /// </summary>
    private readonly string _folder = Directory.CreateDirectory(Path.Combine(TestProfile.Root, "files-" + Guid.NewGuid().ToString("N"))).FullName;
    private readonly List<FileAccessRequest> _asked = new();
    private readonly Queue<FileAccessDecision> _answers = new();

    /// <summary>
    /// Queue.Dequeue throws when the queue is empty, so an ask the test did not plan for fails it.
    /// </summary>
    private SnippetFiles Files() => new(r => { _asked.Add(r); return _answers.Dequeue(); });

    [Fact]
    public void Allow_once_asks_every_time_and_says_whether_a_file_is_replaced()
    {
        var files = Files();
        var path = Path.Combine(_folder, "a.txt");
        _answers.Enqueue(FileAccessDecision.AllowOnce);
        _answers.Enqueue(FileAccessDecision.AllowOnce);
        _answers.Enqueue(FileAccessDecision.AllowOnce);
        files.WriteAllText(path, "one");
        files.WriteAllText(path, "two");
        Assert.Equal("two", files.ReadAllText(path));
        // Two writes and the read make three asks: AllowOnce grants nothing lasting, so even
        // reading back a file just written is asked.
        Assert.Equal(3, _asked.Count);
        Assert.Equal(FileAccessKind.Write, _asked[0].Kind);
        Assert.Contains("a new file", _asked[0].Operation);
        // The second write finds the file made by the first, so the wording of its request
        // changes.
        Assert.Contains("replaces the existing file", _asked[1].Operation);
        Assert.Equal(new[] { path }, _asked[2].Paths);
        Assert.Equal(_folder, _asked[2].Folder);
    }

    [Fact]
    public void Allowing_a_folder_for_the_run_covers_that_kind_of_access_inside_it()
    {
        File.WriteAllText(Path.Combine(_folder, "b.txt"), "b");
        var files = Files();
        _answers.Enqueue(FileAccessDecision.AllowFolderForRun);
        // The listing is the only ask here; AllowFolderForRun then covers this kind of access in
        // _folder for the rest of this SnippetFiles instance.
        Assert.Single(files.ListFiles(_folder));
        Assert.Equal("b", files.ReadAllText(Path.Combine(_folder, "b.txt")));
        Assert.Single(_asked); // the read inside the allowed folder was not asked

        _answers.Enqueue(FileAccessDecision.AllowOnce);
        files.CreateFolder(Path.Combine(_folder, "sub"));
        Assert.Equal(2, _asked.Count); // a write is another kind of access: asked
        Assert.True(Directory.Exists(Path.Combine(_folder, "sub")));
    }

    [Fact]
    public void Deny_throws_and_nothing_is_written()
    {
        var path = Path.Combine(_folder, "c.txt");
        _answers.Enqueue(FileAccessDecision.Deny);
        // The exception's message names the refused path.
        var denied = Assert.Throws<FileAccessDeniedException>(() => Files().WriteAllText(path, "x"));
        Assert.Contains(path, denied.Message);
        Assert.False(File.Exists(path));
    }

    [Theory]
    [InlineData("relative.txt", "not an absolute path")]
    [InlineData("{0}/tool.exe", "program files")]
    [InlineData("{1}/x.txt", "add-in's own folder")]
    public void A_write_outside_a_validated_path_is_refused_before_asking(string path, string why)
    {
        // {0} becomes the test folder and {1} the folder the SnippetFiles assembly was loaded
        // from; "relative.txt" has no placeholders and is left as it is.
        var full = string.Format(path, _folder, Path.GetDirectoryName(typeof(SnippetFiles).Assembly.Location));
        var refused = Assert.Throws<ArgumentException>(() => Files().WriteAllText(full, "x"));
        Assert.Equal("path", refused.ParamName);
        Assert.Contains(why, refused.Message);
        // Nothing was recorded, so the path check ran before the callback.
        Assert.Empty(_asked);
    }

    [Fact]
    public void The_users_thinking_time_is_not_the_snippets_budget()
    {
        // The callback sleeps 300 ms, twice the 150 ms budget armed below.
        var files = new SnippetFiles(_ => { Thread.Sleep(300); return FileAccessDecision.AllowOnce; });
        File.WriteAllText(Path.Combine(_folder, "d.txt"), "d");
        LoopGuard.Arm(TimeSpan.FromMilliseconds(150));
        try
        {
            files.ReadAllText(Path.Combine(_folder, "d.txt"));
            LoopGuard.Check(); // would throw had the wait counted
        }
        finally { LoopGuard.Disarm(); }
    }
}
