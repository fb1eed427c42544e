namespace Torritix.SupportAssist.Client.ShimLayer
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using Torritix.TechHub.Metadata;

    /// <summary>
    /// interface to implement enumeration
    /// </summary>
    public interface IShimLayerEnumeration
    {
        /// <summary>
        /// API to get enumeration data asynchronously
        /// </summary>
        /// <param name="force">flag to force enumeraion</param>     
        /// <param name="heartBeat">UI progress details</param>
        /// <param name="cancellationToken">To cancel the threads</param>
        /// <returns>Enumerable list of UID</returns>
        Task<IEnumerable<EnumerationData>> EnumerateDevicesAsync(bool force, IProgress<int> heartBeat, CancellationToken cancellationToken);

        /// <summary>
        /// API to get enumeration data categorized as Test and None-Test data along with some metadata info
        /// </summary>
        /// <param name="heartBeat">UI progress details</param>
        /// <param name="cancellationToken">To cancel the threads</param>
        /// <returns>list of UID</returns>
        Task<DiagTopLevel> GetTestDataAsync(IProgress<int> heartBeat, CancellationToken cancellationToken);

        /// <summary>
        /// Main enumeration API - picks diagnostics modules from the generic scripts
        /// </summary>
        /// <param name="force">if true, script files Hash validation check will be bypassed</param>
        /// <param name="cancellationToken">cancellation token</param>
        void EnumerateGenericDatatypes(bool force, IEnumerable<Type> enumeationTypes, CancellationToken cancellationToken);

        /// <summary>
        /// Method to enumerate third party applications. For example, Native EEMBC.TSTx tool.
        /// </summary>
        /// <param name="force">bool</param>
        /// <param name="isFullEnumeration">for full enumeration</param>
        /// <param name="cs">Cancellation token source to cancel process</param>
        void EnmumerateOtherModules(bool force, bool isFullEnumeration, CancellationToken cs);

        /// <summary>
        /// Check whether the Enumeration data is already filled
        /// </summary>
        /// <returns>i.e. true if enumeration is completed earlier</returns>
        bool IsEnumerationCompleted(ScriptConfig config);

        /// <summary>
        /// API to get the DiagnosticValues objects (string, Type, ScriptData)
        /// </summary>        
        /// <returns>Data source type, metadata, Diagnostic Value</returns>
        List<(string, Type, ScriptData)> GetDiagTypesFromScriptGroup(ScriptGroup scriptGroup, DiagnosisArgs clientDetail);
    }
}
