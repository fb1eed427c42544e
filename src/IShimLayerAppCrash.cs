namespace Torritix.SupportAssist.Client.ShimLayer
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Interface to be implemented for getting application crash information
    /// </summary>
    public interface IShimLayerAppCrash
    {

        /// <summary>
        /// API to get application crash information asynchronously
        /// </summary>
        /// <param name="startDateTime">startdate time for getting the list of application crashes</param>   
        /// <returns>Enumerable list of AppCrashDetail</returns>
        Task<IEnumerable<AppCrashDetail>> GetAppCrashInfoAsync(DateTime startDateTime);

        /// <summary>
        /// Get Required Application Crash Dump Files
        /// </summary>
        /// <param name="cs">Cancellation token source to cancel process</param>
        void EnumerateRequiredType(DiscreteDataType requiredType, DateTimeOffset startDateTime, CancellationToken cs);
    }
}
