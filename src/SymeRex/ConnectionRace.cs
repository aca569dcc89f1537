/*
 * Opens a connection by racing two routes. The preferred route starts at once, and the fallback
 * starts after delayMs or earlier if the preferred route fails first. The first route to succeed
 * is returned, and the other is cancelled through the shared linked token and disposed once it
 * finishes. If the first route to finish fails, the other route's outcome is used instead, unless
 * the caller cancelled.
 */
using System.Net.Security;
using System.Security.Authentication;

namespace SymeRex;
/// <summary>Races direct TLS dialing against delayed relay setup. First completed
/// route wins; the losing resource is always disposed.</summary>
internal static class ConnectionRace
{
    internal static async Task<T> Open<T>(Func<CancellationToken, Task<T>> preferred,
        Func<CancellationToken, Task<T>> fallback, CancellationToken ct, int delayMs = 350) where T : IDisposable
    {
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var direct = preferred(cancel.Token);
        // Waits for the preferred route or the delay, whichever ends first. Caller cancellation
        // also cuts the delay short, and a failed preferred route ends this wait as well.
        await Task.WhenAny(direct, Task.Delay(delayMs, cancel.Token)).ConfigureAwait(false);
        if (direct.IsCompletedSuccessfully) return direct.Result;
        // If the caller cancels during the head start, the preferred route is cancelled and its
        // result is disposed if it still completes.
        if (ct.IsCancellationRequested)
        {
            cancel.Cancel();
            _ = DisposeResult(direct);
            ct.ThrowIfCancellationRequested();
        }
        // Reached when the preferred route failed or was still pending after the delay.
        var relay = fallback(cancel.Token);
        var winner = await Task.WhenAny(direct, relay).ConfigureAwait(false);
        var loser = winner == direct ? relay : direct;
        try
        {
            var result = await winner.ConfigureAwait(false);
            cancel.Cancel();
            _ = DisposeResult(loser);
            return result;
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            // The first route failed without caller cancellation, so the other route's result or
            // exception becomes the outcome, and that route is not cancelled.
            return await loser.ConfigureAwait(false);
        }
        catch
        {
            // The caller cancelled, so the pending route is cancelled too and the original
            // exception is rethrown.
            cancel.Cancel();
            _ = DisposeResult(loser);
            throw;
        }
    }
    private static async Task DisposeResult<T>(Task<T> task) where T : IDisposable
    {
        // Awaits a route in the background and disposes its result if it succeeded. Failures and
        // cancellations are swallowed because nothing observes this task.
        try { (await task.ConfigureAwait(false)).Dispose(); } catch { }
    }
}
/// <summary>
/// Drives each path of the race with stub links whose Closed flag records disposal.
/// </summary>
internal static class ConnectionRaceTests
{
    internal static async Task Run()
    {
        var quick = new Link();
        var fallbackStarted = false;
        using (var won = await ConnectionRace.Open(_ => Task.FromResult(quick),
            _ => { fallbackStarted = true; return Task.FromResult(new Link()); }, CancellationToken.None, delayMs: 20))
        {
            // The preferred task is already complete, so the first wait returns before the 20 ms
            // delay and the fallback is never invoked.
            if (won != quick || fallbackStarted || won.Closed) throw new Exception("Fast direct TLS must win without relay");
        }
        var late = new TaskCompletionSource<Link>(TaskCreationOptions.RunContinuationsAsynchronously);
        var relay = new Link();
        using (var won = await ConnectionRace.Open(_ => late.Task, _ => Task.FromResult(relay), CancellationToken.None, 10))
        {
            if (won != relay || won.Closed) throw new Exception("Relay must not wait for direct timeout");
        }
        var loser = new Link();
        // Completing the abandoned route after the race lets the test confirm that DisposeResult
        // closes it, polling up to 100 times with 1 ms delays.
        late.SetResult(loser);
        for (var i = 0; i < 100 && !loser.Closed; i++) await Task.Delay(1);
        if (!loser.Closed) throw new Exception("Late TLS loser must be disposed");
        // A preferred route that fails with an authentication error must still yield the
        // fallback's link.
        using (var survived = await ConnectionRace.Open(_ => Task.FromException<Link>(new AuthenticationException()), _ => Task.FromResult(new Link()), CancellationToken.None, 10))
        {
            if (survived.Closed) throw new Exception("Other authenticated route must remain usable");
        }
        var cancel = new CancellationTokenSource(30);
        try
        {
            var cancelled = false;
            // With a 1 ms head start, both slow routes are running when the token fires at 30 ms.
            // The winner's TaskCanceledException is rethrown, and it counts as an
            // OperationCanceledException.
            try { using var impossible = await ConnectionRace.Open(Slow, Slow, cancel.Token, delayMs: 1); }
            catch (OperationCanceledException) { cancelled = true; }
            if (!cancelled) throw new Exception("Cancellation must abort route race");
        }
        finally { cancel.Dispose(); }
    }
    private static async Task<Link> Slow(CancellationToken ct)
    {
        await Task.Delay(10_000, ct); return new Link();
    }
    private sealed class Link : IDisposable { internal bool Closed; public void Dispose() => Closed = true; }
}
