using System.Threading;
using System.Threading.Tasks;

namespace SyneBex.Core.Abstractions
{
    /// <summary>
    /// Checks whether one host answers; OnlineCheckRunner treats any exception but a cancellation
    /// as offline.
    /// </summary>
    public interface IOnlineCheckService
    {
        Task<bool> PingAsync(string host, int timeoutMs, CancellationToken cancellationToken);
    }
}
