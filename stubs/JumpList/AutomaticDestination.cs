// Stand-in for the jump-list reading library: reads the DestList stream of an
// automatic-destinations file (a compound file) and gives its entries.
using System.IO;
using System.Text;
using OpenMcdf;

namespace JumpList.Automatic;

public class DestListEntry
{
    public string Path { get; init; }

    public DateTime LastUsed { get; init; }
}

public class AutomaticDestination
{
    public AutomaticDestination(string filePath)
    {
        using var root = RootStorage.OpenRead(filePath);
        using var stream = root.OpenStream("DestList");
        using var reader = new BinaryReader(stream, Encoding.Unicode);

        // Header: format version, entry count, then 24 bytes this reader does not need.
        var version = reader.ReadInt32();
        var count = reader.ReadInt32();
        reader.ReadBytes(24);

        // Each entry: 100 bytes of ids, host name and counters, the last-used FILETIME, then the
        // pin status; newer versions add 16 more bytes before the UTF-16 path and 4 after it.
        var entries = new List<DestListEntry>();
        for (var i = 0; i < count; i++)
        {
            reader.ReadBytes(100);
            var lastUsed = DateTime.FromFileTimeUtc(reader.ReadInt64());
            reader.ReadBytes(version > 1 ? 20 : 4);
            var path = new string(reader.ReadChars(reader.ReadUInt16()));
            if (version > 1)
            {
                reader.ReadBytes(4);
            }
            entries.Add(new DestListEntry { Path = path, LastUsed = lastUsed });
        }
        DestListEntries = entries;
    }

    public IReadOnlyList<DestListEntry> DestListEntries { get; }
}
