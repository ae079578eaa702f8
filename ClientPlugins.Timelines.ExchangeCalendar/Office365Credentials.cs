/*
 * Keeps one Office 365 access token with its UTC expiry, account email, serialized token cache and
 * that cache's format name. Values come from the constructor, from an MSAL AuthenticationResult,
 * or from string settings stored on an ExchangeCalendarTimeline.
 */
using System;
using System.Linq;
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class Office365Credentials
{
    public Office365Credentials(DateTimeOffset validUntilUtc, string accessToken, string email, byte[]? serializedTokenCache)
    {
        ValidUntilUtc = validUntilUtc;
        AccessToken = accessToken;
        Email = email;
        SerializedTokenCache = serializedTokenCache;
    }

    public Office365Credentials()
    {
    }

    internal DateTimeOffset ValidUntilUtc { get; private set; }

    internal string AccessToken { get; private set; }

    internal string Email { get; private set; }

    internal byte[]? SerializedTokenCache { get; private set; }

    internal string SerializedTokenCacheFormat { get; private set; }

    public void SetGlobalCredentials(AuthenticationResult authResult, byte[]? serializedTokenCache, string serializedTokenCacheFormat)
    {
        // ExpiresOn is converted to offset zero so the stored expiry is in UTC.
        ValidUntilUtc = authResult.ExpiresOn.ToUniversalTime();
        AccessToken = authResult.AccessToken;
        Email = authResult.Account.Username;
        SerializedTokenCache = serializedTokenCache;
        SerializedTokenCacheFormat = serializedTokenCacheFormat;
    }

    /// <summary>
    /// Email is not touched here, so it keeps whatever value it held before.
    /// </summary>
    public void SetGlobalCredentialsFromTimelineOptions(
        ExchangeCalendarTimeline timeline)
    {
        try
        {
            ValidUntilUtc = DateTimeOffset.Parse(timeline.ValidUntilUtc);
        }
        catch (FormatException)
        {
            // An unparsable expiry falls back to the earliest possible time, so it is never later
            // than now.
            ValidUntilUtc = DateTimeOffset.MinValue;
        }

        AccessToken = timeline.AccessToken;
        SerializedTokenCache = timeline.SerializedTokenCache.Select(a => (byte)a).ToArray();
        SerializedTokenCacheFormat = timeline.SerializedTokenCacheFormat;
    }
}
