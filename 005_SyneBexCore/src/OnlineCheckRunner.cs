/*
 * Pings a set of hosts with no more than a given number in flight and reports each outcome through
 * a callback. RunAsync waits on a semaphore before starting each ping, and PingOneAsync releases
 * it when that ping ends, so a new ping starts only as an earlier one finishes. Failures are
 * reported as offline and a cancelled ping reports nothing. The callback may run on thread-pool
 * threads and concurrently with itself.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SyneBex.Core.Abstractions;

namespace SyneBex.Core
{
    public struct OnlineCheckTarget
    {
        public OnlineCheckTarget(long deviceId, string host)
        {
            DeviceId = deviceId;
            // A null host is stored as empty; default(OnlineCheckTarget) skips this constructor
            // and leaves Host null.
            Host = host ?? String.Empty;
        }

        public long DeviceId { get; }
        public string Host { get; }
    }

    public struct OnlineCheckResult
    {
        public OnlineCheckResult(long deviceId, string host, bool online)
        {
            DeviceId = deviceId;
            Host = host;
            Online = online;
        }

        public long DeviceId { get; }
        public string Host { get; }
        public bool Online { get; }
    }

    public sealed class OnlineCheckRunner
    {
        readonly IOnlineCheckService _pingService;

        public OnlineCheckRunner(IOnlineCheckService pingService)
        {
            _pingService = pingService ?? throw new ArgumentNullException("pingService");
        }

        public async Task RunAsync(IEnumerable<OnlineCheckTarget> targets, Action<OnlineCheckResult> onResult,
            int maxConcurrency, int timeoutMs, CancellationToken cancellationToken)
        {
            if (targets == null) throw new ArgumentNullException("targets");
            if (onResult == null) throw new ArgumentNullException("onResult");
            if (maxConcurrency < 1) throw new ArgumentOutOfRangeException("maxConcurrency", "Must ping at least one host at a time.");

            // The initial and maximum counts both equal maxConcurrency, so the first
            // maxConcurrency pings start without waiting.
            var throttle = new SemaphoreSlim(maxConcurrency, maxConcurrency);
            var pending = new System.Collections.Generic.List<Task>();
            try
            {
                foreach (var target in targets)
                {
                    // Cancellation here throws OperationCanceledException out of RunAsync, after
                    // the finally block has awaited the pings already started.
                    await throttle.WaitAsync(cancellationToken).ConfigureAwait(false);
                    // Collected in `pending` so a failing ping never aborts the whole run;
                    // every task is awaited below.
                    pending.Add(PingOneAsync(target, onResult, timeoutMs, throttle, cancellationToken));
                }

                await WhenAllObserved(pending).ConfigureAwait(false);
            }
            finally
            {
                // Waiting again here covers the cancelled and failed paths, so the semaphore is
                // disposed only after every started ping has released it; on success these tasks
                // are already complete.
                await WhenAllObserved(pending).ConfigureAwait(false);
                throttle.Dispose();
            }
        }

        // Awaits every task and swallows their exceptions, so nothing is left unobserved.
        static async Task WhenAllObserved(System.Collections.Generic.List<Task> tasks)
        {
            try
            {
                // This also swallows exceptions thrown by the onResult callback, because they
                // surface through the ping tasks.
                await Task.WhenAll(tasks).ConfigureAwait(false);
            }
            catch
            {
                // Individual ping failures are already reported as offline.
            }
        }

        async Task PingOneAsync(OnlineCheckTarget target, Action<OnlineCheckResult> onResult,
            int timeoutMs, SemaphoreSlim throttle, CancellationToken cancellationToken)
        {
            try
            {
                bool online;
                try
                {
                    online = await _pingService.PingAsync(target.Host, timeoutMs, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // A cancelled check reports nothing.
                    return;
                }
                catch
                {
                    // Any other exception from the ping service is reported as offline instead of
                    // being rethrown.
                    online = false;
                }

                onResult(new OnlineCheckResult(target.DeviceId, target.Host, online));
            }
            finally
            {
                // Release runs on every path, including the cancelled return, so no slot is lost.
                throttle.Release();
            }
        }
    }
}
