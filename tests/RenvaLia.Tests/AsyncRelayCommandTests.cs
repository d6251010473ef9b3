/*
 * Tests AsyncRelayCommand under a synchronization context that runs posted callbacks at once. This
 * lets the command's async continuation finish on the test thread, and an exception from its async
 * void Execute land in InlineContext.Thrown. One test checks that a second Execute does nothing
 * while the first task is pending. The other checks that the command is enabled again after its
 * delegate fails.
 */
using RenvaLia.Launcher.UI.Commands;

namespace RenvaLia.Tests;

public sealed class AsyncRelayCommandTests
{
    /// <summary>
    /// Runs continuations inline and records what an async void method throws, as a UI
    /// dispatcher would show it.
    /// </summary>
    private sealed class InlineContext : SynchronizationContext
    {
        /// <summary>
        /// Holds the last exception caught; a later one overwrites it.
        /// </summary>
        public Exception? Thrown;

        public override void Post(SendOrPostCallback callback, object? state)
        {
            try
            {
                callback(state);
            }
            catch (Exception exception)
            {
                Thrown = exception;
            }
        }
    }

    [Fact]
    public void DoesNotRunAgainWhileTheFirstRunIsAwaited()
    {
        // The continuation after pending.SetResult is posted here and runs inline, so CanExecute
        // is already true when the next asserts run.
        SynchronizationContext.SetSynchronizationContext(new InlineContext());
        var pending = new TaskCompletionSource();
        var runs = 0;
        var command = new AsyncRelayCommand(() =>
        {
            runs++;
            return pending.Task;
        });

        command.Execute(null);
        Assert.False(command.CanExecute(null));
        // This call is ignored while the first task is pending, so runs stays at 1.
        command.Execute(null);
        pending.SetResult();

        Assert.Equal(1, runs);
        Assert.True(command.CanExecute(null));
    }

    [Fact]
    public void CanExecuteAgainAfterAFailingDelegate()
    {
        var context = new InlineContext();
        SynchronizationContext.SetSynchronizationContext(context);
        var command = new AsyncRelayCommand(() => Task.FromException(new InvalidOperationException("failed")));

        // The faulted task rethrows inside async void Execute, and that exception is posted to the
        // current context, where Post catches it.
        command.Execute(null);

        Assert.IsType<InvalidOperationException>(context.Thrown);
        Assert.True(command.CanExecute(null));
    }
}
