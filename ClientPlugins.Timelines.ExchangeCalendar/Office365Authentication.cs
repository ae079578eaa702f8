/*
 * Obtains Microsoft Graph tokens through MSAL and hands each result, together with the serialized
 * token cache, to the shared Office365Credentials. RefreshTokenSilentlyAsync first copies the
 * stored cache bytes into the cache field. It then signs in interactively or refreshes silently,
 * and it falls back to interactive sign-in when MSAL demands user interaction. The cache-access
 * callbacks move token data between MSAL and that field.
 */
using Finkit.ManicTime.Shared.Logging;
using Microsoft.Identity.Client;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public static class AuthenticationConstants
    {
        public const string ClientId = "YOUR_CLIENT_ID";
        public const string ReplyUri = "http://localhost";

        public static string[] GraphScopes = {
"User.Read", "Calendars.Read", "OnlineMeetings.Read", "OnlineMeetings.ReadWrite" };
    }

    public class Office365Authentication
    {
        private readonly Office365Credentials globalCredentials;
        /// <summary>
        /// Holds the serialized token cache for the current call: it is filled from the stored
        /// credentials, read by the before-access callback and replaced by the after-access
        /// callback.
        /// </summary>
        private byte[] cache = null;

        private const string LOGGING_NAMESPACE = "MsalV3";

        public Office365Authentication(Office365Credentials globalCredentials)
        {
            this.globalCredentials = globalCredentials;
        }

        public async Task AuthenticateAsync(CancellationToken cancellationToken)
        {
            // Accepts both work or school accounts and personal Microsoft accounts. Only the
            // after-access callback is attached here, so the updated cache can be captured and
            // passed along with the result.
            IPublicClientApplication publicClient = PublicClientApplicationBuilder
                        .Create(AuthenticationConstants.ClientId)
                        .WithAuthority(AadAuthorityAudience.AzureAdAndPersonalMicrosoftAccount)
                        .WithRedirectUri(AuthenticationConstants.ReplyUri)
                        .Build();

            publicClient.UserTokenCache.SetAfterAccess(AfterTokenCacheAccess);
            var result = await publicClient.AcquireTokenInteractive(AuthenticationConstants.GraphScopes).ExecuteAsync(cancellationToken);
            globalCredentials.SetGlobalCredentials(result, cache, "MsalV3");
        }

        public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate, CancellationToken cancellationToken)
        {
            try
            {
                cache = globalCredentials.SerializedTokenCache;

                if (shouldAuthenticate)
                    await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
                else
                {
                    var publicClient = PublicClientApplicationBuilder
                        .Create(AuthenticationConstants.ClientId)
                        .WithRedirectUri(AuthenticationConstants.ReplyUri)
                        .Build();

                    // The before-access callback is attached before GetAccountsAsync, so the
                    // stored cache is deserialized and its accounts become visible.
                    publicClient.UserTokenCache.SetBeforeAccess(BeforeTokenCacheAccess);
                    var accounts = await publicClient.GetAccountsAsync().ConfigureAwait(false);
                    publicClient.UserTokenCache.SetAfterAccess(AfterTokenCacheAccess);
                    // If the cache holds no account, FirstOrDefault yields null, and MSAL then
                    // raises MsalUiRequiredException, which leads to interactive sign-in.
                    var result = await publicClient.AcquireTokenSilent(AuthenticationConstants.GraphScopes, accounts.FirstOrDefault())
                                .ExecuteAsync(cancellationToken);
                    globalCredentials.SetGlobalCredentials(result, cache, "SilentTokenRefresh");
                }
            }
            catch (MsalUiRequiredException)
            {
                // If the token has expired, prompt the user with a login prompt
                await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Any other failure is only logged, so callers see the method finish without new
                // credentials. An exception from the interactive sign-in in the handler above is
                // not caught here and propagates to the caller.
                ApplicationLog.WriteError(ex);
            }
        }

        private void BeforeTokenCacheAccess(TokenCacheNotificationArgs args)
        {
            if (cache != null)
            {
                try
                {
                    // Without stored bytes MSAL starts from an empty cache. Stored bytes are tried
                    // first as MSAL v3 and then as ADAL v3, and if both fail, the cache stays
                    // empty.
                    args.TokenCache.DeserializeMsalV3(cache);
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                    try
                    {
                        args.TokenCache.DeserializeAdalV3(cache);
                    }
                    catch (Exception innerEx)
                    {
                        ApplicationLog.WriteError(innerEx);
                    }
                }
            }
        }

        private void AfterTokenCacheAccess(TokenCacheNotificationArgs args)
        {
            // The cache is re-serialized only when MSAL changed it, and always in MSAL v3 format,
            // so ADAL-format bytes are replaced after the first change.
            if (args.HasStateChanged)
            {
                cache = args.TokenCache.SerializeMsalV3();
            }
        }
    }
}
