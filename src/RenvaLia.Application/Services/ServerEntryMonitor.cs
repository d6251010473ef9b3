/*
 * Measures how long a user takes to appear online on the game server, then watches until they go
 * offline, reporting each state through a caller callback. RunAsync checks the status once, then
 * loops. While the player is not online, a status poll races an entry timeout and a countdown task
 * pushes snapshots. Once the player is online, it polls until an Offline status and starts a new
 * waiting phase. All clocks and delays go through the injected TimeProvider. The result is
 * TimedOut when an entry wait expires and Cancelled when the caller's token fires; other
 * exceptions propagate.
 */
using RenvaLia.Application.DTOs;
using RenvaLia.Application.Interfaces;
using RenvaLia.Core.Enums;

namespace RenvaLia.Application.Services;

/// <summary>
/// Координирует замер времени входа в игровой сервер с момента открытия DayZ.
/// </summary>
public sealed class ServerEntryMonitor : IServerEntryMonitor
{
    private readonly IOnlinePlayersService _onlinePlayersService;
    private readonly TimeProvider _timeProvider;
    private readonly ServerEntryMonitorIntervals _intervals;

    /// <summary>
    /// Создает монитор входа со стандартными интервалами.
    /// </summary>
    /// <param name="onlinePlayersService">Сервис проверки онлайн-присутствия пользователя.</param>
    public ServerEntryMonitor(IOnlinePlayersService onlinePlayersService)
        : this(onlinePlayersService, TimeProvider.System, new ServerEntryMonitorIntervals())
    {
    }

    /// <summary>
    /// Создает монитор входа с управляемыми интервалами, что упрощает тестирование
    /// и потенциальную настройку.
    /// </summary>
    /// <param name="onlinePlayersService">Сервис проверки онлайн-присутствия пользователя.</param>
    /// <param name="timeProvider">Источник текущего времени и задержек.</param>
    /// <param name="intervals">Интервалы обновления экрана и запросов состояния.</param>
    public ServerEntryMonitor(
        IOnlinePlayersService onlinePlayersService,
        TimeProvider timeProvider,
        ServerEntryMonitorIntervals intervals)
    {
        _onlinePlayersService = onlinePlayersService;
        _timeProvider = timeProvider;
        _intervals = intervals;

        // A zero or negative interval makes the constructor throw, so a monitor with a
        // non-positive delay is never created.
        ValidatePositive(intervals.EntryPollInterval, nameof(intervals.EntryPollInterval));
        ValidatePositive(intervals.OnlinePollInterval, nameof(intervals.OnlinePollInterval));
        ValidatePositive(intervals.DisplayRefreshInterval, nameof(intervals.DisplayRefreshInterval));
    }

    /// <inheritdoc />
    public async Task<ServerEntryMonitorResult> RunAsync(
        string userId,
        TimeSpan entryTimeout,
        Func<ServerEntryMonitorSnapshot, CancellationToken, Task> stateChanged,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(userId);
        ArgumentNullException.ThrowIfNull(stateChanged);
        ValidatePositive(entryTimeout, nameof(entryTimeout));

        try
        {
            // The first lookup decides whether the first countdown is skipped. An Online player
            // gets the Online snapshot immediately and goes straight to leave polling.
            var initialStatus = await _onlinePlayersService.GetPlayerStatusAsync(userId, cancellationToken);
            if (initialStatus == OnlinePlayerStatus.Online)
            {
                await NotifyOnlineAsync(stateChanged, cancellationToken);
            }

            while (!cancellationToken.IsCancellationRequested)
            {
                // After a leave, initialStatus holds Offline, so each later pass runs a fresh
                // entry wait with the full timeout.
                if (initialStatus != OnlinePlayerStatus.Online)
                {
                    if (!await WaitForEntryAsync(userId, entryTimeout, stateChanged, cancellationToken))
                    {
                        return ServerEntryMonitorResult.TimedOut;
                    }

                    await NotifyOnlineAsync(stateChanged, cancellationToken);
                }

                initialStatus = await WaitUntilPlayerLeavesAsync(userId, cancellationToken);
            }

            return ServerEntryMonitorResult.Cancelled;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return ServerEntryMonitorResult.Cancelled;
        }
    }

    private async Task<bool> WaitForEntryAsync(
        string userId,
        TimeSpan entryTimeout,
        Func<ServerEntryMonitorSnapshot, CancellationToken, Task> stateChanged,
        CancellationToken cancellationToken)
    {
        // The deadline is fixed when the phase starts. With a 90-second timeout, a countdown tick
        // taken 30 seconds later shows 60 seconds remaining.
        var deadline = _timeProvider.GetUtcNow() + entryTimeout;
        // The linked source lets the phase stop its display and poll tasks without cancelling the
        // caller's token.
        using var phaseCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var displayTask = RunCountdownDisplayAsync(deadline, stateChanged, phaseCts.Token);
        var onlineTask = WaitUntilPlayerEntersAsync(userId, phaseCts.Token);
        var timeoutTask = Task.Delay(entryTimeout, _timeProvider, cancellationToken);
        // A status lookup that throws completes onlineTask as faulted. That error surfaces at the
        // later await of onlineTask, after the display task has stopped.
        var completedTask = await Task.WhenAny(onlineTask, timeoutTask);
        // If the caller cancelled during the race, the linked phase token is cancelled too, and
        // the exception thrown here becomes Cancelled in RunAsync.
        cancellationToken.ThrowIfCancellationRequested();

        // Both phase tasks are stopped and awaited before returning, so no countdown callback runs
        // after the final zero snapshot, the Online notification or a failed status lookup.
        await phaseCts.CancelAsync();
        await IgnorePhaseCancellationAsync(displayTask);
        // Если оба условия завершились почти одновременно, фактический вход в игру
        // важнее: игнорирование события создало бы лишний повторный интервал ожидания.
        var entered = completedTask == onlineTask && await onlineTask;
        await IgnorePhaseCancellationAsync(onlineTask);

        if (entered)
        {
            return true;
        }

        // A final zero snapshot is sent on timeout, so the display ends at zero even if the
        // countdown was stopped before it reached zero.
        await stateChanged(
            new ServerEntryMonitorSnapshot
            {
                Phase = ServerEntryMonitorPhase.WaitingForEntry,
                Remaining = TimeSpan.Zero
            },
            cancellationToken);
        return false;
    }

    private async Task<bool> WaitUntilPlayerEntersAsync(string userId, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            // The delay comes first, so the first entry check happens one EntryPollInterval after
            // the phase begins. Cancellation during the delay throws rather than returning false.
            await Task.Delay(_intervals.EntryPollInterval, _timeProvider, cancellationToken);
            if (await _onlinePlayersService.GetPlayerStatusAsync(userId, cancellationToken) == OnlinePlayerStatus.Online)
            {
                return true;
            }
        }

        return false;
    }

    private async Task<OnlinePlayerStatus> WaitUntilPlayerLeavesAsync(string userId, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            await Task.Delay(_intervals.OnlinePollInterval, _timeProvider, cancellationToken);
            var status = await _onlinePlayersService.GetPlayerStatusAsync(userId, cancellationToken);
            // Only Offline ends the online phase; Unavailable keeps the player treated as online.
            if (status == OnlinePlayerStatus.Offline)
            {
                return status;
            }
        }

        // This is reached only when the loop condition sees cancellation. RunAsync's own loop then
        // exits with Cancelled.
        return OnlinePlayerStatus.Unavailable;
    }

    private async Task RunCountdownDisplayAsync(
        DateTimeOffset deadline,
        Func<ServerEntryMonitorSnapshot, CancellationToken, Task> stateChanged,
        CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            var remaining = deadline - _timeProvider.GetUtcNow();
            await stateChanged(
                new ServerEntryMonitorSnapshot
                {
                    Phase = ServerEntryMonitorPhase.WaitingForEntry,
                    Remaining = remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero
                },
                cancellationToken);

            // Once remaining is zero or below, a single clamped zero snapshot has already been
            // sent and the loop returns instead of ticking past the deadline.
            if (remaining <= TimeSpan.Zero)
            {
                return;
            }

            await Task.Delay(_intervals.DisplayRefreshInterval, _timeProvider, cancellationToken);
        }
    }

    private static Task NotifyOnlineAsync(
        Func<ServerEntryMonitorSnapshot, CancellationToken, Task> stateChanged,
        CancellationToken cancellationToken)
    {
        return stateChanged(
            new ServerEntryMonitorSnapshot
            {
                Phase = ServerEntryMonitorPhase.Online,
                Remaining = TimeSpan.Zero
            },
            cancellationToken);
    }

    /// <summary>
    /// Only cancellation is swallowed. A fault, such as a callback that throws inside the
    /// countdown, is rethrown here and leaves RunAsync.
    /// </summary>
    private static async Task IgnorePhaseCancellationAsync(Task task)
    {
        try
        {
            await task;
        }
        catch (OperationCanceledException)
        {
            // Отмена внутренних задач фазы является штатным последствием
            // завершения одного из ожиданий: таймаута или фактического входа.
        }
    }

    private static void ValidatePositive(TimeSpan value, string parameterName)
    {
        // Zero counts as invalid, not just negative values.
        if (value <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(parameterName, "The interval must be greater than zero.");
        }
    }
}
