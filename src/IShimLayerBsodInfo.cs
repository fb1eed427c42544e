namespace Torritix.SupportAssist.Client.ShimLayer
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// interface to implement all BSOD information
    /// </summary>
    public interface IShimLayerBsodInfo
    {
        /// <summary>
        /// API to get BSOD information asynchronously
        /// </summary>
        /// <param name="startDateTime">startdate time for getting the list of bsod</param> 
        /// <param name="heartBeat">UI progress details</param>
        /// <param name="cancellationToken">To cancel the threads</param>
        /// <returns>Enumerable list of BsodData</returns>
        Task<IEnumerable<BsodData>> GetBsodInfoAsync(DateTime startDateTime, IProgress<int> heartBeat, CancellationToken cancellationToken);

        /// <summary>
        /// API to the biosIq BSOD information asynchronously
        /// </summary>
        /// <param name="startDateTime">startdate time for getting the list of bsod</param>  
        /// <param name="endDateTime">endDate time for getting the list of bsod</param> 
        /// <param name="heartBeat">UI progress details</param>
        /// <param name="cancellationToken">To cancel the threads</param>
        /// <returns>BiosIqCollectionData</returns>
        Task<BiosIqCollectionData> GetBiosIQInfoAsync(DateTime startDateTime, DateTime endDateTime, IProgress<int> heartBeat, CancellationToken cancellationToken);
    }
}
