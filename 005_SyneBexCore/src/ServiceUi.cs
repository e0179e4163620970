using SyneBex.Core.Models;

namespace SyneBex.Core
{
    /// <summary>
    /// The start/stop rule of the service panel. Only a stopped service can be started and only a
    /// running one stopped; any other state enables neither.
    /// </summary>
    public static class ServiceUi
    {
        /// <summary>
        /// Pending and paused states enable neither start nor stop.
        /// </summary>
        public static bool CanStart(ServiceState state)
        {
            return state == ServiceState.Stopped;
        }

        public static bool CanStop(ServiceState state)
        {
            return state == ServiceState.Running;
        }
    }
}
