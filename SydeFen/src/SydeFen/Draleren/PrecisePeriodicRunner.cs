/*
 * Runs an async action repeatedly on a background task, timing each run against a Stopwatch
 * deadline that advances by a fixed period. Start launches the loop once; Dispose cancels it,
 * waits briefly and resets state so Start can launch it again. Exceptions from the action are
 * swallowed.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace SydeFen.Draleren
{
    internal sealed class PrecisePeriodicRunner : IDisposable
    {
        private readonly int _periodMs;
        private readonly Func<CancellationToken, Task> _action;
        private CancellationTokenSource _cts;
        private Task _task;
        private int _started;

        public PrecisePeriodicRunner(int periodMs, Func<CancellationToken, Task> action)
        {
            if (periodMs <= 0) throw new ArgumentOutOfRangeException(nameof(periodMs));
            _periodMs = periodMs;
            _action = action ?? throw new ArgumentNullException(nameof(action));
        }

        public void Start()
        {
            // Only the first call since construction or the last Dispose starts a loop.
            if (Interlocked.Exchange(ref _started, 1) == 1) return;
            _cts = new CancellationTokenSource();
            _task = Task.Run(() => LoopAsync(_cts.Token));
        }

        private async Task LoopAsync(CancellationToken ct)
        {
            var sw = Stopwatch.StartNew();
            long next = sw.ElapsedMilliseconds;

            try
            {
                while (!ct.IsCancellationRequested)
                {
                    // 先执行动作（IO/采集）
                    try { await _action(ct).ConfigureAwait(false); } catch { /* 吞异常，避免 Task 崩溃 */ }

                    long now = sw.ElapsedMilliseconds;

                    // 如果任务太慢，追赶时直接跳到 now（避免连续补跑多次把系统打爆）
                    if (next < now - _periodMs * 3L)
                    {
                        next = now;
                    }

                    next += _periodMs;

                    int delay = (int)Math.Max(0, next - sw.ElapsedMilliseconds);
                    // Cancellation only ends the wait; the loop condition then exits.
                    try { await Task.Delay(delay, ct).ConfigureAwait(false); } catch (TaskCanceledException) { }
                }
            }
            finally
            {
                sw.Stop();
            }
        }

        public void Dispose()
        {
            try { _cts?.Cancel(); } catch { }
            // Waits at most 200 ms, so the loop may still be running after the reset.
            try { _task?.Wait(200); } catch { }
            finally
            {
                try { _cts?.Dispose(); } catch { }
                _cts = null;
                _task = null;
                Interlocked.Exchange(ref _started, 0);
            }
        }
    }
}
