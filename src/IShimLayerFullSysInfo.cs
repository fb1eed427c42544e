namespace Torritix.SupportAssist.Client.ShimLayer
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// interface to implement full system info
    /// </summary>
    public interface IShimLayerFullSysInfo
    {
        /// <summary>
        /// API to get full system info information asynchronously
        /// </summary>
        /// <param name="force">flag to force enumeraion</param>     
        /// <param name="heartBeat">UI progress details</param>
        /// <param name="cancellationToken">To cancel the threads</param>
        /// <returns>Enumerable list of FullSysInfo</returns>
        Task<IEnumerable<FullSysInfo>> GetFullSysInfoAsync(bool force, IProgress<int> heartBeat, CancellationToken cancellationToken);
    }
}
