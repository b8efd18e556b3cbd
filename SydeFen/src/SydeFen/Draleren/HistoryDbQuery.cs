using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SydeFen.Draleren
{
    /// <summary>
    /// History queries over FileController's samples_*.bin files (the "DB"), off the UI thread.
    /// </summary>
    internal sealed class HistoryDbQuery
    {
        /// <summary>
        /// Only channels that returned at least one sample get an entry in PerChannel, so a missing
        /// key means no data for that channel.
        /// </summary>
        public sealed class Result
        {
            public Dictionary<int, List<FileController.Sample>> PerChannel { get; set; } = new Dictionary<int, List<FileController.Sample>>();
            public int TotalLoadedSamples { get; set; }
            /// <summary>Earliest and latest loaded time; +inf / -inf when nothing was loaded.</summary>
            public double GlobalT0 { get; set; } = double.PositiveInfinity;
            public double GlobalT1 { get; set; } = double.NegativeInfinity;
        }

        /// <summary>Samples in [startSec, endSec]; a limit of 0 keeps all, else the latest per channel.</summary>
        public Task<Result> FetchRangeAsync(IReadOnlyList<int> ids, double startSec, double endSec, int limitPerChannel, string dbPathOverride, CancellationToken ct)
            => FetchRangeAsync(ids, startSec, endSec, limitPerChannel, true, dbPathOverride, ct);

        public Task<Result> FetchRangeAsync(IReadOnlyList<int> ids, double startSec, double endSec, int limitPerChannel, bool keepLatestWithinRange, string dbPathOverride, CancellationToken ct)
        {
            return Task.Run(() =>
            {
                // Runs on a pool thread. The same token goes to Task.Run and to the block query,
                // so cancellation can stop the work before it starts or during the read.
                var map = FileController.Instance.QuerySamplesBlock(ids, startSec, endSec, limitPerChannel, keepLatestWithinRange, ct, dbPathOverride);
                // A cancellation that arrives after the query has returned still ends here as a
                // cancelled task rather than a Result.
                ct.ThrowIfCancellationRequested();
                var result = new Result();
                foreach (var kv in map.Where(kv => kv.Value != null && kv.Value.Count > 0))
                {
                    result.PerChannel[kv.Key] = kv.Value;
                    result.TotalLoadedSamples += kv.Value.Count;
                    // Uses the first and last sample of each list, which relies on each list being
                    // in time order. For example, lists spanning 10..20 and 5..15 give GlobalT0 5
                    // and GlobalT1 20.
                    result.GlobalT0 = Math.Min(result.GlobalT0, kv.Value[0].T);
                    result.GlobalT1 = Math.Max(result.GlobalT1, kv.Value[kv.Value.Count - 1].T);
                }
                return result;
            }, ct);
        }

        public async Task<bool> HasAnyDataInRangeAsync(IReadOnlyList<int> ids, double startSec, double endSec, string dbPath, CancellationToken ct)
        {
            // A limit of 1 per channel is enough to tell whether anything exists, and it keeps the
            // read to at most one sample per channel.
            var r = await FetchRangeAsync(ids, startSec, endSec, 1, true, dbPath, ct).ConfigureAwait(false);
            return r.TotalLoadedSamples > 0;
        }

        /// <summary>The latest perChannelCap samples of each channel within lookbackSec before endSec.</summary>
        public Task<Result> FetchAsync(IReadOnlyList<int> ids, double endSec, int perChannelCap, double lookbackSec, string dbPath, CancellationToken ct)
            => FetchRangeAsync(ids, endSec - lookbackSec, endSec, perChannelCap, true, dbPath, ct);
    }
}
