/*
 * Implements the high-water store by passing each data root and cancellation token to
 * UpdateCheck.AcquireHighWaterLockAsync and returning its lease.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Evnevan.Update;
public sealed class FileUpdateHighWaterStore : IUpdateHighWaterStore
{
    public async Task<IUpdateHighWaterLease> AcquireAsync(string dataRoot, CancellationToken token) =>
        await UpdateCheck.AcquireHighWaterLockAsync(dataRoot, token).ConfigureAwait(false);
}
