namespace Plugins.CustomTitle;

using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

/// <summary>
/// Keeps the document found for the window asked about last, so the rules and the jump list are
/// not asked again while that window stays active. A jump-list lookup that finds no file is
/// retried for the same window until the retry limit is passed.
/// </summary>
public class RecentFileCache
{
    private const int MaxJumpListFileRetries = 3;

    private (string ProcessName, int? ProcessId, string WindowTitle) lastApplication;
    private DocumentInfo cachedDocument;
    private int jumpListFileRetries;

    /// <summary>
    /// Gives the document cached for this window, or null; a different window clears the cache
    /// and the retry count.
    /// </summary>
    public DocumentInfo GetOrClearFromCache(ApplicationInfo application)
    {
        var key = KeyOf(application);
        if (key == this.lastApplication)
        {
            return this.cachedDocument;
        }

        this.lastApplication = key;
        this.cachedDocument = null;
        this.jumpListFileRetries = 0;
        return null;
    }

    public void Cache(ApplicationInfo application, DocumentInfo documentInfo)
    {
        this.lastApplication = KeyOf(application);
        this.cachedDocument = documentInfo;
    }

    /// <summary>
    /// Counts one more retry when asked to, and tells whether the limit is passed.
    /// </summary>
    public bool CheckJumpListFileRetryExceeded(bool countRetry)
    {
        if (countRetry)
        {
            this.jumpListFileRetries++;
        }
        return this.jumpListFileRetries > MaxJumpListFileRetries;
    }

    private static (string, int?, string) KeyOf(ApplicationInfo application) =>
        (application.ProcessName, application.ProcessId, application.WindowTitle);
}
