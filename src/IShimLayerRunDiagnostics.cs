namespace Torritix.SupportAssist.Client.ShimLayer
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Interface to implement diagnostics execution.
    /// </summary>
    public interface IShimLayerRunDiagnostics
    {
        /// <summary>
        /// API for running diagnostic
        /// </summary>
        /// <param name="args">Basic diagnostic arguments sent to script file. Each arg item is configed as a JSON pair.</param>
        /// <param name="progress">Progress object used to send message to the caller from this called object, a.k.a, covariant.</param>
        /// <param name="clientDetail">User agent from client, to be redefined by client side.</param>
        /// <param name="testModeON">Flag to indicates whether test mode is ON or not.</param>
        /// <param name="cancellationToken">CancellationToken to stop running diagnostic if necessary.</param>
        /// <returns>Task of string holding the diagnostic output.</returns>
        Task<string> RunScriptAsync(List<ScriptConfigArgument> args, IProgress<DiagnosticProgress> progress, DiagnosisArgs clientDetail, bool testModeON, CancellationToken cancellationToken);
    }
}
