namespace Plugins.CustomTitle;

using Finkit.ManicTime.Shared.Logging;
using JumpList.Automatic;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// Finds the file that a program used last through the automatic-destinations jump lists in the
/// user's Recent folder. Each jump-list file is read again only when its write time changes.
/// </summary>
public class JumpListRecentFileRetriever
{
    private readonly Dictionary<string, AutomaticDestinationWithTimestamp> loadedJumpLists = new();

    public bool IsEnabled { get; private set; }

    public void SetIsEnabled(bool isEnabled)
    {
        IsEnabled = isEnabled;
    }

    /// <summary>
    /// Gives the full path of the most recently used jump-list entry whose file name is the given
    /// name, or null, and whether the answer may be cached: not when a jump list could not be read.
    /// </summary>
    public (string, bool) GetRecentFilePathDocument(string fileName, int processId)
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Microsoft", "Windows", "Recent", "AutomaticDestinations");
        if (!Directory.Exists(folder))
        {
            return (null, true);
        }

        var isCacheable = true;
        DestListEntry latest = null;
        lock (loadedJumpLists)
        {
            foreach (var file in Directory.GetFiles(folder, "*.automaticDestinations-ms"))
            {
                try
                {
                    var writeTime = File.GetLastWriteTimeUtc(file);
                    if (!loadedJumpLists.TryGetValue(file, out var jumpList) || jumpList.Timestamp != writeTime)
                    {
                        jumpList = new AutomaticDestinationWithTimestamp(new AutomaticDestination(file), writeTime);
                        loadedJumpLists[file] = jumpList;
                    }

                    // Entries hold Windows paths, so the file name follows the last separator.
                    foreach (var entry in jumpList.AutomaticDestination.DestListEntries.Where(e =>
                        string.Equals(e.Path.Split('\\', '/').Last(), fileName, StringComparison.OrdinalIgnoreCase)))
                    {
                        if (latest == null || entry.LastUsed > latest.LastUsed)
                        {
                            latest = entry;
                        }
                    }
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                    isCacheable = false;
                }
            }
        }

        return (latest?.Path, isCacheable);
    }
}
