/*
 * Unit tests for three application services, where each test class implements the interfaces its
 * service depends on. LauncherConfigurationServiceTests serves both the session and the
 * configuration fetch, counting fetches to prove caching. ServerEntryMonitorTests answers status
 * lookups from two volatile flags and moves a FakeTimeProvider one second at a time, queuing every
 * snapshot the monitor reports. TunnelSafetyValidatorTests checks which issue codes an empty
 * configuration produces, and in what order.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Time.Testing;
using RenvaLia.Application.DTOs;
using RenvaLia.Application.Interfaces;
using RenvaLia.Application.Services;
using RenvaLia.Core.Enums;
using RenvaLia.Core.Models;

namespace RenvaLia.Tests;

public sealed class LauncherConfigurationServiceTests : IUserSessionService, IApiClientService
{
    /// <summary>
    /// Null means no signed-in user; tests replace it to change what the service sees.
    /// </summary>
    private UserSession? _session;
    /// <summary>
    /// Counts fetches, so a cache hit shows as no increase.
    /// </summary>
    private int _fetches;

    public Task<UserSession?> GetCurrentSessionAsync(CancellationToken cancellationToken) => Task.FromResult(_session);

    public Task<LauncherConfiguration> GetLauncherConfigurationAsync(UserSession session, CancellationToken cancellationToken)
    {
        _fetches++;
        // Each call returns a new instance, so Assert.Same on two results proves that the second
        // one came from the cache.
        return Task.FromResult(new LauncherConfiguration());
    }

    [Fact]
    public async Task RefusesMissingAndExpiredSessionsEvenWithACachedConfiguration()
    {
        var service = new LauncherConfigurationService(this, this);
        // With no session at all, the call must throw.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.GetCurrentConfigurationAsync(default));

        _session = new UserSession { AccessToken = "a", ExpiresAt = DateTimeOffset.UtcNow.AddHours(1) };
        await service.GetCurrentConfigurationAsync(default);
        // The configuration for token "a" is now cached, yet the same token with a past expiry
        // must still throw. So the session check has to run before the cache lookup.
        _session = _session with { ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(-1) };
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.GetCurrentConfigurationAsync(default));
    }

    [Fact]
    public async Task CachesPerAccessTokenAndRefetchesOnForceRefresh()
    {
        var service = new LauncherConfigurationService(this, this);
        _session = new UserSession { AccessToken = "a", ExpiresAt = DateTimeOffset.UtcNow.AddHours(1) };

        var first = await service.GetCurrentConfigurationAsync(default);
        // Two calls but one fetch.
        Assert.Same(first, await service.GetCurrentConfigurationAsync(default));
        Assert.Equal(1, _fetches);

        // Token "b" misses the cache (fetch 2), and forceRefresh fetches again even though "b" is
        // now cached (fetch 3).
        _session = _session with { AccessToken = "b" };
        await service.GetCurrentConfigurationAsync(default);
        await service.GetCurrentConfigurationAsync(default, forceRefresh: true);
        Assert.Equal(3, _fetches);
    }
}

public sealed class ServerEntryMonitorTests : IOnlinePlayersService
{
    /// <summary>
    /// All three intervals and every clock step use this one unit, so each Advance moves every
    /// timer by exactly one period.
    /// </summary>
    private static readonly TimeSpan Second = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Time moves only when Advance is called, so countdown values are exact.
    /// </summary>
    private readonly FakeTimeProvider _time = new();
    /// <summary>
    /// The callback and the test's reads can run on different threads.
    /// </summary>
    private readonly ConcurrentQueue<ServerEntryMonitorSnapshot> _snapshots = new();
    private volatile bool _online;
    private volatile bool _failing;

    /// <summary>
    /// The throw expression throws synchronously instead of returning a faulted task.
    /// </summary>
    public Task<OnlinePlayerStatus> GetPlayerStatusAsync(string userId, CancellationToken cancellationToken) =>
        _failing ? throw new InvalidOperationException("lookup failed")
            : Task.FromResult(_online ? OnlinePlayerStatus.Online : OnlinePlayerStatus.Offline);

    /// <summary>
    /// Builds a fresh monitor for each run, with every interval set to one second.
    /// </summary>
    private Task<ServerEntryMonitorResult> Run(TimeSpan entryTimeout, CancellationToken cancellationToken) =>
        new ServerEntryMonitor(this, _time, new ServerEntryMonitorIntervals
        {
            EntryPollInterval = Second,
            OnlinePollInterval = Second,
            DisplayRefreshInterval = Second
        }).RunAsync("player", entryTimeout, (snapshot, _) =>
        {
            _snapshots.Enqueue(snapshot);
            return Task.CompletedTask;
        }, cancellationToken);

    /// <summary>
    /// Advances the fake clock one second, then yields 20 ms of real time so the monitor's
    /// continuations can run. After 100 steps it stops and asserts, so a stuck monitor fails the
    /// test instead of hanging.
    /// </summary>
    private async Task AdvanceUntil(Func<bool> condition)
    {
        for (var step = 0; step < 100 && !condition(); step++)
        {
            _time.Advance(Second);
            await Task.Delay(20);
        }

        Assert.True(condition());
    }

    [Fact]
    public async Task CountsDownToZeroAndTimesOut()
    {
        // With a 3 s timeout and _online false, every snapshot should be WaitingForEntry and run
        // from 3 s down to 0.
        var run = Run(TimeSpan.FromSeconds(3), default);
        await AdvanceUntil(() => run.IsCompleted);

        Assert.Equal(ServerEntryMonitorResult.TimedOut, await run);
        var snapshots = _snapshots.ToArray();
        Assert.All(snapshots, snapshot => Assert.Equal(ServerEntryMonitorPhase.WaitingForEntry, snapshot.Phase));
        Assert.Equal(TimeSpan.FromSeconds(3), snapshots[0].Remaining);
        // Equal to its own descending sort means Remaining never increases.
        Assert.Equal(snapshots.Select(snapshot => snapshot.Remaining).OrderDescending(), snapshots.Select(snapshot => snapshot.Remaining));
        Assert.Equal(TimeSpan.Zero, snapshots[^1].Remaining);
    }

    [Fact]
    public async Task EntrySendsOnlineLeavingRearmsTheCountdownAndCancellingEndsIt()
    {
        using var cancellation = new CancellationTokenSource();
        var timeout = TimeSpan.FromSeconds(30);
        var run = Run(timeout, cancellation.Token);
        // Waits until the countdown has ticked at least once before going online.
        await AdvanceUntil(() => _snapshots.Any(snapshot => snapshot.Remaining < timeout));

        _online = true;
        // Going online must yield an Online snapshot.
        await AdvanceUntil(() => _snapshots.Any(snapshot => snapshot.Phase == ServerEntryMonitorPhase.Online));
        _online = false;
        // After going offline, some snapshot after the first Online one must show the full 30 s
        // again, so the countdown restarts rather than resuming.
        await AdvanceUntil(() => _snapshots.SkipWhile(snapshot => snapshot.Phase != ServerEntryMonitorPhase.Online)
            .Any(snapshot => snapshot.Remaining == timeout));

        // Cancelling ends the run with Cancelled rather than an exception.
        await cancellation.CancelAsync();
        Assert.Equal(ServerEntryMonitorResult.Cancelled, await run);
    }

    [Fact]
    public async Task AFailedLookupWhileWaitingFailsTheRunAndStopsTheCountdown()
    {
        var run = Run(TimeSpan.FromSeconds(30), default);
        // More than one snapshot means the countdown was running before the lookups start failing.
        await AdvanceUntil(() => _snapshots.Count > 1);

        _failing = true;
        await AdvanceUntil(() => run.IsCompleted);
        // The lookup's exception propagates out of RunAsync.
        await Assert.ThrowsAsync<InvalidOperationException>(() => run);
        // Three more clock seconds must add no snapshots, so display refreshes stop together with
        // the failed run.
        var count = _snapshots.Count;
        for (var step = 0; step < 3; step++)
        {
            _time.Advance(Second);
            await Task.Delay(20);
        }

        Assert.Equal(count, _snapshots.Count);
    }

    [Fact]
    public async Task RefusesNonPositiveIntervalsAndTimeouts()
    {
        // A zero display interval is rejected at construction, and a zero timeout is rejected by
        // RunAsync.
        Assert.Throws<ArgumentOutOfRangeException>(() => new ServerEntryMonitor(
            this, _time, new ServerEntryMonitorIntervals { DisplayRefreshInterval = TimeSpan.Zero }));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => Run(TimeSpan.Zero, default));
    }
}

public sealed class TunnelSafetyValidatorTests
{
    [Fact]
    public void AcceptsACompleteConfigurationAndReportsEveryMissingPieceAtOnce()
    {
        var validator = new TunnelSafetyValidator();
        // Complete is shared with WiresockTests; a single application makes it valid.
        Assert.True(validator.Validate(WiresockTests.Complete(new AllowedApplication { ExecutableName = "game.exe" })).IsValid);

        var result = validator.Validate(new LauncherConfiguration());
        Assert.False(result.IsValid);
        // Issues come in this order: applications, destinations, then four WireGuard fields.
        // Excluded destinations and optional WireGuard settings produce no issue.
        Assert.Equal(
            ["allowed_applications_empty", "allowed_destinations_empty", "wireguard_private_key_missing",
             "wireguard_public_key_missing", "wireguard_endpoint_missing", "wireguard_address_missing"],
            result.Issues.Select(issue => issue.Code));
    }
}
