/*
 * Watches one file and raises Changed when that file is created, changed, deleted or renamed, or
 * when its containing directory is renamed. Start builds two FileSystemWatcher instances: one on
 * the containing directory filtered by the file name, and one non-recursive on the directory above
 * it that reports renames. Both watchers are created and torn down under _sync, and Start calls
 * Stop first, so calling Start again replaces them. Their handlers match event paths against the
 * stored paths, ignoring case, and forward matches through RaiseChangedEvent to subscribers. The
 * subscriber list is updated with compare-and-swap loops rather than the lock.
 */
namespace Plugins.CustomTitle;

using Finkit.ManicTime.Shared.Logging;
using System;
using System.IO;
using System.Threading;

public class CustomTitleFileWatcher
{
    private readonly object _sync = new();
    private readonly string _filePath;
    private readonly string _fileName;
    private readonly string _containingDirectory;
    private readonly string _containingDirectoryParent;
    /// <summary>
    /// Starts as an empty handler, and subscribers are only combined with or removed from it, so
    /// RaiseChangedEvent can invoke it without a null check.
    /// </summary>
    private EventHandler _changeOrRenameEventRaised = (s, e) => { };
    private FileSystemWatcher? _modificationWatcher;
    private FileSystemWatcher? _renameWatcher;

    public event EventHandler Changed
    {
        add
        {
            EventHandler currentHandler;
            EventHandler currentHandlerTracker = _changeOrRenameEventRaised;

            // Retries until CompareExchange finds the field unchanged since it was read, so
            // concurrent subscriptions cannot overwrite each other; delegates are immutable, so
            // each attempt builds a new combined delegate.
            do
            {
                currentHandler = currentHandlerTracker;
                currentHandlerTracker = Interlocked.CompareExchange(
                    ref _changeOrRenameEventRaised,
                    currentHandler + value,
                    currentHandler);
            }
            while (currentHandler != currentHandlerTracker);
        }

        remove
        {
            EventHandler currentHandler;
            EventHandler currentHandlerTracker = _changeOrRenameEventRaised;

            // Same retry loop as add, subtracting the handler instead of combining it.
            do
            {
                currentHandler = currentHandlerTracker;
                currentHandlerTracker = Interlocked.CompareExchange(
                    ref _changeOrRenameEventRaised,
                    currentHandler - value,
                    currentHandler);
            }
            while (currentHandler != currentHandlerTracker);
        }
    }

    public CustomTitleFileWatcher(string path)
    {
        _filePath = path;

        // The file name is the filter for the modification watcher.
        _fileName = Path.GetFileName(path);
        // For a path such as C:\a\b\title.txt this gives C:\a\b and its parent C:\a; the
        // null-forgiving operators assume neither call returns null.
        _containingDirectory = Path.GetDirectoryName(path)!;
        _containingDirectoryParent = Path.GetDirectoryName(_containingDirectory)!;
    }

    public void Start()
    {
        lock (_sync)
        {
            try
            {
                // Disposes any earlier watchers first, so calling Start twice does not leave
                // duplicate watchers raising events.
                Stop();

                // With IncludeSubdirectories, same-named files in subfolders also fire; the
                // full-path comparison in the handler discards them.
                _modificationWatcher = new(_containingDirectory, _fileName)
                {
                    IncludeSubdirectories = true,
                    EnableRaisingEvents = true,
                };

                _modificationWatcher.Changed += ModificationWatcher_CreatedOrChangedOrDeletedEventRaised;
                _modificationWatcher.Created += ModificationWatcher_CreatedOrChangedOrDeletedEventRaised;
                _modificationWatcher.Deleted += ModificationWatcher_CreatedOrChangedOrDeletedEventRaised;
                _modificationWatcher.Renamed += ModificationWatcher_CreatedOrChangedOrDeletedEventRaised;

                /* Only watch location rename in one level containing location */

                _renameWatcher = new(_containingDirectoryParent)
                {
                    IncludeSubdirectories = false,
                    EnableRaisingEvents = true,
                };

                _renameWatcher.Renamed += RenameWatcher_RenamedEventRaised;
            }
            catch (Exception exception)
            {
                // Exceptions are logged rather than rethrown; a watcher created before the failure
                // stays assigned until the next Stop.
                ApplicationLog.WriteError(exception);
            }
        }
    }

    public void Stop()
    {
        lock (_sync)
        {
            if (_modificationWatcher != null)
            {
                _modificationWatcher.EnableRaisingEvents = false;

                _modificationWatcher.Created -= ModificationWatcher_CreatedOrChangedOrDeletedEventRaised;
                _modificationWatcher.Changed -= ModificationWatcher_CreatedOrChangedOrDeletedEventRaised;
                _modificationWatcher.Deleted -= ModificationWatcher_CreatedOrChangedOrDeletedEventRaised;
                _modificationWatcher.Renamed -= ModificationWatcher_CreatedOrChangedOrDeletedEventRaised;

                _modificationWatcher.Dispose();
                _modificationWatcher = null;
            }

            if (_renameWatcher != null)
            {
                _renameWatcher.EnableRaisingEvents = false;

                _renameWatcher.Renamed -= RenameWatcher_RenamedEventRaised;

                _renameWatcher.Dispose();
                _renameWatcher = null;
            }
        }
    }

    private void ModificationWatcher_CreatedOrChangedOrDeletedEventRaised(object sender, FileSystemEventArgs e)
    {
        bool isWatchedFile;
        lock (_sync)
        {
            // The null check drops events that are still queued after Stop has cleared the
            // watcher.
            isWatchedFile = _modificationWatcher != null
                && string.Compare(e.FullPath, _filePath, StringComparison.OrdinalIgnoreCase) == 0;
        }

        // Raised outside the lock: a subscriber may hold its own lock while it calls Stop.
        if (isWatchedFile)
        {
            RaiseChangedEvent();
        }
    }

    private void RenameWatcher_RenamedEventRaised(object sender, RenamedEventArgs e)
    {
        // && binds tighter than ||, so this is true when the containing directory was renamed away
        // and the file exists under the new name, when a directory was renamed to the containing
        // directory's path and holds the file, or when the renamed item's old path was the watched
        // file itself.
        if (string.Compare(e.OldFullPath, _containingDirectory, StringComparison.OrdinalIgnoreCase) == 0
            && File.Exists(Path.Combine(e.FullPath, _fileName))
            || (string.Compare(e.FullPath, _containingDirectory, StringComparison.OrdinalIgnoreCase) == 0
            && File.Exists(Path.Combine(e.FullPath, _fileName))
            || string.Compare(e.OldFullPath, _filePath, StringComparison.OrdinalIgnoreCase) == 0))
        {
            RaiseChangedEvent();
        }
    }

    /// <summary>
    /// Runs on whichever thread the watcher raised its event on and passes this watcher as the
    /// sender.
    /// </summary>
    private void RaiseChangedEvent() => _changeOrRenameEventRaised(this, EventArgs.Empty);
}
