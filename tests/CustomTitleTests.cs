using System.IO;
using System.Text;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using OpenMcdf;
using Plugins.CustomTitle;
using Xunit;

namespace Tests;

public class CustomTitleTests
{
    /// <summary>
    /// The plug-in's own assembly: its name names the local rules folder, and its folder holds the
    /// common rules file.
    /// </summary>
    private static readonly System.Reflection.Assembly Part = typeof(CustomTitlePlugin).Assembly;

    private static string LocalRules(TestHost host) =>
        Path.Combine(host.DataDir, "Plugins", Part.GetName().Name, "CustomTitle.rules");

    private static DocumentInfo Document(TestHost host, string process, string title, int processId = 1) =>
        host.Loader.GetDocument(new ApplicationInfo { ProcessName = process, ProcessId = processId, WindowTitle = title });

    /// <summary>
    /// Writes the rules under the old file name before the host starts; the tests expect the
    /// plug-in to move them to LocalRules.
    /// </summary>
    private static TestHost WithLocalRules(string rules) =>
        new(dataDir => File.WriteAllText(Path.Combine(dataDir, "Custom title rules.txt"), rules), Part);

    [Fact]
    public void Start_CreatesRulesFromExample_AndMovesOldRulesFile()
    {
        string example;
        using (var host = new TestHost(Part))
        {
            example = File.ReadAllText(LocalRules(host));
            // The example made on first start holds only "#" lines, so it adds no rule.
            Assert.All(example.Split('\n', StringSplitOptions.RemoveEmptyEntries), l => Assert.StartsWith("#", l));
        }

        using (var host = WithLocalRules("notepad\t(.*) - Notepad"))
        {
            Assert.False(File.Exists(Path.Combine(host.DataDir, "Custom title rules.txt")));
            Assert.Equal("notepad\t(.*) - Notepad", File.ReadAllText(LocalRules(host)));
        }

        // An old file that matches the example is still moved, not dropped.
        using (var host = WithLocalRules(example))
        {
            Assert.False(File.Exists(Path.Combine(host.DataDir, "Custom title rules.txt")));
            Assert.Equal(example, File.ReadAllText(LocalRules(host)));
        }
    }

    [Fact]
    public void Title_BecomesDocument_ByPatternsAndReplacements()
    {
        // Fields are split by tabs: 0 process, 1 title pattern, 4 name pattern, 6 its replacement,
        // 7 group. For example, "Letter - Word" gives name "Letter.docx" and group "Word files".
        using var host = WithLocalRules(string.Join("\n",
            "# comment\tnot a rule",
            "notepad\t(.*) - Notepad",
            "word\t(.*) - Word\t\t\t(.*) - Word\t\t$1.docx\tWord files",
            "paint\t(\\w+) - (\\w+) - Paint\t\t\t\\w+ - (\\w+)"));

        // The process name matches regardless of case, and the first capture of field 1 gives both
        // names when nothing else is set.
        var plain = Document(host, "Notepad", "todo.txt - Notepad");
        Assert.Equal(("todo.txt", "todo.txt"), (plain.DocumentGroupName, plain.DocumentName));

        var replaced = Document(host, "word", "Letter - Word");
        Assert.Equal(("Word files", "Letter.docx"), (replaced.DocumentGroupName, replaced.DocumentName));

        // The first capture of field 1 gives the group "Cat", and the capture of field 4 gives the
        // name "Sketch".
        var captured = Document(host, "paint", "Cat - Sketch - Paint");
        Assert.Equal(("Cat", "Sketch"), (captured.DocumentGroupName, captured.DocumentName));

        Assert.Null(Document(host, "word", "Letter - Notepad"));
        Assert.Null(Document(host, "other", "todo.txt - Notepad"));
    }

    [Fact]
    public void LocalRules_WinOverCommon_AndReloadWhenChanged()
    {
        var common = Path.Combine(Path.GetDirectoryName(Part.Location), "CustomTitle.rules");
        File.WriteAllText(common, "notepad\t(.*) - Notepad\t\t\t\t\t\tCommon\nvim\t(.*) - VIM");
        try
        {
            using var host = WithLocalRules("notepad\t(.*) - Notepad\t\t\t\t\t\tLocal");
            Assert.Equal("Local", Document(host, "notepad", "a.txt - Notepad").DocumentGroupName);
            // "vim" is only in the common file, so the two files combine; for "notepad" the local
            // rule wins.
            Assert.Equal("b.txt", Document(host, "vim", "b.txt - VIM").DocumentGroupName);

            File.WriteAllText(LocalRules(host), "notepad\t(.*) - Notepad\t\t\t\t\t\tChanged");
            var tries = 0;
            // Rules reload some time after the write, so this polls, with a title not asked before
            // on each try.
            TestHost.WaitFor(() => Document(host, "notepad", $"c{++tries}.txt - Notepad")?.DocumentGroupName == "Changed");
            Assert.Equal("Changed", Document(host, "notepad", "d.txt - Notepad").DocumentGroupName);
        }
        finally
        {
            File.Delete(common);
        }
    }

    [Fact]
    public void EnabledSetting_NamesDocumentByJumpListRecentFile()
    {
        var config = Directory.CreateTempSubdirectory("plugins-test-config").FullName;
        var jumpLists = Directory.CreateDirectory(Path.Combine(config, "Microsoft", "Windows", "Recent", "AutomaticDestinations"));
        WriteJumpList(Path.Combine(jumpLists.FullName, "1.automaticDestinations-ms"),
            ("C:\\Old\\todo.txt", new DateTime(2026, 1, 1)), ("D:\\Work\\todo.txt", new DateTime(2026, 3, 1)),
            ("C:\\Other\\notes.txt", new DateTime(2026, 5, 1)));
        // Restored in finally, as other tests read the same variable.
        var previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        try
        {
            using var host = WithLocalRules("notepad\t(.*) - Notepad");
            Assert.Equal("todo.txt", Document(host, "notepad", "todo.txt - Notepad").DocumentName);

            host.Loader.Settings.Set("Plugins.enableCustomTitle", "true");
            var document = Document(host, "notepad", "todo.txt - Notepad", 2);
            Assert.Equal(("todo.txt", "D:\\Work\\todo.txt"), (document.DocumentGroupName, document.DocumentName));
            // A title with no jump-list entry keeps its captured name.
            Assert.Equal("missing.txt", Document(host, "notepad", "missing.txt - Notepad", 2).DocumentName);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous);
            Directory.Delete(config, true);
        }
    }

    /// <summary>Writes a jump list whose DestList stream holds the given entries (version 4 layout).</summary>
    private static void WriteJumpList(string path, params (string Path, DateTime LastUsed)[] entries)
    {
        using var root = RootStorage.Create(path);
        // Encoding.Unicode writes each path character as two bytes.
        using var writer = new BinaryWriter(root.CreateStream("DestList"), Encoding.Unicode);
        writer.Write(4);
        writer.Write(entries.Length);
        // This completes a 32-byte header: 4 + 4 + 24.
        writer.Write(new byte[24]);
        foreach (var entry in entries)
        {
            writer.Write(new byte[100]);
            writer.Write(entry.LastUsed.ToFileTimeUtc());
            writer.Write(new byte[20]);
            writer.Write((ushort)entry.Path.Length);
            writer.Write(entry.Path.ToCharArray());
            writer.Write(0);
        }
    }
}
