/*
 * Keeps one launcher sign-in in memory, backed by a persistent store, and hands it out refreshed
 * on demand. Every public path waits on a single-slot semaphore before touching the cached session
 * or the store, so loads, refreshes, replacements and logouts run one at a time. The cache is
 * filled lazily from the store. A refresh goes through the client, either by account or by
 * platform licence, and its result is saved before it replaces the cache.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Evvovel.Arc.Updater.Playtesting;

public sealed class PlaytestingLauncherSessionManager
{
    private readonly PlaytestingLauncherClient client;
    private readonly PlaytestingLauncherSessionStore store;
    private readonly PlaytestingUpdaterConfiguration configuration;
    /// <summary>
    /// Supplies the licence and machine for a product and channel; it is called only when a
    /// non-account session needs a refresh.
    /// </summary>
    private readonly Func<string, string, CancellationToken, Task<PlaytestingArcCredential>> arcCredential;
    /// <summary>
    /// Guards current and the store. It is not reentrant, so code that already holds it must not
    /// call a method that waits on it again.
    /// </summary>
    private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Null until loaded and again after logout; while null, the restore and read methods retry
    /// loading it from the store.
    /// </summary>
    private PlaytestingStoredSession current;

    public PlaytestingLauncherSessionManager(
        PlaytestingLauncherClient client,
        PlaytestingLauncherSessionStore store,
        PlaytestingUpdaterConfiguration configuration,
        Func<string, string, CancellationToken, Task<PlaytestingArcCredential>> arcCredential)
    {
        this.client = client;
        this.store = store;
        this.configuration = configuration;
        this.arcCredential = arcCredential;
    }

    public async Task<PlaytestingLauncherSession> TryRestoreAsync(CancellationToken cancellationToken = default(CancellationToken))
    {
        await gate.WaitAsync(cancellationToken);
        try
        {
            if (current == null)
            {
                current = await store.LoadStoredAsync(cancellationToken);
            }
            if (current == null)
            {
                return null;
            }
            // Refreshing while still holding the gate keeps two callers from refreshing the same
            // token at once.
            return await EnsureFreshLockedAsync(cancellationToken);
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task<PlaytestingLauncherSession> ReadLocalAsync(CancellationToken cancellationToken = default(CancellationToken))
    {
        await gate.WaitAsync(cancellationToken);
        try
        {
            if (current == null)
            {
                current = await store.LoadStoredAsync(cancellationToken);
            }
            // Returns the cached session as it is, even if its access token needs a refresh.
            return current == null ? null : current.Session;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Turns a missing session into an authentication-required error with status 401, so callers
    /// need no null check.
    /// </summary>
    public async Task<PlaytestingLauncherSession> RequireFreshAsync(CancellationToken cancellationToken = default(CancellationToken))
    {
        var session = await TryRestoreAsync(cancellationToken);
        if (session != null)
        {
            return session;
        }
        throw new PlaytestingLauncherException(
            "launcher_authentication_required",
            "Bitte melde dich erneut bei Playtesting oder ARC an.",
            401,
            "",
            null,
            0);
    }

    public async Task UseAccountSessionAsync(
        PlaytestingLauncherSession session,
        CancellationToken cancellationToken = default(CancellationToken))
    {
        session.Validate();
        if (session.AuthType != "account")
        {
            throw new PlaytestingLauncherException("launcher_auth_type_mismatch", "Die Launcher-Sitzung ist keine Playtesting-Kontoanmeldung.", 0, "", null, 0);
        }
        // Account sign-ins carry no product or channel, and empty strings mark that.
        await ReplaceAsync(new PlaytestingStoredSession(session, "", ""), cancellationToken);
    }

    public async Task UseArcSessionAsync(
        PlaytestingLauncherSession session,
        string product,
        string channel,
        CancellationToken cancellationToken = default(CancellationToken))
    {
        session.Validate();
        // Product and channel are required because a later refresh passes them to the credential
        // delegate.
        if (session.AuthType != "arc" || string.IsNullOrWhiteSpace(product) || string.IsNullOrWhiteSpace(channel))
        {
            throw new PlaytestingLauncherException("launcher_auth_type_mismatch", "Die Launcher-Sitzung ist keine gültige ARC-Anmeldung.", 0, "", null, 0);
        }
        await ReplaceAsync(new PlaytestingStoredSession(session, product, channel), cancellationToken);
    }

    public async Task LogoutAsync(bool notifyServer = true, CancellationToken cancellationToken = default(CancellationToken))
    {
        await gate.WaitAsync(cancellationToken);
        try
        {
            // The server is told only while the access token is still usable. A failed launcher
            // call is ignored so that the local sign-out still happens.
            if (notifyServer && current != null && !current.Session.AccessNeedsRefresh())
            {
                try
                {
                    await client.LogoutAsync(current.Session, cancellationToken);
                }
                catch (PlaytestingLauncherException)
                {
                }
            }
            current = null;
            store.ClearLocal();
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task ReplaceAsync(PlaytestingStoredSession value, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken);
        try
        {
            // Saving first means a failing save leaves the cached session unchanged.
            await store.SaveAsync(value, cancellationToken);
            current = value;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// The caller must hold the gate. Returns the cached session while its token is still good;
    /// otherwise it refreshes the session and keeps the previous product and channel.
    /// </summary>
    private async Task<PlaytestingLauncherSession> EnsureFreshLockedAsync(CancellationToken cancellationToken)
    {
        if (current == null)
        {
            return null;
        }
        if (!current.Session.AccessNeedsRefresh())
        {
            return current.Session;
        }

        PlaytestingLauncherSession refreshed;
        if (current.Session.AuthType == "account")
        {
            refreshed = await client.RefreshAccountAsync(current.Session, cancellationToken);
        }
        else
        {
            // Any kind other than account is refreshed as a platform sign-in, with the licence of
            // the product and channel the session was signed in for.
            var credential = await arcCredential(
                current.ArcProduct,
                current.ArcChannel,
                cancellationToken);
            refreshed = await client.RefreshArcAsync(current.Session, credential.License, credential.Machine, cancellationToken);
        }

        var next = new PlaytestingStoredSession(refreshed, current.ArcProduct, current.ArcChannel);
        await store.SaveAsync(next, cancellationToken);
        current = next;
        return current.Session;
    }

    /// <summary>
    /// Drops the cached session and its stored copy together.
    /// </summary>
    private void ClearLocked()
    {
        current = null;
        store.ClearLocal();
    }
}
